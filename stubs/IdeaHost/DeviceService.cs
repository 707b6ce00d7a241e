// Stand-in for the host's device service base (IDEA.Hardware.Services): the host opens each
// stored device through OpenDevice and closes them through KillDevice.
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using System;
using System.Collections.Generic;

namespace IDEA.Hardware.Services
{
    public abstract class DeviceService<TDevice, TDescriptor> where TDevice : Device
    {
        public abstract HardwareDeviceType DeviceType { get; }
        public abstract event EventHandler OnDeviceConnected;
        public abstract event EventHandler OnDeviceDisconnected;
        public abstract event EventHandler OnDeviceOpenError;
        public abstract event EventHandler OnDeviceCloseError;

        public List<TDevice> DevCollection { get; } = new();

        protected abstract TDevice OpenDevice(TDescriptor descriptor);
        protected abstract void KillDevice(TDevice device);

        public TDevice Open(TDescriptor descriptor)
        {
            var device = OpenDevice(descriptor);
            DevCollection.Add(device);
            return device;
        }

        public void CloseAll()
        {
            foreach (var device in DevCollection)
            {
                KillDevice(device);
            }
            DevCollection.Clear();
        }
    }
}
