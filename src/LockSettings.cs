using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;

/// <summary>
/// The per-lock part: the PIN code. A lock that asks for a code in
/// Home Assistant must get the code on every lock and unlock from
/// Crestron Home, so the code is entered here.
/// </summary>
public class LockSettings : ChildSettings
{
    public const string PinItem = "_PinCode_";

    private readonly string _entityId;
    private readonly Action<string> _changed;

    private string _pin = "";

    public LockSettings(string controllerId, string entityId, Action<string> changed)
        : base(controllerId, "Lock", true)
    {
        _entityId = entityId;
        _changed = changed;
    }

    protected override string What { get { return "Lock settings for " + _entityId; } }

    protected override ConfigurationItem[] Items()
    {
        return new[]
        {
            MaskedTextItem(PinItem, "PIN code",
                "Only for a lock that asks for a code in Home Assistant: the code sent with every lock and unlock from Crestron Home. Leave empty for a lock without a code.",
                _pin)
        };
    }

    protected override void Read(IDictionary<string, string> configSettings, List<string> received)
    {
        string text;
        if (configSettings.TryGetValue(PinItem, out text))
        {
            // A null becomes empty and spaces around the code are dropped; empty means no code is
            // sent.
            _pin = text == null ? "" : text.Trim();
            // Marked as received even when empty, so a cleared PIN still counts as a setting that
            // was delivered.
            received.Add(PinItem);
        }
    }

    protected override void Write(Dictionary<string, string> values) { values[PinItem] = _pin; }

    protected override string Describe()
    {
        return _pin.Length == 0 ? "no PIN code" : "PIN code entered";
    }

    /// <summary>
    /// Called with the PIN text itself, which may be empty, not with this object.
    /// </summary>
    protected override void Applied() { _changed.Invoke(_pin); }
}
