/*
 * Declares the light and climate kind enums and two interfaces keyed by EntityId: one exposes a
 * capabilities string and a boolean-returning TakeCapabilitiesChanged, the other lets a group
 * member hold settings, show them and report through a Changed callback.
 */
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Exceptions;
using System;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Definitions;

public enum HaLightKind { Switched, Dimmable, TunableWhite, Color, ColorAndWhite }
public enum HaClimateKind { AirConditioner, Heating }

public interface IHasCapabilities
{
    string EntityId { get; }
    string Capabilities { get; }
    bool TakeCapabilitiesChanged();
}

public interface IGroupMember
{
    string EntityId { get; }
    GroupKind GroupKind { get; }
    MemberSettings Settings { get; set; }
    Action<IGroupMember> Changed { get; set; }
    void ShowSettings(MemberSettings settings);
}
