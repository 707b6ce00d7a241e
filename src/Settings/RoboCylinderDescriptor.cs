/*
 * Carries a RoboCylinder's TCP settings plus its axis count and per-axis configuration, moving
 * them between the stored key-value data and typed properties. UpdateEditableData loads both from
 * the "numberOfAxes" and "axes" keys, and UpdateSerializableData writes them back under the same
 * keys, so changing a key also changes where saved data is looked for.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using System.Collections.Generic;

namespace RoboCylinderManager.Settings;

public class RoboCylinderDescriptor : TcpDeviceDescriptor
{
    private int _numberOfAxes;
    private List<AxesConfigDescriptor> _axes;
    /// <summary>
    /// Stored apart from Axes.Count, so the two can disagree; the axes come from Axes.
    /// </summary>
    public int NumberOfAxes
    {
        get { return _numberOfAxes; }
        set { SetProperty(ref _numberOfAxes, value); }
    }
    public List<AxesConfigDescriptor> Axes
    {
        get { return _axes; }
        set { SetProperty(ref _axes, value); }
    }
    private static readonly string _numberOfAxisKey = "numberOfAxes";
    private static readonly string _axesConfigKey = "axes";

    public RoboCylinderDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
    {
        UpdateEditableData();
    }

    /// <summary>
    /// This constructor loads nothing, so NumberOfAxes stays 0 and Axes null until set, and
    /// OpenDevice throws on reading Axes.Count while it is null.
    /// </summary>
    public RoboCylinderDescriptor(TcpConnectionDescriptor devConn, HardwareDeviceType devType) : base(devConn, devType)
    {
    }

    public override void UpdateEditableData()
    {
        // Base data is loaded first, then the axis values are read from the same data.
        base.UpdateEditableData(); 
        NumberOfAxes = GetDataValue<int>(_numberOfAxisKey);
        Axes = GetDataValue<List<AxesConfigDescriptor>>(_axesConfigKey);
    }

    public override void UpdateSerializableData()
    {
        base.UpdateSerializableData();
        SetDataValue(_numberOfAxisKey, NumberOfAxes);
        SetDataValue(_axesConfigKey, Axes);
    }

}
