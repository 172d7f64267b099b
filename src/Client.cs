using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

/// <summary>The driver's log: the console error log, an optional trace file and the SDK's component logger.</summary>
internal static class Log
{
    /// <summary>
    /// Every console line starts with this text so the driver's messages can be picked out of the
    /// shared error log.
    /// </summary>
    private const string Prefix = "GalmeVia_HomeAssistant: ";
    // Debug messages also go to the SDK's component logger, whose level decides whether debugging is on.
    public static Crestron.DeviceDrivers.SDK.IComponentLogger SdkLogger;

    private static readonly object TraceFileLock = new object();
    public const string TraceFilePath = "/nvram/HomeAssistant_CH_Trace.txt";
    private const long TraceFileMaxBytes = 1024 * 1024;   // keep the trace file small; it is started again once this size is reached

    public static bool IsDebugOn
    {
        get
        {
            var logger = SdkLogger;
            // A logger that throws while being asked counts as debugging off, so logging can never
            // stop the caller.
            try { return logger != null && logger.IsEnabled(Crestron.DeviceDrivers.EntityModel.Logging.LogEntryLevel.Debug); }
            catch { return false; }
        }
    }

    public static void Info(string msg)
    {
        try { ErrorLog.Notice(Prefix + Clean(msg)); } catch { }
        ToTraceFile("info", msg);
    }

    private static void ToTraceFile(string level, string msg)
    {
        // With tracing off, nothing touches the file system.
        if (!TracingDriverController.Enabled) return;
        // Append, and start the file again when it gets big; failure here must never affect the driver.
        try
        {
            lock (TraceFileLock)
            {
                var fileSize = 0L;
                // Once the file has reached TraceFileMaxBytes, append is false and the
                // StreamWriter overwrites it, so the file starts again with this one line rather
                // than growing without limit.
                var exists = File.Exists(TraceFilePath);
                var append = true;
                if (exists)
                {
                    fileSize = new FileInfo(TraceFilePath).Length;
                    append = fileSize < TraceFileMaxBytes;
                }
                using (var writer = new StreamWriter(TraceFilePath, append))
                {
                    // Local time to the millisecond, so lines can be lined up with the console
                    // log.
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + msg);
                }
            }
        }
        catch { }
    }

    // Makes a message safe for the console log: '%' becomes "pct", and typographic quotes, dashes, the ellipsis,
    // bullets and special spaces become their plain ASCII counterparts.
    private static string Clean(string msg)
    {
        if (msg == null) return "";
        // " %" is replaced first so that "50 %" becomes "50 pct" and not "50  pct"; a bare "50%"
        // still becomes "50 pct".
        msg = msg.Replace(" %", " pct").Replace("%", " pct");
        var sb = new StringBuilder(msg.Length);
        foreach (var ch in msg)
        {
            switch (ch)
            {
                case '‘': case '’': case '‚': case '′': sb.Append('\''); break;
                case '“': case '”': case '„': case '″': sb.Append('"'); break;
                case '‐': case '‑': case '‒': case '–': case '—': case '−': sb.Append('-'); break;
                case '…': sb.Append("..."); break;
                case '•': sb.Append('*'); break;
                case '\u00A0': case '\u2009': case '\u202F': sb.Append(' '); break;   // non-breaking, thin and narrow non-breaking spaces
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    public static void Debug(string msg)
    {
        // With debugging off, nothing is built or written.
        if (!IsDebugOn) return;
        // Only the console copy is cleaned; the trace file and the SDK logger get the message as
        // it was passed.
        try { ErrorLog.Notice(Prefix + "[debug] " + Clean(msg)); } catch { }
        ToTraceFile("debug", msg);
        var logger = SdkLogger;
        // The message goes in as an argument to "{0}", so braces inside it are never read as
        // format items.
        if (logger != null) { try { logger.Debug("{0}", new object[] { msg }); } catch { } }
    }

    // Errors are logged even while debugging is off.
    public static void Error(string msg)
    {
        // Failures are swallowed so that logging an error never raises one.
        try { ErrorLog.Error(Prefix + Clean(msg)); } catch { }
        ToTraceFile("ERROR", msg);
    }
}

/// <summary>
/// One Home Assistant entity offered to Crestron Home as a device.
/// </summary>
public abstract class HaDevice : ReflectedAttributeDriverEntity
{
    public abstract Definitions.DeviceUxCategory Category { get; }
    public abstract string Model { get; }
    public abstract string SavedKind { get; }
    public string EntityId { get; private set; }

    /// <summary>Updates the device with the current state.</summary>
    internal void Update(HaEntityState state, bool fromHa) { SetOnline(IsAvailable(state)); UpdateState(state, fromHa); }

    /// <summary>The device's entity is no longer configured in Home Assistant.</summary>
    internal void ShowGone() { SetOnline(false); ShowNoState(); }

    /// <summary>Home Assistant was stopped: the device is known, but its state is not.</summary>
    internal void ShowStopped() { SetOnline(false, log: false); ShowNoState(); }

    protected abstract void UpdateState(HaEntityState state, bool fromHa);

    /// <summary>Shows the device with no state.</summary>
    protected abstract void ShowNoState();

    /// <summary>
    /// <c>unavailable</c> means the entity's integration cannot see the device, so it is shown offline,
    /// while any other state, <c>unknown</c> included, leaves it online.
    /// </summary>
    private static bool IsAvailable(HaEntityState state)
    {
        // A null state counts as available, so a device with no state yet starts online.
        return state == null || state.State != "unavailable";
    }

    // The online and ready members Crestron Home reads for the device.
    private readonly OnlineMembers _online;

    /// <summary>Calls a Home Assistant service on this device's entity. <c>true</c> when the call was accepted.</summary>
    private readonly Func<string, JObject, bool> _call;

    /// <summary>
    /// The device's <c>onlineIndicator</c> and <c>readyIndicator</c> members, which always carry the same value.
    /// </summary>
    private sealed class OnlineMembers
    {
        public OnlineMembers(bool isOnline)
        {
            IsOnline = isOnline;
            IsReady = isOnline;
        }

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool IsOnline { get; internal set; }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool IsReady { get; internal set; }
    }

    protected HaDevice(string controllerId, string entityId, HaEntityState initialState, Func<string, JObject, bool> call)
        : base(controllerId)
    {
        EntityId = entityId;
        _call = call;
        // The online members start from the first state, so a device that is unavailable at
        // creation is shown offline from the start.
        _online = new OnlineMembers(IsAvailable(initialState));
        // One object holding both members, registered on every device.
        RegisterObjectWithAttributes(_online);
    }

    /// <summary>Declares an event the device can raise, with no properties attached.</summary>
    protected void DeclareEvent(string id, string friendlyName)
    {
        AddEvent(this, id, new ManuallyRaisedEventInstance(id, new DriverEntityEventDefinition(
            new Dictionary<string, DriverEntityPropertyDefinition>(), new DriverEntityLocalizedString(friendlyName, null)),
            new DriverEntityEventMetadata(true, null)));
    }

    /// <summary>Raises a declared event.</summary>
    protected void RaiseEvent(string id)
    {
        // A failure to raise is logged and swallowed, so a state update never stops because an
        // event could not go out.
        try { Log.Debug(string.Format("Event {0} for {1}", id, EntityId)); RaiseEntityEvent(new DriverEntityEvent(id)); }
        catch (Exception ex) { Log.Error(string.Format("Raising event {0} for {1} FAILED: {2}", id, EntityId, ex.Message)); }
    }

    /// <summary>Calls a Home Assistant service on this device's entity.</summary>
    protected bool CallService(string service, JObject data)
    {
        return _call(service, data);
    }

    /// <summary>Moves the two online members and raises each member's change, so the new value is seen at once.</summary>
    private void SetOnline(bool online) { SetOnline(online, true); }
    private void SetOnline(bool online, bool log)
    {
        // Nothing changes when the value is already the same, which keeps repeated updates from
        // sending notifications and log lines again.
        if (_online.IsOnline == online) return;
        _online.IsOnline = online;
        _online.IsReady = online;
        NotifyPropertyChanged("onlineIndicator:isOnline", new DriverEntityValue(online));
        NotifyPropertyChanged("readyIndicator:isReady", new DriverEntityValue(online));
        if (log) Log.Info(EntityId + (online ? " is back online in Home Assistant" : " is offline (unavailable) in Home Assistant"));
    }
}
