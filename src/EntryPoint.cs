/*
 * Builds the driver's controller for each creation request: one platform object supplies its
 * controller id, itself and its configuration controller to a single configurable entity, which a
 * dispatching controller then hosts.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

// ===========================================================================
//  EntryPoint - the driver assembly's factory
// ---------------------------------------------------------------------------

public sealed class EntryPoint : DriverAssemblyEntryPoint
{
    public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
    {
        DriverImplementationResources impl = DriverImplementationResources.FromCreationArgs(
            args, typeof(EntryPoint));

        HomeAssistantPlatform platform = new HomeAssistantPlatform(args, impl);

        DriverController driverController = new DispatchingDeviceController(
            new ConfigurableDriverEntity(platform.ControllerId, platform, platform.ConfigurationController),
            args, null);

        // The tracing wrapper is added only when TracingDriverController.Enabled is true;
        // otherwise the dispatching controller is returned as it is.
        return TracingDriverController.Enabled
            ? new TracingDriverController(driverController)
            : driverController;
    }
}
