// Stand-in for the host's device types (IDEA.CommonModels, IDEA.Hardware.Devices): only what the
// plug-in calls.
using System;

namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        RoboCylinder,
        RoboCylinderController,
    }
}

namespace IDEA.CommonModels.Connection
{
    public class TcpConnectionDescriptor
    {
        public string IPAddress { get; set; }
        public int Port { get; set; }
    }
}

namespace IDEA.Hardware.Devices
{
    using IDEA.CommonModels;

    public abstract class Device
    {
        public string Name { get; set; }
        public bool IsConnected { get; protected set; }
        public abstract HardwareDeviceType DeviceType { get; }
    }

    public class DeviceErrorEventArgs(string message, Exception exception) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
    }

    public class DeviceOpenedEventArgs(Device device) : EventArgs
    {
        public Device Device { get; } = device;
    }
}
