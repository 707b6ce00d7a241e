/*
 * Opens and closes RoboCylinder controllers for the device framework behind DeviceService.
 * OpenDevice builds a controller with one entry per configured axis, connects it only when the
 * descriptor is enabled, then copies per-axis limit, scale and offset; KillDevice turns the servo
 * off and disconnects. Errors in either path are logged and reported through the open- or
 * close-error events, and OpenDevice returns the controller whether or not it connected.
 */
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using RoboCylinderManager.Contoller;
using RoboCylinderManager.Settings;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCylinderManager.Services;

public class RoboCylinderService : DeviceService<RoboCylinderController, RoboCylinderDescriptor>
{
    public override HardwareDeviceType DeviceType => HardwareDeviceType.RoboCylinder;

    public override event EventHandler OnDeviceConnected;
    public override event EventHandler OnDeviceDisconnected;
    public override event EventHandler OnDeviceOpenError;
    public override event EventHandler OnDeviceCloseError;

    protected override void KillDevice(RoboCylinderController controller)
    {
        try
        {
            Thread.Sleep(100);

            // Runs the servo-off call on a worker thread and waits for it, so its errors reach the
            // catch below.
            Task.Run(() => controller.ServoOnAsync(false)).GetAwaiter().GetResult();

            Thread.Sleep(100);
        }
        catch (Exception ex)
        {
            OnDeviceCloseError?.Invoke(this, new DeviceErrorEventArgs($"RoboCylinder Failed to Disconnect", ex));
            Log.Error(ex, "Could not connect to RoboCylinder device @ {Address}:{Port}", controller.DeviceAddress, controller.DevicePort);
        }
        finally
        {
            // Runs whether or not servo-off succeeded, so the service connection is released in
            // every case.
            controller.ServiceDisconnect();
        }
    }

    protected override RoboCylinderController OpenDevice(RoboCylinderDescriptor descriptor)
    {
        string address = descriptor.Connection.IPAddress;
        int port = descriptor.Connection.Port;

        // A null Axes list throws here, before the try, so that error reaches the caller instead
        // of the open-error event.
        RoboCylinderController dev = new(address, port, descriptor.Axes.Count);

        try
        {
            dev.Name = descriptor.Name ?? "RoboCylinder";
            // A disabled descriptor still yields a named controller that was never connected.
            if (descriptor.Enabled)
            {
                dev.ServiceConnect();
                // Raised before the axis settings are copied, so handlers run before limits,
                // scales and offsets are set.
                OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(dev));
                ApplyAxesConfig(descriptor, dev);
            }
        }
        catch (Exception ex)
        {
            OnDeviceOpenError?.Invoke(this, new DeviceErrorEventArgs("RoboCylinder failed to connect", ex));
            Log.Error(ex, "Could not connect to RoboCylinder device @ {Address}:{Port}", address, port);
        }

        return dev;
    }

    /// <summary>
    /// Copies limit, scale and offset to every axis of the list the controller was built from.
    /// </summary>
    private static void ApplyAxesConfig(RoboCylinderDescriptor descriptor, RoboCylinderController controller)
    {
        try
        {
            // Index i is used for both lists; if a lookup throws, the catch logs it, axes already
            // handled keep their new values and the rest are skipped.
            for (int i = 0; i < descriptor.Axes.Count; i++)
            {
                controller.RoboCylinders[i].Limitmm = descriptor.Axes[i].Limitmm;
                controller.RoboCylinders[i].Scale = descriptor.Axes[i].Scale;
                controller.RoboCylinders[i].Offsetmm = descriptor.Axes[i].Offsetmm;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not apply config to each axis");
        }       
    }   
}
