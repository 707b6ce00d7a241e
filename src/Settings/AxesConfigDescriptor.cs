/*
 * Holds one axis's settings; ApplyAxesConfig matches axes by list position, not by Index.
 */
namespace RoboCylinderManager.Settings;

public class AxesConfigDescriptor
{
    public int Index { get; set; }
    public double Scale { get; set; }
    public int Limitmm { get; set; }
    public int Offsetmm { get; set; }
}
