/*
 * Builds and checks Modbus ASCII frames. Each query builder assembles a data field of hex digits
 * and hands it to MakeQuery, which prefixes the axis address and function code, appends the LRC
 * from MakeLRC and wraps the frame in ':' and CRLF; CheckLRC recomputes the LRC of a received
 * frame.
 */
using RoboCylinderManager.Enums;
using Serilog;
using System;
using System.Text;

namespace RoboCylinderManager.Protocols.Modbus;

public class Modbus
{
    /// <summary>
    /// Sums each pair of hex digits as one byte and returns the two's complement of the low byte:
    /// for "0103" the bytes 1 and 3 sum to 4, and 256 - 4 = 252 gives "FC". An odd-length string
    /// throws at its last pair.
    /// </summary>
    public static string MakeLRC(string query)
    {
        int sum = 0;
        for (int i = 0; i < query.Length; i += 2)
        {
            sum += Convert.ToInt32(query.AsSpan(i, 2).ToString(), 16);
        }
        sum = 256 - sum;
        return (sum & 0xff).ToString("X2");
    }

    /// <summary>
    /// Expects a leading ':' and the two LRC digits as the last characters, with no trailing CRLF.
    /// The comparison is case-sensitive, matching MakeLRC's uppercase output, and strings shorter
    /// than three characters throw.
    /// </summary>
    public static bool CheckLRC(string query)
    {
        string receivedLrc = query.AsSpan(query.Length - 2, 2).ToString();
        string dataWithoutLrc = query.AsSpan(1, query.Length - 3).ToString();
        string calculatedLrc = MakeLRC(dataWithoutLrc);

        if (receivedLrc != calculatedLrc)
        {
            return false;
        }

        return true;
    }

    public static string MakeWriteCoilQuery(int axis, RegisterAddress adr, Register set)
    {
        StringBuilder sb = new StringBuilder();

        sb.Append(adr.Ascii()).Append(set.Ascii());
        return MakeQuery(axis, FunctionCode.WRITECOIL.Ascii(), sb.ToString());
    }
    public static string MakeWriteRegQuery(int axis, RegisterAddress adr, int changedData)
    {
        StringBuilder sb = new StringBuilder(adr.Ascii());
        // X4 gives exactly four digits only for 0 to 0xFFFF; larger or negative values produce
        // more digits.
        sb.Append(changedData.ToString("X4"));
        return MakeQuery(axis, FunctionCode.WRITEREG.Ascii(), sb.ToString());
    }
    public static string MakeReadRegQuery(int axis, RegisterAddress addr, int numberOfRegisters)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(addr.Ascii()).Append(numberOfRegisters.ToString("X4"));
        return MakeQuery(axis, FunctionCode.READREG.Ascii(), sb.ToString());
    }


    public static string MakeNumericalMoveQuery(int axis, int targetPosition, int speed, int accel, ControlFlag controlFlag, int positioningBand, int pushPercentage)
    {
        StringBuilder sb = new StringBuilder(RegisterAddress.PCMD.Ascii());
        // 0009 registers and 0x12 = 18 bytes: three eight-digit fields take two registers each,
        // and three four-digit fields take one each.
        sb.Append("0009")
            .Append("12") 
            .Append(targetPosition.ToString("X8"))
            .Append(positioningBand.ToString("X8"))
            .Append(speed.ToString("X8"))
            .Append(accel.ToString("X4"))
            .Append(pushPercentage.ToString("X4"))
            .Append(((int)controlFlag).ToString("X4"));

        Console.WriteLine($"Moving axis {axis} {sb}");

        return MakeQuery(axis, FunctionCode.MULTIWRITE.Ascii(), sb.ToString());
    }

    public static string MakeQuery(int axis, string FC, string data)
    {
        // An out-of-range axis is only logged; the frame is still built with it.
        if (axis > 16 || axis < 0)
        {
            Log.Error("Axis Number must be between 0 and 16");
        }

        StringBuilder sb = new StringBuilder();

        sb.Append(axis.ToString("X2")).Append(FC).Append(data);
        string lrc = MakeLRC(sb.ToString());
        
        // Example: axis 1, code "05", data "0403FF00" sum to 268, so the LRC is (256 - 268) & 0xFF
        // = 0xF4 and the frame is ":01050403FF00F4\r\n".
        sb.Insert(0, ':').Append(lrc).Append("\r\n");
        return sb.ToString();
    }
}
