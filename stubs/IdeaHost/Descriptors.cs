// Stand-in for the host's stored device descriptors (IDEA.CommonModels.Interfaces,
// IDEA.Hardware.Descriptors): a device's stored form, loaded from JSON, and its editable view.
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace IDEA.CommonModels.Interfaces
{
    public interface IHardwareSerializableDescriptor
    {
        string Name { get; set; }
        bool Enabled { get; set; }
        HardwareDeviceType DeviceType { get; set; }
        TcpConnectionDescriptor Connection { get; set; }
        Dictionary<string, JsonElement> Data { get; set; }
    }

    public class HardwareSerializableDescriptor : IHardwareSerializableDescriptor
    {
        public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public HardwareDeviceType DeviceType { get; set; }
        public TcpConnectionDescriptor Connection { get; set; }
        public Dictionary<string, JsonElement> Data { get; set; } = new();

        public static HardwareSerializableDescriptor Load(string path)
        {
            return JsonSerializer.Deserialize<HardwareSerializableDescriptor>(File.ReadAllText(path), JsonOptions);
        }
    }
}

namespace IDEA.Hardware.Descriptors
{
    using IDEA.CommonModels.Interfaces;

    public abstract class TcpDeviceDescriptor
    {
        public IHardwareSerializableDescriptor SerializableDescriptor { get; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public TcpConnectionDescriptor Connection { get; set; }

        protected TcpDeviceDescriptor(IHardwareSerializableDescriptor devDesc)
        {
            SerializableDescriptor = devDesc;
        }

        protected TcpDeviceDescriptor(TcpConnectionDescriptor devConn, HardwareDeviceType devType)
        {
            SerializableDescriptor = new HardwareSerializableDescriptor { DeviceType = devType, Connection = devConn, Enabled = true };
            Connection = devConn;
            Enabled = true;
        }

        protected void SetProperty<T>(ref T field, T value)
        {
            field = value;
        }

        public virtual void UpdateEditableData()
        {
            Name = SerializableDescriptor.Name;
            Enabled = SerializableDescriptor.Enabled;
            Connection = SerializableDescriptor.Connection;
        }

        public virtual void UpdateSerializableData()
        {
            SerializableDescriptor.Name = Name;
            SerializableDescriptor.Enabled = Enabled;
            SerializableDescriptor.Connection = Connection;
        }

        protected T GetDataValue<T>(string key)
        {
            return SerializableDescriptor.Data.TryGetValue(key, out var value)
                ? value.Deserialize<T>(HardwareSerializableDescriptor.JsonOptions)
                : default;
        }

        protected void SetDataValue<T>(string key, T value)
        {
            SerializableDescriptor.Data[key] = JsonSerializer.SerializeToElement(value, HardwareSerializableDescriptor.JsonOptions);
        }
    }
}
