/*
 * Supplies the four-digit value of a single-coil write: FF00 switches the coil on and 0000
 * switches it off, as Modbus expects.
 */
using RoboCylinderManager.Enums;
using System.Collections.Generic;

namespace RoboCylinderManager.Protocols.Modbus;

public static class CylinderRegister
{
    private static readonly Dictionary<Register, string> _Ascii = new()
    {
        { Register.SET, "FF00" },
        { Register.UNSET, "0000" }
    };

    public static string Ascii (this Register register)
    {
        // A Register value without an entry throws KeyNotFoundException.
        return _Ascii[register];
    }
}
