using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json.Linq;
using File = Crestron.SimplSharp.CrestronIO.File;
using Path = Crestron.SimplSharp.CrestronIO.Path;
using Directory = Crestron.SimplSharp.CrestronIO.Directory;
using Exception = System.Exception;
using Math = System.Math;
using StringBuilder = System.Text.StringBuilder;
using PlatformManagedDevice = Definitions.PlatformManagedDevice;

// This is the driver itself: one instance runs in Crestron Home and owns
// the connection to Home Assistant and every device the driver created.
//
// The list of discovered devices is saved under /nvram, so the devices are
// visible again right away after a restart and only the Home Assistant
// connection has to start again.
public class HomeAssistantPlatform : ReflectedAttributeDriverEntity
	{
	private const string ControllerIdPrefix = "ha_";
	private const string Manufacturer = "Home Assistant";

	// Where the driver keeps its data between restarts.
	private const string NvramDir = @"/nvram";
	private const string DeviceFilePrefix = "HomeAssistant_";
	private const string DeviceFileSuffix = "_Devices.txt";

	private const string GroupFileSuffix = "_ShadeGroups.txt";

	private const string CapabilitiesFileSuffix = "_Climate.txt";

	private readonly string _driverId;
	private readonly string _driverDataDirectory;
	private readonly IDriverLogger _driverLogger;
	private IComponentLogger _extensionLogger;

	// Debug logging can be switched on without a driver configuration step, so check it
	// from time to time.
	private const int DebugSwitchPollMs = 5000;
		private CTimer _debugSwitchTimer;
	private bool _debugOn;

	// Load report, so the log shows what the driver does. Reported at the first tick after
	// the driver starts and then about hourly (every tick while debug logging is on).
	private const int LoadTickMs = 15 * 60 * 1000;
		private const int LoadReportMinutes = 60;
		private CTimer _loadTimer;
	private DateTime _lastLoadReport;
	private bool _loadReported;
	private int _deviceUpdates;

	// Devices and groups changing in Crestron Home write the saved lists and the capability
	// cache to the freeform memory file. Each write waits here first: a burst of changes
	// becomes one write.
	private const int SaveDelayMs = 2000;
	private readonly RestartableTimer _saveTimer;

	// A lock new in Home Assistant is held until the device list has been read again after
	// this delay, so its battery can be found.
	private const int NewLockRefreshMs = 5000;
	private readonly RestartableTimer _newLockTimer;

	// The connection part is set up once, when the driver is configured for the
	// first time.
	private bool _initialized;
	private volatile bool _disposed;

	// Free trial without a license: the driver works for this long after each start:
	// then the connection to Home Assistant closes, all devices turn offline in Crestron Home,
	// and it stays like that until a valid license key is entered or the driver restarts.
	private const int UnlicensedMinutes = 60;

	private CTimer _unlicensedTimer;
		private readonly object _licenseLock = new object();
	private volatile bool _licensed;
	private string _licenseLogged;
	private volatile bool _unlicensedOver;

	private string _licenseKey = "";

	// The driver's own online state, reported to Crestron Home under its standard
	// onlineIndicator:isOnline / readyIndicator:isReady entity ids.
	private readonly object _onlineLock = new object();
	private bool _platformOnline;

	// Home Assistant address and long-lived access token.
	private int _port = 8123;
	private string _host;
	private string _token;

	// Members not in use in Crestron Home are checked once, this long after the start;
	// removals of devices gone from Home Assistant wait until then.
	private const int InUseCheckMs = 2 * 60 * 1000;
		private CTimer _inUseTimer;
	private bool _inUseChecked;
	private bool _removalsHeld;

	// Capability lists saved from Home Assistant, keyed by entity id: restored with
	// the saved list so a device built on them is right before Home Assistant answers
	private readonly Dictionary<string, JObject> _savedCapabilities
		= new Dictionary<string, JObject>();

	// Paths of the extension UI files, resolved once per file
	private readonly Dictionary<string, string> _uiPaths = new Dictionary<string, string>();
		private readonly object _lock = new object();
		private readonly object _fileLock = new object();
		private readonly HaConnection _connection = new HaConnection();

	// Content last read from or written to each saved file: unchanged files are not
	// written again
	private readonly Dictionary<string, string> _written = new Dictionary<string, string>();

	// Lock batteries: battery entity id -> lock entity id. Crestron Home gets no separate
	// battery devices, a lock shows its own battery.
	private volatile Dictionary<string, string> _batteryLocks = new Dictionary<string, string>();

		// Locks new in Home Assistant, held until the device list has been read again.
	private readonly HashSet<string> _newLocks = new HashSet<string>();

	// Devices by controller id
	private readonly Dictionary<string, HaDevice> _entities = new Dictionary<string, HaDevice>();

	// Device list handed to Crestron Home (devices and groups), and the groups
	private readonly Dictionary<string, PlatformManagedDevice> _devices
		= new Dictionary<string, PlatformManagedDevice>();
	private readonly Dictionary<string, HaGroup> _groups
		= new Dictionary<string, HaGroup>();

	// Member settings restored from the saved list, applied to the member when it is created:
	// group assignment and visibility flags.
	private readonly Dictionary<string, KeyValuePair<string, string>> _savedMemberSettings
		= new Dictionary<string, KeyValuePair<string, string>>();

	// Group settings (visibility) saved under group id, applied when the group is built
	private readonly Dictionary<string, string> _savedGroupSettings
		= new Dictionary<string, string>();

	// Lights whose kind changed in Home Assistant, warned about once.
	private readonly HashSet<string> _kindWarned = new HashSet<string>();

	public HomeAssistantPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources)
		: base("$root")
	{
		_driverId = args.DriverId;
		_driverDataDirectory = args.DriverDataDirectoryPath;
		_driverLogger = resources.Logger;

		var controllerArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
		ConfigurationController = new DelegateDataDrivenConfigurationController(
			controllerArgs,
			ApplyConfigurationItemsSafe);

		_connection.StatesReceived += OnStatesReceived;
		_connection.StateChanged += OnStateChanged;
		// Home Assistant connected or lost: report the driver's status to Crestron Home
		// under the standard online entities, and set every device offline when the
		// connection is lost.
		_connection.ConnectedChanged += (connected) => UpdatePlatformOnline();
		// Battery entities are kept by the connection even when their domain would not be brought
		// in, so locks can show their battery.
		_connection.WantsEntity = entityId =>
			TypeOf(entityId, null) != EntityType.None || _batteryLocks.ContainsKey(entityId);

		_saveTimer = new RestartableTimer(SaveDelayMs, SaveDevicesNow);
		_newLockTimer = new RestartableTimer(NewLockRefreshMs, () => _connection.Refresh());

		if (resources.Logger != null)
			{
			try
				{
				Log.SdkLogger = resources.Logger.GetComponentLogger("CTRL - ", "HomeAssistant");
				}
			catch (Exception err)
				{
				Log.Error("Can't get Crestron Home's driver logger, debug logging unavailable: "
					+ err.Message);
				}
			}

			_debugOn = Log.IsDebugOn;
		_debugSwitchTimer = new CTimer(_ => CheckDebugSwitch(), null,
			DebugSwitchPollMs, DebugSwitchPollMs);

		ManagedDevices = new Dictionary<string, PlatformManagedDevice>();
		}

    internal DataDrivenConfigurationController ConfigurationController { get; private set; }

	// Devices handed to Crestron Home

	// The driver's own online and ready state, under the standard online entities:
	// online while connected to Home Assistant and licensed.
    [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.Dictionary,
		ItemTypeRef = "platform:ManagedDevice")]
	public IDictionary<string, PlatformManagedDevice> ManagedDevices { get; private set; }

		[EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
	public bool PlatformIsOnline
		{
		get { return _platformOnline; }
		}

		[EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
	public bool PlatformIsReady
		{
		// Ready always reports the same value as online.
		get { return _platformOnline; }
		}

	// The driver is online while Home Assistant is connected and the hour without a
	// license is not over
		private void UpdatePlatformOnline()
	{
		if (_disposed) return;
		// Online needs both a ready connection and a license hour that is not over.
		var online = _connection.IsReady && !_unlicensedOver;
		lock (_onlineLock)
			{
			// Compared and set under _onlineLock, so each change is notified once. The
			// notifications run outside the lock.
			if (_platformOnline == online) return;
			_platformOnline = online;
			}

		NotifyPropertyChanged("onlineIndicator:isOnline",
			new DriverEntityValue(online));
		NotifyPropertyChanged("readyIndicator:isReady",
			new DriverEntityValue(online));

		if (online)
			{
			Log.Info("Driver status: online (connected to Home Assistant)");
			return;
			}

		// Going offline sets every device offline.
		var count = StopAllDevices();
		Log.Info("Driver status: offline, " + count + " devices offline until Home Assistant is connected again");
	}

	// Every device to offline right away, and the count.
	private int StopAllDevices()
	{
		lock (_lock)
			{
			foreach (var device in _entities.Values)
				{
				try
					{
					device.ShowStopped();
					}
				catch (Exception err)
					{
					Log.Error("Setting " + device.EntityId + " offline FAILED: " + err.Message);
					}
				}

			return _entities.Count;
			}
	}
    // Called when Crestron Home won't use this driver instance any more.
    public override void Dispose()
		{
		_disposed = true;
		Timers.Stop(ref _inUseTimer);
		Timers.Stop(ref _debugSwitchTimer);
		Timers.Stop(ref _loadTimer);
		lock (_licenseLock)
			{
			Timers.Stop(ref _unlicensedTimer);
			}

		_connection.Stop();

		// A delayed save that is still pending is written now, when the lock can be
		// taken within the save delay.
		if (_saveTimer.Cancel() && Monitor.TryEnter(_lock, SaveDelayMs))
			{
			try
				{
				SaveDevices();
				}
			finally
				{
				Monitor.Exit(_lock);
				}
			}

		base.Dispose();
		}

		// Debug logging switch

		// Only logged when it changes, so the timer does not write a line every few seconds.
		private void CheckDebugSwitch()
	{
		var debug = Log.IsDebugOn;
		if (debug == _debugOn) return;
		_debugOn = debug;
		Log.Info("Debug logging " + (debug ? "ON" : "off"));
	}

	// Driver configuration

	// Everything is caught here: a fault becomes a log line.
	private ConfigurationItemErrors ApplyConfigurationItemsSafe(
		DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
		IDictionary<string, DriverEntityValue?> values)
	{
		try
			{
			return ApplyConfigurationItems(action, stepId, values);
			}
		catch (Exception err)
			{
			Log.Error("ApplyConfigurationItems FAILED: " + err);
			// null means no item errors, so Crestron Home shows no field error for the fault.
			return null;
			}
	}

	private ConfigurationItemErrors ApplyConfigurationItems(
		DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId,
		IDictionary<string, DriverEntityValue?> values)
	{
		if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply
			|| action == DataDrivenConfigurationController.ApplyConfigurationAction.ClickSmartGraphicsButton)
			{
			if (values.TryGetValue("_Host_", out var host) && host.HasValue)
				{
				var hostName = CleanHost(host.Value.GetValue<string>());
				if (hostName == null)
					{
					return new ConfigurationItemErrors(
						new Dictionary<string, string>
							{ { "_Host_", "Enter an IP address or hostname (https is not supported yet)" } },
						null);
					}

				_host = hostName;
				}

			if (values.TryGetValue("_Port_", out host) && host.HasValue)
				{
				_port = ReadPort(host.Value);
				}

			// An untouched token field comes as an empty string, so it is skipped
			// instead of erasing the token.
			if (values.TryGetValue("_Token_", out host) && host.HasValue)
				{
				var token = host.Value.GetValue<string>()?.Trim();
				if (!string.IsNullOrEmpty(token))
					{
					_token = token;
					}
				}

			if (values.TryGetValue("_LicenseKey_", out host))
				{
				// A license item without a value clears the key. An empty token, by contrast,
				// keeps the old token.
				_licenseKey = host.HasValue ? host.Value.GetValue<string>()?.Trim() ?? "" : "";
				}

			Log.Info("Configuration applied (" + action + (stepId != null ? " " + stepId : "")
				+ ", received " + ReceivedItems(values) + "): host " + _host + ", port " + _port
				+ ", token " + (string.IsNullOrEmpty(_token) ? "missing" : "set")
				+ ", license key " + (_licenseKey.Length == 0 ? "empty" : "entered")
				+ ", debug logging " + (Log.IsDebugOn ? "ON" : "off"));

			// The smart graphics button of the Connection step only takes the values.
			if (action == DataDrivenConfigurationController.ApplyConfigurationAction.ClickSmartGraphicsButton
				&& stepId == "Connection")
				{
				// This button only stores the values. The connection starts on Apply.
				return null;
				}

			if (string.IsNullOrEmpty(_token))
				{
				return new ConfigurationItemErrors(
					new Dictionary<string, string>
						{ { "_Token_", "Paste the Home Assistant long-lived access token" } },
					null);
				}

			// The values are copied, so a later configuration change can't alter this start while
			// it waits in the background.
			var startHost = _host;
			var port = _port;
			var startToken = _token;
			var key = _licenseKey;
			CrestronInvoke.BeginInvoke(_ => StartPlatform(startHost, port, startToken, key));
		}

		if (action == DataDrivenConfigurationController.ApplyConfigurationAction.ResetToDefaults)
			{
			// Only the items that are sent are reset. The port keeps its value.
			if (values.ContainsKey("_Host_")) _host = null;
			if (values.ContainsKey("_Token_")) _token = null;
			if (values.ContainsKey("_LicenseKey_")) _licenseKey = "";
			}

		return null;
	}

	// Saved list first (the devices look right in Crestron Home after a restart while
	// Home Assistant is not connected yet), then the connection to Home Assistant.
	private void StartPlatform(string host, int port, string token, string licenseKey)
	{
		try
			{
			var firstStart = false;

			lock (_lock)
				{
				// _initialized is set under _lock, so the restore and the timers run once even
				// when several applies arrive together. Later applies only check the license again
				// and start the connection.
				if (!_initialized)
					{
					_initialized = true;
					Log.Info("Driver version " + DriverVersion() + " started, debug logging "
						+ (Log.IsDebugOn ? "ON" : "off"));

					_unlicensedTimer = new CTimer(_ => EndUnlicensedHour(), null, UnlicensedMinutes * 60 * 1000);

					if (License.SelfTest())
						{
						Log.Info("License check: self-test OK");
						}
					else
						{
						Log.Error("License check: self-test FAILED, no license key can"
							+ " be accepted on this processor");
						}

					// Restore the device list saved by a previous instance, so the
					// devices appear in Crestron Home right away.
					RestoreDevices();

					_inUseTimer = new CTimer(_ => CheckMembersInUse(), null, InUseCheckMs);

					_lastLoadReport = DateTime.UtcNow;
					_loadTimer = new CTimer(_ => OnLoadTick(), null, LoadTickMs, LoadTickMs);
					firstStart = true;
					}
				}

			// Saved devices stay offline until Home Assistant is connected.
			if (firstStart && !_connection.IsReady)
				{
				Log.Info(StopAllDevices() + " saved devices offline until Home Assistant is connected");
				}

			lock (_licenseLock)
				{
				CheckLicense(licenseKey);
				if (_unlicensedOver)
					{
					// An earlier start had no valid license and its hour is already over:
					// Home Assistant is not connected again.
					Log.Info("No valid license: the hour without a license is over,"
						+ " not connecting. Enter a valid license key, or restart the"
						+ " driver / reboot the processor for another hour");
					return;
					}

				if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(token))
					{
					_connection.Start(host, port, token);
					}
				}
			}
		catch (Exception err)
			{
			Log.Error("StartPlatform FAILED: " + err);
			}
	}

	/// <summary>
	/// Called under _licenseLock, which guards _unlicensedTimer and the end of the hour.
	/// </summary>
	private void CheckLicense(string key)
	{
		var mac = License.ProcessorMac();
		var valid = License.IsValid(key, mac);

		_licensed = valid;
		if (valid)
			{
			Timers.Stop(ref _unlicensedTimer);
			if (_unlicensedOver)
				{
				_unlicensedOver = false;
				Log.Info("Valid license key entered: connecting to Home Assistant again");
				}
			}
		else if (_unlicensedTimer == null && !_unlicensedOver)
			{
			_unlicensedTimer = new CTimer(_ => EndUnlicensedHour(), null, UnlicensedMinutes * 60 * 1000);
			}

		var result = valid ? "valid" : "invalid";
		// Logged only when the result changes, so repeated applies do not repeat the message.
		if (result == _licenseLogged) return;
		_licenseLogged = result;

		if (valid)
			{
			Log.Info("License: valid for this processor, no time limit");
			return;
			}

		Log.Error("License: " + (string.IsNullOrEmpty(key) ? "no license key entered" : "the license key is not valid for this processor")
			+ ". The driver works for " + UnlicensedMinutes + " minutes after each start."
			+ " Processor MAC address: " + (mac.Length > 0 ? mac : "unknown") + " (the license key is made from it)");
	}

	private void EndUnlicensedHour()
	{
		try
			{
			int devices;
			lock (_licenseLock)
				{
				// A valid license key entered before the timer ran out keeps the connection.
				if (_disposed || _licensed) return;

				_unlicensedOver = true;
				Timers.Stop(ref _unlicensedTimer);

				try
					{
					_connection.Stop();
					}
				catch (Exception err)
					{
					Log.Error("EndUnlicensedHour: stopping the connection FAILED: " + err.Message);
					}
				}

			// Runs after the lock is released, so UpdatePlatformOnline and StopAllDevices don't
			// hold _licenseLock while they take _onlineLock and _lock.
			try
				{
				UpdatePlatformOnline();
				}
			catch (Exception err)
				{
				Log.Error("EndUnlicensedHour: driver status FAILED: " + err.Message);
				}

			devices = StopAllDevices();
			Log.Error("No valid license: " + UnlicensedMinutes + " minutes are over. Home Assistant disconnected and all "
				+ devices + " devices set offline. Enter a valid license key, or restart the driver / reboot the processor for another hour");
			}
		catch (Exception err)
			{
			Log.Error("EndUnlicensedHour FAILED: " + err);
			}
	}

	// Names of the received configuration items, for the log.
	private static string ReceivedItems(IDictionary<string, DriverEntityValue?> values)
	{
		var names = new List<string>();
		foreach (var item in values)
			{
			// Example: "_Host_, _Token_ (empty)". Sorted, and "nothing" for an empty set.
			names.Add(item.Key + (item.Value.HasValue ? "" : " (empty)"));
			}

		names.Sort();
		return names.Count > 0 ? string.Join(", ", names.ToArray()) : "nothing";
	}

	// Version from the assembly: [major].[minor padded to 4].[build padded to 4].
	private static string DriverVersion()
	{
		try
			{
			var version = typeof(HomeAssistantPlatform).Assembly.GetName().Version;
			// Example: version 1.2.3 gives "1.0002.0003".
			return version.Major + "." + version.Minor.ToString("0000") + "." + version.Build.ToString("0000");
			}
		catch
			{
			return "unknown";
		}
	}

	// Port may come converted as either numeric (long) or as plain string,
	// so both conversions are tried and the default port is the fallback.
	private static int ReadPort(DriverEntityValue value)
	{
		try
			{
			return (int)value.GetValue<long>();
			}
		catch (Exception err)
			{
			Log.Error("Port is not a long (" + err.Message + "), trying text");
		}

		int port;
		// Example: "8123" parses. "0", "-1" or "abc" give 8123.
		return int.TryParse(value.ToString(), out port) && port > 0 ? port : 8123;
	}

	// The field takes an IP address or a hostname; https is not supported and is
	// rejected, an http or ws prefix and a path or port are stripped.
	private static string CleanHost(string host)
	{
		if (host == null) return null;
		host = host.Trim().ToLowerInvariant();
		if (host.StartsWith("https://") || host.StartsWith("wss://")) return null;
		if (host.StartsWith("http://")) host = host.Substring(7);
		else if (host.StartsWith("ws://")) host = host.Substring(5);
		int slash = host.IndexOfAny(new[] { '/', ':' });
		if (slash >= 0) host = host.Substring(0, slash);
		return host.Length > 0 ? host : null;
	}

	// Routes a command from Crestron Home to Home Assistant (domain and service of the entity).
	private Func<string, JObject, bool> CallerFor(string entityId)
	{
		var domain = DomainOf(entityId);
		return (service, data) => _connection.CallService(domain, service, entityId, data);
	}

	private static string ServiceFor(string domain, string service)
	{
		if (service == "press") return HaButton.PressService(domain);
		// cover and valve share services: valve.close_valve, valve.open_valve
		if (domain == "valve")
			{
			// Example: close_cover on a valve is sent as close_valve.
			return service.Replace("_cover", "_valve");
			}

		return service;
	}

	// One service call to all the entities of the list, one domain per call (Home Assistant's
	// WebSocket services accept a list of entity ids).
	private bool SendServiceToAll(IList<string> entityIds, string service)
	{
		var byDomain = new Dictionary<string, List<string>>();
		var domains = new List<string>();
		foreach (var entityId in entityIds)
			{
			var domain = DomainOf(entityId);
			List<string> list;
			if (!byDomain.TryGetValue(domain, out list))
				{
				list = new List<string>();
				byDomain[domain] = list;
				domains.Add(domain);
				}

			list.Add(entityId);
			}

		var ok = true;
		foreach (var domain in domains)
			{
			// &= does not short-circuit, so every domain is called even after one call fails.
			// Example: [switch.a, siren.b, switch.c] gives one switch call for a and c, then one
			// siren call for b.
			ok &= _connection.CallService(domain, ServiceFor(domain, service), byDomain[domain], null);
			}

		return ok;
	}

	private static string DomainOf(string entityId)
	{
		var dot = entityId.IndexOf('.');
		// Example: "light.kitchen" gives "light". An id with no dot, or a dot first, is returned
		// whole.
		return dot > 0 ? entityId.Substring(0, dot) : entityId;
	}

	// Classifies an entity id (deviceClass decides between shade and garage door)
	private static EntityType TypeOf(string entityId, string deviceClass)
	{
		var domain = DomainOf(entityId);
		// Sensor domains are checked before the switch, so none of the cases below can take them.
		if (HaSensor.IsSensorDomain(domain)) return EntityType.Sensor;
		switch (domain)
			{
			case "light":
				return EntityType.Light;
			case "lock":
				return EntityType.Lock;
			case "cover":
				// With no device class, as on restore, a cover is a shade.
				return HaGarageDoor.IsEntryClass(deviceClass) ? EntityType.GarageDoor : EntityType.Shade;
			case "valve":
				return EntityType.Valve;
			case "switch":
			case "input_boolean":
				return EntityType.Switch;
			case "scene":
			case "button":
			case "script":
			case "input_button":
			case "automation":
				return EntityType.Button;
			case "climate":
				return EntityType.Climate;
			case "fan":
				return EntityType.Fan;
			case "vacuum":
				return EntityType.Vacuum;
			case "humidifier":
				return EntityType.Humidifier;
			case "siren":
				return EntityType.Siren;
			case "remote":
				return EntityType.Remote;
			case "water_heater":
				return EntityType.WaterHeater;
			case "number":
			case "input_number":
				return EntityType.Number;
			case "select":
			case "input_select":
				return EntityType.Select;
			case "todo":
				return EntityType.Todo;
			default:
				return EntityType.None;
			}
	}

	private static EntityType TypeOf(HaEntityState state)
	{
		return TypeOf(state.EntityId, state.DeviceClass);
	}

	private bool IsKnown(string entityId)
	{
		lock (_lock)
			{
			return _entities.ContainsKey(ToControllerId(entityId));
			}
	}

	// Entity states coming from Home Assistant

	// Startup, reconnect and Refresh: creates the devices, updates the existing ones, and
	// removes the ones no longer in Home Assistant, but only when the list is complete.
	private void OnStatesReceived(List<HaEntityState> states, bool complete)
	{
		if (_unlicensedOver) return;

		// Held new locks are brought in with this list.
		lock (_lock)
			{
			// Held locks are cleared because this list brings them in, together with their
			// batteries.
			_newLocks.Clear();
			}

		// Batteries are not devices of their own: shown with their lock.
		var batteryOf = LinkLockBatteries(states);
		var domains = new Dictionary<string, int>();
		// Indexed by enum value. This works because the EntityType values run from 0 to 18 without
		// gaps.
		var counts = new int[Enum.GetValues(typeof(EntityType)).Length];
		var present = new List<HaEntityState>();
		var unavailable = new List<string>();
		foreach (var state in states)
			{
			var type = TypeOf(state);
			if (type == EntityType.None)
				{
				var domain = DomainOf(state.EntityId);
				int n;
				domains.TryGetValue(domain, out n);
				domains[domain] = n + 1;
				continue;
				}

			present.Add(state);
			counts[(int)type]++;
			// button and event "unknown" states are not readable values.
			if (state.State == "unavailable"
				|| (state.State == "unknown" && type != EntityType.Button
					&& DomainOf(state.EntityId) != "event"))
				{
				unavailable.Add(state.EntityId);
				}

			if (Log.IsDebugOn)
				{
				Log.Debug("Found " + state.EntityId + " \"" + state.FriendlyName + "\": "
					+ state.Describe());
				}
			}

		Log.Info(states.Count + " entities in Home Assistant: " + Count(counts[(int)EntityType.Light], "light", "lights") + ", " + Count(counts[(int)EntityType.Lock], "lock", "locks")
			+ ", " + Count(counts[(int)EntityType.GarageDoor], "garage door/gate", "garage doors/gates") + ", " + Count(counts[(int)EntityType.Shade], "shade", "shades")
			+ ", " + Count(counts[(int)EntityType.Valve], "valve", "valves") + ", " + Count(counts[(int)EntityType.Switch], "switch", "switches")
			+ ", " + Count(counts[(int)EntityType.Siren], "siren", "sirens") + ", " + Count(counts[(int)EntityType.Button], "button/scene/script/automation", "buttons/scenes/scripts/automations") + ", " + Count(counts[(int)EntityType.Fan], "fan", "fans")
			+ ", " + Count(counts[(int)EntityType.Climate], "climate device", "climate devices") + ", " + Count(counts[(int)EntityType.Humidifier], "humidifier", "humidifiers")
			+ ", " + Count(counts[(int)EntityType.WaterHeater], "water heater", "water heaters") + ", " + Count(counts[(int)EntityType.Vacuum], "vacuum", "vacuums")
			+ ", " + Count(counts[(int)EntityType.Remote], "remote", "remotes") + ", " + Count(counts[(int)EntityType.Number], "number", "numbers")
			+ ", " + Count(counts[(int)EntityType.Select], "select", "selects") + ", " + Count(counts[(int)EntityType.Todo], "to-do list", "to-do lists")
			+ " and " + Count(counts[(int)EntityType.Sensor], "sensor", "sensors")
			+ " are brought into Crestron Home" + (complete ? "" : " (Home Assistant still starting: missing devices are kept)"));

		if (domains.Count > 0)
			{
			var list = new List<KeyValuePair<string, int>>(domains);
			list.Sort((a, b) => b.Value.CompareTo(a.Value));
			var names = new List<string>();
			foreach (var item in list) names.Add(item.Key + " " + item.Value);
			Log.Info("Not supported (yet), not brought in: " + JoinCapped(names, 10).Replace(" more", " more domains"));
			if (names.Count > 10)
				{
				Log.Debug("All domains not brought in: " + string.Join(", ", names.ToArray()));
				}
			}

		if (unavailable.Count > 0)
			{
			Log.Info("Unavailable or unknown in Home Assistant (check the device or"
				+ " its integration in HA): " + JoinCapped(unavailable, 20));
			}

		ApplyEntities(present, complete, fromHa: true);
		UpdateLockBatteries(batteryOf);
	}

	// Lock batteries come as sensor entities with device_class battery: attached to the
	// locks of the same Home Assistant device. Returns the battery states keyed by lock
	// entity id.
	private Dictionary<string, HaEntityState> LinkLockBatteries(List<HaEntityState> states)
	{
		var deviceIds = _connection.DeviceIds;
		// Without Home Assistant's device ids the old battery map stays in place, and
		// UpdateLockBatteries does nothing with the null result.
		if (deviceIds == null) return null;

		var locksOfDevice = new Dictionary<string, List<string>>();
		foreach (var state in states)
			{
			string device;
			if (DomainOf(state.EntityId) == "lock" && deviceIds.TryGetValue(state.EntityId, out device))
				{
				List<string> list;
				if (!locksOfDevice.TryGetValue(device, out list))
					{
					list = new List<string>();
					locksOfDevice[device] = list;
					}

				list.Add(state.EntityId);
				}
			}

		var batteryOf = new Dictionary<string, HaEntityState>();
		var linked = new Dictionary<string, string>();
		foreach (var state in states)
			{
			if (DomainOf(state.EntityId) != "sensor" || state.DeviceClass != "battery") continue;
			string device;
			List<string> device_locks;
			if (!deviceIds.TryGetValue(state.EntityId, out device)
				|| !locksOfDevice.TryGetValue(device, out device_locks)) continue;
			foreach (var lockEntity in device_locks)
				{
				// The first battery found for a lock wins. A battery shared by several locks of
				// one device is mapped in `linked` to the last lock it was given to.
				if (batteryOf.ContainsKey(lockEntity)) continue;
				batteryOf[lockEntity] = state;
				linked[state.EntityId] = lockEntity;
				Log.Debug("Battery of " + lockEntity + ": " + state.EntityId + " (" + state.State + ")");
				}
			}

		// The map is replaced as a whole, never edited. Readers without _lock (WantsEntity,
		// UpdateLockBattery) see either the old map or the new one.
		_batteryLocks = linked;
		return batteryOf;
	}

	// Hands the found batteries to the locks already made
	private void UpdateLockBatteries(Dictionary<string, HaEntityState> batteryOf)
	{
		if (batteryOf == null) return;
		var count = 0;
		lock (_lock)
			{
			foreach (var device in _entities.Values)
				{
				var haLock = device as HaLock;
				if (haLock == null) continue;
				HaEntityState battery;
				var has_battery = batteryOf.TryGetValue(haLock.EntityId, out battery);
				var onSeparatePage = has_battery || haLock.HasOwnBatteryNow;
				if (haLock.SetBatteryInHa(onSeparatePage)) ScheduleSave();
				if (has_battery) haLock.UpdateBattery(battery);
				if (onSeparatePage) count++;
				}
			}

		if (count > 0) Log.Info(Count(count, "lock reports", "locks report") + " a battery level");
	}

	// One battery state update from Home Assistant.
	private bool UpdateLockBattery(string entityId, HaEntityState newState)
	{
		string lockEntity;
		if (!_batteryLocks.TryGetValue(entityId, out lockEntity)) return false;
		HaDevice device;
		lock (_lock)
			{
			_entities.TryGetValue(ToControllerId(lockEntity), out device);
			}

		var haLock = device as HaLock;
		if (haLock != null)
			{
			Interlocked.Increment(ref _deviceUpdates);
			Log.Debug("HA -> " + entityId + " (battery of " + lockEntity + "): "
				+ (newState == null ? "removed" : newState.State));
			haLock.UpdateBattery(newState);
			}

		return true;
	}

	private static string Count(int n, string one, string many)
	{
		return n + " " + (n == 1 ? one : many);
	}

	// Load report: how much the driver did since the last one. Reported at the first tick,
	// after that every LoadReportMinutes and every tick while debug logging is on.
	private void OnLoadTick()
	{
		try
			{
			if (_disposed) return;
			var now = DateTime.UtcNow;
			// The first tick always reports. After that, a report needs at least 59 minutes, which
			// leaves room for timer drift. Example: with 15-minute ticks the reports come at 15
			// min, then at 75 min, and so on.
			if (!Log.IsDebugOn && _loadReported
				&& (now - _lastLoadReport).TotalMinutes < LoadReportMinutes - 1) return;

			_loadReported = true;
			ReportLoad(now);
			}
		catch (Exception err)
			{
			Log.Error("Load report FAILED: " + err.Message);
			}
	}

		private void ReportLoad(DateTime now)
	{
		// Rounded to whole minutes since the last report.
		var minutes = (int)Math.Round((now - _lastLoadReport).TotalMinutes);
		_lastLoadReport = now;

		int messages, stateChanges, commands, reconnects;
		TimeSpan connected;
		_connection.TakeCounters(out messages, out stateChanges, out commands, out reconnects, out connected);
		// Read and reset in one step, so updates counted meanwhile go to the next report.
		var devices = Interlocked.Exchange(ref _deviceUpdates, 0);

		int deviceCount;
		int groupCount;
		lock (_lock)
			{
			deviceCount = _entities.Count;
			groupCount = _groups.Count;
			}

		// Process memory, managed heap and threads of the process the driver runs in.
		var process = string.Empty;
		try
			{
			using (var self = Process.GetCurrentProcess())
				{
				process = "process memory " + (self.WorkingSet64 / (1024 * 1024)) + " MB"
					+ " (managed " + (GC.GetTotalMemory(false) / (1024 * 1024)) + " MB)"
					+ ", threads " + self.Threads.Count;
				}
			}
		catch (Exception err)
			{
			process = "process figures unavailable (" + err.Message + ")";
			}

		// Example: 65 minutes give "connected for 1 h 5 min", and 40 minutes give "connected for
		// 40 min".
		var connectedFor = connected == TimeSpan.Zero
			? "not connected"
			: "connected for " + (connected.TotalHours >= 1 ? (int)connected.TotalHours + " h " : "")
				+ connected.Minutes + " min";
		Log.Info("Load (last " + minutes + " min): " + Count(messages, "message", "messages")
			+ " from Home Assistant (" + Count(stateChanges, "state change", "state changes")
			+ ", " + devices + " for devices in Crestron Home), "
			+ Count(commands, "command", "commands") + " sent, "
			+ Count(reconnects, "connection lost", "connections lost")
			+ "; " + Count(deviceCount, "device", "devices") + ", " + Count(groupCount, "group", "groups")
			+ "; " + process + "; " + connectedFor + (_licensed ? "" : "; no valid license"
			+ (_unlicensedOver ? " (hour over)" : "")));
	}

	// The first items of a list, and how many more there are.
	private static string JoinCapped(List<string> items, int max)
	{
		if (items.Count <= max)
			{
			return string.Join(", ", items.ToArray());
			}

		// Example: 12 items with max 10 give the first 10 and "and 2 more".
		return string.Join(", ", items.GetRange(0, max).ToArray()) + " and " + (items.Count - max) + " more";
	}

		// One state change from Home Assistant: updates the device, creates it when it is
	// new, and shows it gone when Home Assistant removed it.
	private void OnStateChanged(string entityId, HaEntityState newState)
	{
		if (_unlicensedOver) return;

		UpdateLockBattery(entityId, newState);

		if (newState == null || TypeOf(newState) == EntityType.None)
			{
			// A removed or unsupported entity matters only when a device already exists for it.
			if (!IsKnown(entityId)) return;
			}

		Interlocked.Increment(ref _deviceUpdates);
		if (Log.IsDebugOn)
			{
			Log.Debug("HA -> " + entityId + ": " + (newState == null ? "removed" : newState.Describe()));
			}

		if (newState == null)
			{
			HaDevice removed;
			lock (_lock)
				{
				_entities.TryGetValue(ToControllerId(entityId), out removed);
				}

			// The device stays in the lists and is only shown gone. It is removed when a complete
			// list no longer has it.
			if (removed != null) removed.ShowGone();
			return;
		}

		// A new lock is brought in with the next device list, which is read again shortly
		// so its battery can be found.
		if (TypeOf(newState) == EntityType.Lock && !IsKnown(entityId))
			{
			bool first;
			lock (_lock)
				{
				// Only the first held lock starts the refresh timer. Locks that arrive before the
				// refresh join it without pushing it back.
				first = _newLocks.Count == 0;
				// A lock that is already held returns here, so its state changes are dropped until
				// the refreshed list brings it in with its current state.
				if (!_newLocks.Add(entityId)) return;
				}

			Log.Info("New lock " + entityId + " in Home Assistant: reading Home Assistant's"
				+ " devices again to find its battery");
			if (first) _newLockTimer.Restart();
			return;
			}

		ApplyEntities(new List<HaEntityState> { newState }, complete: false, fromHa: true);
	}

			// Removes one device entity from the lists
	private void Forget(string controllerId)
	{
		var entityId = _entities[controllerId].EntityId;
		Log.Info("Removed " + entityId);
		// A to-do device also has a subscription, which is removed with it.
		if (_entities[controllerId] is HaTodo)
			{
			_connection.RemoveSubscription(entityId);
			}

		_entities.Remove(controllerId);
		_devices.Remove(controllerId);
		_savedMemberSettings.Remove(entityId);
	}

	// Creates devices for the new entities, updates the ones already made, and hands
	// them to Crestron Home: additions first, then the device list, then removals
	private void ApplyEntities(List<HaEntityState> states, bool complete, bool fromHa)
	{
		var added = new List<ConfigurableDriverEntity>();
		var removed = new List<string>();
		var changed = false;

		lock (_lock)
			{
			if (_unlicensedOver) return;

			var seen = new HashSet<string>();
			foreach (var state in states)
				{
				var controllerId = ToControllerId(state.EntityId);
				seen.Add(controllerId);
				HaDevice device;
				if (!_entities.TryGetValue(controllerId, out device))
					{
					try
						{
						device = CreateDevice(controllerId, state, fromHa);
						}
					catch (Exception err)
						{
						seen.Remove(controllerId);
						Log.Error("Creating " + state.EntityId + " FAILED, not brought in: " + err.Message);
						continue;
					}

					_entities[controllerId] = device;
					var member = device as IGroupMember;
					var lockDevice = device as HaLock;
					ChildSettings settings = null;
					// Locks are not group members but still have settings.
					if (member != null) settings = member.Settings;
					else if (lockDevice != null) settings = lockDevice.Settings;

					added.Add(new ConfigurableDriverEntity(controllerId, device, settings));
					_devices[controllerId] = NewDevice(state.FriendlyName, device);
					changed = true;
					if (fromHa) Log.Info("Added " + state.EntityId + " (" + state.FriendlyName + ", " + Describe(device) + ")");
					// The discovery state is the first state a new device sees from Home Assistant.
					if (fromHa) device.Update(state, true);
					continue;
				}

				var light = device as HaLight;
				if (light != null && fromHa && state.SupportedColorModes != null &&
					HaLight.KindOf(state) != light.Kind && _kindWarned.Add(controllerId))
					{
					Log.Error(state.EntityId + " is now " + HaLight.KindOf(state) + " in Home Assistant but registered as "
						+ light.Kind + " in Crestron Home. Remove and re-add the driver to update it.");
					}

				// A renamed device gets a new entry in the device list.
				if (_devices[controllerId].Name != state.FriendlyName)
					{
					_devices[controllerId] = NewDevice(state.FriendlyName, device);
					changed = true;
					Log.Info("Renamed " + state.EntityId + " to " + state.FriendlyName);
					}

				device.Update(state, fromHa);

				var capabilityHolder = device as IHasCapabilities;
				if (capabilityHolder != null && capabilityHolder.TakeCapabilitiesChanged())
					{
					ScheduleSave();
					}

				var haLock = device as HaLock;
				if (haLock != null && haLock.TakeKindChanged()) ScheduleSave();
				}

			if (complete)
				{
				// Removals are only collected here, because Forget changes _entities and a
				// dictionary can't change while it is being enumerated.
				foreach (var controllerId in _entities.Keys)
					{
					if (!seen.Contains(controllerId)) removed.Add(controllerId);
					}

				// Until the in-use check has run after the start, removals are held.
				if (removed.Count > 0 && !_inUseChecked)
					{
					if (!_removalsHeld)
						{
						Log.Info(Count(removed.Count, "device is", "devices are") + " no"
							+ " longer in Home Assistant: removed once Crestron Home has"
							+ " set up the devices in rooms (about "
							+ (InUseCheckMs / 60000) + " min after the start)");
						}

					_removalsHeld = true;
					removed.Clear();
					}
				}

			foreach (var controllerId in removed)
				{
				Forget(controllerId);
				changed = true;
				}

			if (changed)
				{
				// The group devices follow the member devices.
				if (SyncGroups(added, removed)) changed = true;
				}

			RegisterAndPublish(added, removed, changed);
			}
	}

	// Everything that ends in "send changes to Crestron Home": additions, removals and
	// the device list (called under _lock).
	private void RegisterAndPublish(List<ConfigurableDriverEntity> added, List<string> removed, bool listChanged)
	{
		// Additions first: removals can leave the controller with nothing for a moment
		if (added.Count > 0)
			{
			UpdateSubControllers(added, null);
			}

		// A new device list reaches Crestron Home after the controllers are in place.
		if (listChanged) PublishDevices();

		// Removals after the group devices are in place
		if (removed.Count > 0)
			{
			UpdateSubControllers(null, removed);
			}
	}

	// Re-syncs the group devices after a settings change (called under _lock).
	private void ResyncGroups()
	{
		var added = new List<ConfigurableDriverEntity>();
		var removed = new List<string>();
		RegisterAndPublish(added, removed, SyncGroups(added, removed));
	}

	// Brings the group devices in line with their members: a group exists while any
	// member is assigned to it, and is removed when no member is left in it. Called
	// under _lock. Returns true when the list Crestron Home sees changed.
	private bool SyncGroups(List<ConfigurableDriverEntity> added, List<string> removed)
	{
		var wanted = new Dictionary<string, List<KeyValuePair<string, IGroupMember>>>();
		var wantedGroup = new Dictionary<string, string>();
		var wantedKind = new Dictionary<string, GroupKind>();

		// Controller ids in ordinal order, so the members of a group come in a fixed order.
		var ids = new List<string>(_entities.Keys);
		// Ordinal sort, so member order does not depend on culture or on dictionary order.
		ids.Sort(StringComparer.Ordinal);

		foreach (var controllerId in ids)
			{
			// devices without a group stay out of groups
			var member = _entities[controllerId] as IGroupMember;
			if (member == null || member.Settings == null || member.Settings.Group.Length == 0)
				{
				continue;
				}

			var groupId = ToGroupControllerId(member.GroupKind, member.Settings.Group);
			List<KeyValuePair<string, IGroupMember>> members;
			if (!wanted.TryGetValue(groupId, out members))
				{
				members = new List<KeyValuePair<string, IGroupMember>>();
				wanted[groupId] = members;
				wantedGroup[groupId] = member.Settings.Group;
				wantedKind[groupId] = member.GroupKind;
				}

			members.Add(new KeyValuePair<string, IGroupMember>(
				_devices[controllerId].Name, member));
			}

		var changed = false;
		foreach (var item in wanted)
			{
			var kind = wantedKind[item.Key];
			HaGroup group;
			if (!_groups.TryGetValue(item.Key, out group))
				{
				group = CreateGroup(item.Key, kind, wantedGroup[item.Key]);
				string savedSettings;
				_savedGroupSettings.TryGetValue(item.Key, out savedSettings);
				// Saved flags are in order show all, show in room, show in home. A missing flag
				// takes the default.
				group.Settings = new GroupSettings(item.Key, kind, group.Name,
					Flag(savedSettings, 0, GroupSettings.DefaultShowAll), Flag(savedSettings, 1, GroupSettings.DefaultShowInRoom),
					Flag(savedSettings, 2, GroupSettings.DefaultShowInHome), true, OnGroupSettingsChanged);
				group.SetVisibility(group.Settings.ShowAll,
					group.Settings.ShowInRoom, group.Settings.ShowInHome);
				_groups[item.Key] = group;
				added.Add(new ConfigurableDriverEntity(item.Key, group, group.Settings));
				_devices[item.Key] = new PlatformManagedDevice(kind.GroupCategory, group.Name,
					Manufacturer, kind.GroupModel, kind.Noun + " group: " + group.Name);
				changed = true;
				Log.Info("Added " + kind.Noun + " group \"" + group.Name + "\" (" + Count(item.Value.Count, kind.Noun, kind.Plural) + ")");
				}

			var before = group.Count;
			group.SetMembers(item.Value);
			if (before != group.Count)
				{
				Log.Info(kind.Title + " group \"" + group.Name + "\" now has " + Count(group.Count, kind.Noun, kind.Plural));
				}
			}

		// Iterates over a copy of the keys, because groups are removed from _groups inside the
		// loop.
		foreach (var controllerId in new List<string>(_groups.Keys))
			{
			if (wanted.ContainsKey(controllerId)) continue;
			var group = _groups[controllerId];
			Log.Info("Removed " + group.Kind.Noun + " group \"" + group.Name + "\" (no " + group.Kind.Plural + " left in it)");
			_groups.Remove(controllerId);
			_devices.Remove(controllerId);
			removed.Add(controllerId);
			changed = true;
			}

		return changed;
		}

	private HaGroup CreateGroup(string groupId, GroupKind kind, string name)
	{
		if (kind == GroupKind.Switches)
			return new HaSwitchGroup(groupId, kind, name, SendServiceToAll,
				UiPath("SwitchGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Sirens)
			return new HaSwitchGroup(groupId, kind, name, SendServiceToAll,
				UiPath("SirenGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Sensors)
			return new HaSensorGroup(groupId, name, SendServiceToAll,
				UiPath("SensorGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Fans)
			return new HaFanGroup(groupId, name, SendServiceToAll,
				UiPath("FanGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Numbers)
			return new HaNumberGroup(groupId, name, SendServiceToAll,
				UiPath("NumberGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Selects)
			return new HaSelectGroup(groupId, name, SendServiceToAll,
				UiPath("SelectGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Buttons)
			return new HaButtonGroup(groupId, name, SendServiceToAll,
				UiPath("ButtonGroup.xml"), ExtensionLogger());
		if (kind == GroupKind.Valves)
			return new HaShadeGroup(groupId, kind, name, SendServiceToAll,
				UiPath("ValveGroup.xml"), ExtensionLogger());
		return new HaShadeGroup(groupId, kind, name, SendServiceToAll,
			UiPath("ShadeGroup.xml"), ExtensionLogger());
	}

	// A created member device taking the saved settings at startup and reporting
	// every change back to the driver.
	private HaDevice WithSettings(HaMemberDevice member, string controllerId)
	{
		KeyValuePair<string, string> saved;
		// Without saved settings, saved.Value is null, so every flag takes its default.
		var hasSaved = _savedMemberSettings.TryGetValue(member.EntityId, out saved);

		member.Settings = new MemberSettings(
			controllerId,
			member.EntityId,
			member.GroupKind,
			hasSaved ? saved.Key : "",
			Flag(saved.Value, 0, MemberSettings.DefaultShowInRoom),
			Flag(saved.Value, 1, MemberSettings.DefaultShowInHome),
			hasSaved,
			OnMemberSettingsChanged);
		member.ShowSettings(member.Settings);
		member.Changed = OnMemberChanged;
		return member;
	}

	// A member's settings changed in Crestron Home: its group may change, applied in the
	// background under the driver lock.
	private void OnMemberSettingsChanged(MemberSettings settings)
	{
		CrestronInvoke.BeginInvoke(_ =>
			{
			try
				{
				lock (_lock)
					{
					HaDevice device;
					// The member may have been removed since the change was queued. Then nothing
					// happens.
					var member = _entities.TryGetValue(ToControllerId(settings.EntityId), out device)
						? device as IGroupMember : null;
					if (member == null) return;
					member.ShowSettings(settings);
					ResyncGroups();
					ScheduleSave();
					}
				}
			catch (Exception err)
				{
				Log.Error("Applying " + settings.Kind.Noun + " settings for " + settings.EntityId
					+ " FAILED: " + err);
				}
		});
	}

	private void OnGroupSettingsChanged(GroupSettings settings)
	{
		CrestronInvoke.BeginInvoke(_ =>
			{
			try
				{
				lock (_lock)
					{
					HaGroup group;
					if (!_groups.TryGetValue(settings.ControllerId, out group)
						|| group.Settings != settings) return;
					group.SetVisibility(settings.ShowAll, settings.ShowInRoom, settings.ShowInHome);
					ScheduleSave();
					}
				}
			catch (Exception err)
				{
				Log.Error("Applying group settings for " + settings.ControllerId + " FAILED: " + err);
				}
		});
	}

	private static bool Flag(string flags, int index, bool defaultValue)
	{
		// Example: flags "10" give true at index 0 and false at index 1, and the default at index
		// 2. Any character other than '0' counts as true.
		return flags == null || flags.Length <= index ? defaultValue : flags[index] != '0';
	}

	private static string Flags(params bool[] values)
	{
		var text = new StringBuilder();
		// Example: (true, false, true) gives "101".
		foreach (var value in values) text.Append(value ? '1' : '0');
		return text.ToString();
	}

	// Runs once, a while after the start: removals held until now are read again, and a
	// member that was set up but got no settings from Crestron Home since the start is
	// taken out of its group.
	private void CheckMembersInUse()
	{
		try
			{
			if (_disposed) return;

			bool removalsWaited;
			lock (_lock)
				{
				_inUseChecked = true;
				removalsWaited = _removalsHeld;
				_removalsHeld = false;
				}

			// A fresh list is requested so a still missing device is removed now.
			if (removalsWaited)
				{
				// The refresh runs in the background, outside _lock.
				CrestronInvoke.BeginInvoke(_ => _connection.Refresh());
				}

			lock (_lock)
				{
				var used = new List<string>();
				var unused = new List<string>();
				var neverSetUp = 0;
				foreach (var item in _entities.Values)
					{
					var member = item as IGroupMember;
					if (member == null || member.Settings == null) continue;
					// Neither seen nor configured: counted only, never cleared.
					if (!member.Settings.SeenByCh && !member.Settings.Configured)
						{
						neverSetUp++;
						continue;
						}

					var description = member.EntityId
						+ (member.Settings.Group.Length > 0 ? " (group \"" + member.Settings.Group + "\")" : "")
						+ (member.Settings.Configured ? "" : " (not set up)");
					(member.Settings.SeenByCh ? used : unused).Add(description);
					}

				Log.Info("In-use check: settings from Crestron Home for "
					+ (used.Count == 0 ? "none" : JoinCapped(used, 20))
					+ (unused.Count == 0 ? "; every device in use has its settings; "
						: "; no settings for " + JoinCapped(unused, 20) + "; ")
					+ neverSetUp + " never set up");

				var changed = false;
				foreach (var item in _entities.Values)
					{
					var member = item as IGroupMember;
					// Only configured members that got no settings from Crestron Home since the
					// start are cleared.
					if (member == null || member.Settings == null
						|| !member.Settings.Configured || member.Settings.SeenByCh)
						{
						continue;
						}

					var group = member.Settings.Group;
					member.Settings.Clear();
					member.ShowSettings(member.Settings);
					changed = true;
					Log.Info(member.EntityId + " is not in use in Crestron Home (no settings"
						+ " from CH since the driver started)" + (group.Length > 0
						? ": taken out of " + member.GroupKind.Noun + " group \"" + group + "\"" : "")
						+ "; it is set up again if added back");
					}

				if (changed)
					{
					ResyncGroups();
					ScheduleSave();
					}
				}
			}
		catch (Exception err)
			{
			Log.Error("CheckMembersInUse FAILED: " + err);
		}
	}

	// A member device changed: its group's image in Crestron Home changes.
	private void OnMemberChanged(IGroupMember member)
	{
		if (member.Settings == null || member.Settings.Group.Length == 0) return;
		lock (_lock)
			{
			HaGroup group;
			if (_groups.TryGetValue(ToGroupControllerId(member.GroupKind, member.Settings.Group), out group))
				{
				group.MemberChanged(member);
				}
			}
	}

		// Publishes the device list to Crestron Home.
	private void PublishDevices()
	{
		// A copy is published, so later edits of _devices under _lock do not change what Crestron
		// Home was handed.
		ManagedDevices = new Dictionary<string, PlatformManagedDevice>(_devices);
		NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
		ScheduleSave();
	}

	// Creates one device per Home Assistant entity.
	private HaDevice CreateDevice(string controllerId, HaEntityState state, bool fromHa)
	{
		var entityId = state.EntityId;
		var action = CallerFor(entityId);
		switch (TypeOf(state))
			{
			case EntityType.Lock:
				// For a restored lock, the placeholder carries the saved kind column, lowercased,
				// in the place of Home Assistant's device class. That is why both sides of these
				// comparisons are lowercased.
				var saved = state.DeviceClass ?? "";
				// Coming from Home Assistant, a lock has a battery when a battery sensor of its
				// device is linked to it or when the lock reports its own. A restored lock takes
				// this from the saved kind instead.
				var hasBattery = fromHa ? _batteryLocks.ContainsValue(entityId) || HaLock.HasOwnBattery(state)
					: saved.StartsWith(HaLock.SavedKindBattery.ToLowerInvariant());
				var open = fromHa ? HaLock.CanOpen(state)
					: saved.EndsWith(HaLock.SavedKindOpenSuffix.ToLowerInvariant());

				return new HaLock(controllerId, entityId, state, hasBattery, open, action);
			case EntityType.GarageDoor:
				return new HaGarageDoor(controllerId, entityId, state, action);
			case EntityType.Shade:
				return WithSettings(new HaShade(controllerId, entityId, state, action,
					UiPath("Shade.xml"), ExtensionLogger()), controllerId);
			case EntityType.Valve:
				// a valve with a position gets its own page, an open/closed valve the plain one
				return WithSettings(new HaShade(controllerId, entityId, state, action,
					UiPath(HaShade.IsAnalogValve(state) ? "ValvePosition.xml" : "Valve.xml"), ExtensionLogger()), controllerId);
			case EntityType.Switch:
				return WithSettings(new HaSwitch(controllerId, entityId, state, action,
					UiPath("Switch.xml"), ExtensionLogger()), controllerId);
			case EntityType.Siren:
				// a switch with its own page
				return WithSettings(new HaSwitch(controllerId, entityId, state, action,
					UiPath("Siren.xml"), ExtensionLogger()), controllerId);
			case EntityType.Remote:
				return WithSettings(new HaRemote(controllerId, entityId, state, action,
					UiPath("Remote.xml"), ExtensionLogger()), controllerId);
			case EntityType.WaterHeater:
				return WithSettings(new HaWaterHeater(controllerId, entityId, state, action,
					() => _connection.IsFahrenheit, UiPath("WaterHeater.xml"), ExtensionLogger()), controllerId);
			case EntityType.Button:
				return WithSettings(new HaButton(controllerId, entityId, state, action,
					UiPath("Button.xml"), ExtensionLogger()), controllerId);
			case EntityType.Climate:
				var climateKind = HaClimate.KindOf(state);
				return WithSettings(new HaClimate(controllerId, entityId, state, climateKind, action,
					() => _connection.IsFahrenheit, UiPath(HaClimate.UiFileFor(climateKind)),
					ExtensionLogger()), controllerId);
			case EntityType.Fan:
				return WithSettings(new HaFan(controllerId, entityId, state, action,
					UiPath("Fan.xml"), ExtensionLogger()), controllerId);
			case EntityType.Vacuum:
				return WithSettings(new HaVacuum(controllerId, entityId, state, action,
					UiPath("Vacuum.xml"), ExtensionLogger()), controllerId);
			case EntityType.Humidifier:
				return WithSettings(new HaHumidifier(controllerId, entityId, state, action,
					UiPath("Humidifier.xml"), ExtensionLogger()), controllerId);
			case EntityType.Number:
				return WithSettings(new HaNumber(controllerId, entityId, state, action,
					UiPath("Number.xml"), ExtensionLogger()), controllerId);
			case EntityType.Select:
				return WithSettings(new HaSelect(controllerId, entityId, state, action,
					UiPath("Select.xml"), ExtensionLogger()), controllerId);
			case EntityType.Todo:
				var todo = new HaTodo(controllerId, entityId, state, action,
					UiPath("Todo.xml"), ExtensionLogger());
				// The subscription lives as long as the device. Forget removes it.
				var sub = new JObject { ["type"] = "todo/item/subscribe", ["entity_id"] = entityId };
				// Items arriving after the hour without a license is over are ignored.
				_connection.AddSubscription(entityId, sub, evt =>
					{ if (!_unlicensedOver) todo.ItemsReceived(evt); });
				return WithSettings(todo, controllerId);
			case EntityType.Sensor:
				// The page depends on the kind of sensor (UiFileFor).
				return WithSettings(new HaSensor(controllerId, entityId, state, action,
					UiPath(HaSensor.UiFileFor(state)), ExtensionLogger()), controllerId);
			default:
				var kind = HaLight.KindOf(state);
				var min = state.MinKelvin.HasValue ? state.MinKelvin.Value : HaLight.DefaultMinKelvin;
				var max = state.MaxKelvin.HasValue ? state.MaxKelvin.Value : HaLight.DefaultMaxKelvin;
				// Example: min 6500 and max 2000 (or both missing and equal) fall back to the
				// default range, so the range is never empty or inverted.
				if (max <= min)
					{
					min = HaLight.DefaultMinKelvin;
					max = HaLight.DefaultMaxKelvin;
					}

				return new HaLight(controllerId, entityId, kind, min, max, state, fromHa, action);
			}
		}

		// Path of one of the extension UI files in the driver directory, with a fall back
		// to the UiDefinitions folder name. A file that is not found is a log line with the
		// path to fix.
		private string UiPath(string file)
		{
			string cached;
			// The path is cached even when the file was not found, so each missing file is logged
			// once.
			if (_uiPaths.TryGetValue(file, out cached)) return cached;

			var lower = _driverDataDirectory + @"/uidefinitions/" + file;
			var upper = _driverDataDirectory + @"/UiDefinitions/" + file;
			string path = null;
			try
				{
				if (File.Exists(lower)) path = lower;
				else if (File.Exists(upper)) path = upper;
				}
			catch (Exception err)
				{
				Log.Error("Can't check the UI file " + file + ": " + err.Message);
				}

			if (path == null)
				{
				Log.Error("UI file not found (" + lower + "), its devices will have no controls");
				path = lower;
				}
			else
				{
				Log.Info("UI file: " + path);
				}

			_uiPaths[file] = path;
			return path;
		}

	private IComponentLogger ExtensionLogger()
	{
		// Created on first use and reused after that.
		if (_extensionLogger == null && _driverLogger != null)
			{
			_extensionLogger = _driverLogger.GetComponentLogger("OTHR - ", "Extensions");
			}

		return _extensionLogger;
	}

	private static string Describe(HaDevice device)
	{
		var light = device as HaLight;
		if (light == null)
			{
			return device.SavedKind;
			}

		// Example: "TunableWhite 2000-6500 K". Other light kinds give only the kind.
		var dimmable = light.Kind == HaLightKind.TunableWhite || light.Kind == HaLightKind.ColorAndWhite;
		return light.Kind + (dimmable ? " " + light.MinKelvin + "-" + light.MaxKelvin + " K" : "");
	}

	private static PlatformManagedDevice NewDevice(string name, HaDevice device)
	{
		return new PlatformManagedDevice(device.Category, name, Manufacturer, device.Model, device.EntityId);
	}

	// Controller ids must be letters, digits and underscore
		private static string ToControllerId(string entityId)
	{
		// Example: "light.Kitchen-1" becomes "ha_light_kitchen_1". Every character outside a-z and
		// 0-9, the dot included, becomes an underscore, so an entity id cannot be read back from a
		// controller id.
		var id = new StringBuilder(ControllerIdPrefix);
		var lower = entityId.ToLowerInvariant();
		for (var i = 0; i < lower.Length; i++)
			{
			var ch = lower[i];
			var allowed = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
			id.Append(allowed ? ch : '_');
			}

			return id.ToString();
		}

	// One group device per group name and device kind. A hash of the name is added when
	// it has characters other than letters, digits and spaces, so names that differ only
	// in those characters get different ids.
	private static string ToGroupControllerId(GroupKind kind, string group)
	{
		var name = (group ?? "").ToLowerInvariant();
		// The "ha_" prefix that ToControllerId adds is cut off and replaced by the group kind's
		// prefix, so the id depends on both the kind and the name.
		var prefix = kind.GroupIdPrefix + ToControllerId(name).Substring(ControllerIdPrefix.Length);
		foreach (var ch in name)
			{
			var plain = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == ' ';
			if (plain) continue;
			// Example: "Living-Room" and "living room" both reduce to living_room. The dash makes
			// the first one take an 8-digit lowercase hex suffix, so the two get different group
			// ids. An underscore in the name is not plain either, so it also adds the suffix.
			return prefix + "_" + Fnv1a(name).ToString("x8");
			}

		return prefix;
	}

		private static uint Fnv1a(string text)
	{
		var hash = 2166136261u;
		foreach (var b in Encoding.UTF8.GetBytes(text))
			{
			// FNV-1a over the UTF-8 bytes of the name, with the standard 32-bit offset basis and
			// prime. The multiply wraps around in uint, because C# arithmetic is unchecked by
			// default.
			hash = (hash ^ b) * 16777619u;
			}

		return hash;
	}

	// Saved devices: restored at startup and rewritten on every device list
	// change, so Crestron Home gets its devices back right away after a restart.

	private string NvramFilePath(string suffix)
	{
		var id = string.IsNullOrEmpty(_driverId) ? "default" : _driverId;
		// Example: driver id "abc" gives "/nvram/HomeAssistant_abc_Devices.txt". An empty id uses
		// "default".
		return Path.Combine(NvramDir, DeviceFilePrefix + id + suffix);
	}


		// Saved capability lists are needed before the first state arrives, so they are
		// read first (RestoreCapabilities).
		private void RestoreDevices()
	{
		var states = new List<HaEntityState>();
		// Lock order is _lock before _fileLock. StartPlatform calls this under _lock, and
		// SaveDevicesNow takes _lock and then SaveDevices takes _fileLock. ApplyEntities runs only
		// after _fileLock is released.
		lock (_fileLock)
			{
			RestoreGroupSettings();
			RestoreCapabilities();
			try
				{
				var path = NvramFilePath(DeviceFileSuffix);
				if (!File.Exists(path)) return;
				using (var reader = new StreamReader(path))
					{
				string line;
				while ((line = reader.ReadLine()) != null)
					{
					// Columns are entity id, saved kind, min and max kelvin, then group and flags
					// for a configured member, and the name is always last. A member row has 7
					// columns and a plain row has 5.
					var parts = line.Split(new[] { '\t' });
					if (parts.Length < 2 || parts[0].Length == 0) continue;
					var type = TypeOf(parts[0], null);
					if (type == EntityType.None) continue;
					if (type != EntityType.Light)
					{
						// member settings: group and visibility flags
						if (parts.Length >= 7 && parts[5].Length > 0)
							{
							_savedMemberSettings[parts[0]] = new KeyValuePair<string, string>(parts[4], parts[5]);
							}

						JObject savedCapabilities;
						_savedCapabilities.TryGetValue(parts[0], out savedCapabilities);
					states.Add(HaEntityState.Placeholder(parts[0], parts[parts.Length - 1],
						parts[1].ToLowerInvariant(), savedCapabilities));
					continue;
					}

					var mode = HaLightKind.Switched;
					long min = HaLight.DefaultMinKelvin;
					long max = HaLight.DefaultMaxKelvin;
					var name = parts[parts.Length - 1];
					// Fewer than 3 columns means a switched light. An unreadable kind falls back
					// to dimmable.
					if (parts.Length >= 3)
						{
						try
							{
							mode = (HaLightKind)Enum.Parse(typeof(HaLightKind), parts[1]);
							}
						catch
							{
								mode = HaLightKind.Dimmable;
							}
						}

					// Kelvin columns are read only when the row has them. Otherwise the defaults
					// stay.
					if (parts.Length >= 5)
						{
						long.TryParse(parts[2], out min);
						long.TryParse(parts[3], out max);
						}

						states.Add(HaEntityState.Placeholder(parts[0], name, HaLight.ModesFor(mode), min, max));
						}
					}
				}
			catch (Exception err)
				{
				Log.Error("RestoreDevices FAILED: " + err.Message);
				return;
				}
			}

		Log.Info("Restored " + states.Count + " devices from the saved list");
		ApplyEntities(states, complete: false, fromHa: false);
		lock (_fileLock)
			{
			// Read once: the saved capabilities are only needed for the restored devices.
			_savedCapabilities.Clear();
			}
	}

	// Capability lists remembered next to the device list, entityId\t{JSON} per line
	// (written under _lock, read once at driver start under _fileLock)
	private void RestoreCapabilities()
	{
		try
			{
			var path = NvramFilePath(CapabilitiesFileSuffix);
			if (!File.Exists(path)) return;
			using (var reader = new StreamReader(path))
				{
				string line;
				while ((line = reader.ReadLine()) != null)
					{
					var tab = line.IndexOf('\t');
					if (tab <= 0) continue;
					// A value that is not a JSON object is skipped. A line that fails to parse
					// ends the read, and the lines before it are kept.
					var value = JToken.Parse(line.Substring(tab + 1)) as JObject;
					if (value != null) _savedCapabilities[line.Substring(0, tab)] = value;
					}
				}
			}
		catch (Exception err)
			{
			Log.Error("Reading the saved capabilities FAILED: " + err.Message);
		}
	}


	// Group settings per group line, id\tvisibility\tname
	// (written under _lock, read once at driver start under _fileLock)
	private void RestoreGroupSettings()
	{
		try
			{
			var path = NvramFilePath(GroupFileSuffix);
			if (!File.Exists(path)) return;
			using (var reader = new StreamReader(path))
				{
				string line;
				while ((line = reader.ReadLine()) != null)
					{
					var parts = line.Split(new[] { '\t' });
					if (parts.Length < 2 || parts[0].Length == 0) continue;
					_savedGroupSettings[parts[0]] = parts[1];
					}
				}
			}
		catch (Exception err)
			{
			Log.Error("Reading the group settings FAILED: " + err.Message);
		}
	}

	private void ScheduleSave()
	{
		if (!_disposed) _saveTimer.Restart();
	}

	// The delayed save: one write per burst of changes.
	private void SaveDevicesNow()
	{
		lock (_lock)
			{
			SaveDevices();
			}
	}

	private void SaveDevices()
	{
		lock (_fileLock)
			{
			try
				{
				if (!Directory.Exists(NvramDir)) Directory.CreateDirectory(NvramDir);
				var devices = new StringBuilder();
				var capabilities = new StringBuilder();
				foreach (var item in _entities)
					{
					// Tabs and line breaks in the name would break the one-line, tab-separated
					// format, so they become spaces.
					var name = _devices[item.Key].Name.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
					var device = item.Value;
					var light = device as HaLight;
					var min = light != null ? light.MinKelvin : 0L;
					var max = light != null ? light.MaxKelvin : 0L;
					var memberColumns = "";
					var member = device as IGroupMember;
					if (member != null && member.Settings != null && member.Settings.Configured)
						{
						// The member columns end with a tab, so the name stays the last column.
						memberColumns = member.Settings.SavedText.Replace('\t', ' ')
							+ "\t" + Flags(member.Settings.ShowInRoom, member.Settings.ShowInHome) + "\t";
						}

					// Example of a light row: "light.x<TAB>kind<TAB>2000<TAB>6500<TAB>name".
					// Non-lights write 0 for both kelvin columns.
					devices.AppendLine(device.EntityId + "\t" + device.SavedKind + "\t" + min + "\t" + max + "\t" + memberColumns + name);
					var holder = device as IHasCapabilities;
					if (holder != null && holder.Capabilities != null)
						{
						capabilities.AppendLine(device.EntityId + "\t" + holder.Capabilities);
						}
					}

				var groups = new StringBuilder();
				foreach (var item in _groups)
					{
					var settings = item.Value.Settings;
					groups.AppendLine(item.Key + "\t" + Flags(settings.ShowAll, settings.ShowInRoom,
						settings.ShowInHome) + "\t" + item.Value.Name.Replace('\t', ' '));
					}

				// Written only when the content changed, so the flash is not rewritten for
				// nothing.
				var written = 0;
				if (WriteIfChanged(NvramFilePath(DeviceFileSuffix), devices.ToString())) written++;
				if (WriteIfChanged(NvramFilePath(CapabilitiesFileSuffix), capabilities.ToString())) written++;
				if (WriteIfChanged(NvramFilePath(GroupFileSuffix), groups.ToString())) written++;
				Log.Debug("Saved lists: " + (written == 0 ? "unchanged, nothing written"
					: Count(written, "file", "files") + " written"));
				}
			catch (Exception err)
				{
				Log.Error("SaveDevices FAILED: " + err.Message);
			}
			}
	}

		private bool WriteIfChanged(string path, string content)
	{
		string current;
		// The first write of a file in a driver instance compares with the file as the
		// last write left it.
		if (!_written.TryGetValue(path, out current))
			{
			current = null;
			if (File.Exists(path))
				{
				using (var reader = new StreamReader(path))
					{
					current = reader.ReadToEnd();
					}
				}
			}

		if (current == content)
			{
			// Recorded even when unchanged, so the file is not read again.
			_written[path] = content;
			return false;
			}

		// false overwrites the whole file.
		using (var writer = new StreamWriter(path, false))
			{
			writer.Write(content);
			}

		_written[path] = content;
		return true;
		}

	private enum EntityType
		{
		None = 0,
		Light = 1,
		Lock = 2,
		GarageDoor = 3,
		Shade = 4,
		Valve = 5,
		Switch = 6,
		Button = 7,
		Climate = 8,
		Fan = 9,
		Sensor = 10,
		Vacuum = 11,
		Humidifier = 12,
		Siren = 13,
		Remote = 14,
		WaterHeater = 15,
		Number = 16,
		Select = 17,
		Todo = 18,
		}

}
