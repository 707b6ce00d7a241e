/*
 * Maps each FunctionCode to its two hex digits for ASCII frames: the standard Modbus codes for
 * reading holding registers, writing one coil, writing one register and writing several registers.
 */
using RoboCylinderManager.Enums;
using System.Collections.Generic;

namespace RoboCylinderManager.Protocols.Modbus;

public static class CylinderFunctionCode
{
    private static readonly Dictionary<FunctionCode, string> _Ascii = new()
    {
        {FunctionCode.READREG, "03" },
        {FunctionCode.WRITECOIL, "05" },
        {FunctionCode.WRITEREG, "06" },
        {FunctionCode.MULTIWRITE, "10" }
    };   

    public static string Ascii (this FunctionCode code)
    {
        // A FunctionCode without an entry throws KeyNotFoundException.
        return _Ascii[code];
    }
}
