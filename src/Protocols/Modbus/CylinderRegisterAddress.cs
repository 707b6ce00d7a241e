/*
 * Gives the four hex digits of the device address for each RegisterAddress, which Modbus places
 * right after the function code in every coil write, register write and register read.
 */
using RoboCylinderManager.Enums;
using System.Collections.Generic;

namespace RoboCylinderManager.Protocols.Modbus;

public static class CylinderRegisterAddress
{
    /// <summary>
    /// The entries from PCMD to CTLF match the fields MakeNumericalMoveQuery writes from PCMD
    /// onward: PCMD, INP and VCMD sit two addresses apart because each is sent as eight digits,
    /// then ACMD, PPOW and CTLF one apart as four-digit values.
    /// </summary>
    private static readonly Dictionary<RegisterAddress, string> _Ascii = new()
    {
        { RegisterAddress.DRG1, "0D00" },
        { RegisterAddress.DRG2, "0D01" },
        { RegisterAddress.POSR, "0D03" },
        { RegisterAddress.SFTY, "0401" },
        { RegisterAddress.SON, "0403" },
        { RegisterAddress.ALRS, "0407" },
        { RegisterAddress.BKRL, "0408" },
        { RegisterAddress.STP, "040A" },
        { RegisterAddress.HOME, "040B" },
        { RegisterAddress.CSTR, "040C" },
        { RegisterAddress.JISL, "0411" },
        { RegisterAddress.MOD, "0414" },
        { RegisterAddress.TEAC, "0415" },
        { RegisterAddress.JOGP, "0416" },
        { RegisterAddress.JOGM, "0417" },
        { RegisterAddress.STOP, "042C" },
        { RegisterAddress.PNOW, "9000" },
        { RegisterAddress.ALMC, "9002" },
        { RegisterAddress.DIPM, "9003" },
        { RegisterAddress.DOPM, "9004" },
        { RegisterAddress.DSS1, "9005" },
        { RegisterAddress.DSS2, "9006" },
        { RegisterAddress.DSSE, "9007" },
        { RegisterAddress.STAT, "9008" },
        { RegisterAddress.VNOW, "900A" },
        { RegisterAddress.CNOW, "900C" },
        { RegisterAddress.DEVI, "900E" },
        { RegisterAddress.STIM, "9010" },
        { RegisterAddress.SIPM, "9012" },
        { RegisterAddress.ZONS, "9013" },
        { RegisterAddress.POSS, "9014" },
        { RegisterAddress.PCMD, "9900" },
        { RegisterAddress.INP, "9902" },
        { RegisterAddress.VCMD, "9904" },
        { RegisterAddress.ACMD, "9906" },
        { RegisterAddress.PPOW, "9907" },
        { RegisterAddress.CTLF, "9908" },
    };
    public static string Ascii (this RegisterAddress register)
    {
        // Any RegisterAddress missing from the table throws KeyNotFoundException.
        return _Ascii[register];
    }
}
