/*
 * Turns register-level operations into Modbus ASCII frames built by Modbus and exchanges them
 * through RobotClient. Coil and register writes either await the reply or only send, as the
 * receive flag chooses, and numerical moves decide this by axis number. Reads always await a
 * reply, check its LRC and cut out the data field as hex text, which ReadIntRegAsync and
 * ReadIntRegsAsync parse into integers.
 */
using RoboCylinderManager.Client;
using RoboCylinderManager.Enums;
using RoboCylinderManager.Protocols.Modbus;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RoboCylinderManager.Helpers;
internal static class RegisterManipulator
{
    public static async Task<string> NumMove(RobotClient robotClient, int axisNumber, int targetPosition, int speed, int accel, ControlFlag controlFlag = ControlFlag.NONE, int positioningBand = 10, int pushPercentage = 0)
    {
        string queryString = Modbus.MakeNumericalMoveQuery(axisNumber, targetPosition, speed, accel, controlFlag, positioningBand, pushPercentage);
        // Axis 0 gets the frame without any reply being awaited, and the caller receives an empty
        // string instead of a response.
        if (axisNumber > 0)
        {
            return await robotClient.SendReceiveStringAsync(queryString);
        }
        else
        {
            await robotClient.SendStringAsync(queryString);
            return string.Empty;
        }
    }

    public static async Task UnsetSetAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, bool receive = true)
    {
        await UnsetCoilAsync(robotClient, axisNumber, addr, receive);
        // Waits 50 ms between the two writes; SetUnsetAsync does the same in the opposite order,
        // so the coil ends set after this method and cleared after that one.
        await Task.Delay(50);
        await SetCoilAsync(robotClient, axisNumber, addr, receive);
    }

    public static async Task SetUnsetAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, bool receive = true)
    {
        await SetCoilAsync(robotClient, axisNumber, addr, receive);
        await Task.Delay(50);
        await UnsetCoilAsync(robotClient, axisNumber, addr, receive);
    }

    public static async Task SetCoilAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, bool receive = true)
    {
        var queryString = Modbus.MakeWriteCoilQuery(axisNumber, addr, Register.SET);
        // With receive false the frame is only sent and no reply is read here.
        if (receive) await robotClient.SendReceiveStringAsync(queryString);
        else await robotClient.SendStringAsync(queryString);
    }

    public static async Task UnsetCoilAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, bool receive = true)
    {
        var queryString = Modbus.MakeWriteCoilQuery(axisNumber, addr, Register.UNSET);
        if(receive) await robotClient.SendReceiveStringAsync(queryString);
        else await robotClient.SendStringAsync(queryString);
    }

    public static async Task WriteRegAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, int data, bool receive = true)
    {
        var queryString = Modbus.MakeWriteRegQuery(axisNumber, addr, data);
        if (receive) await robotClient.SendReceiveStringAsync(queryString);
        else await robotClient.SendStringAsync(queryString);
    }

    public static async Task<int> ReadIntRegAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, int numberOfRegs = 2)
    {
        // All returned digits are parsed as one number, high register first: two registers
        // "FFFFFFF6" give -10, while one register "FFF6" gives 65526. More than two registers
        // exceed eight digits and Convert throws OverflowException.
        return Convert.ToInt32(await ReadRegsAsync(robotClient, axisNumber, addr, numberOfRegs), 16);
    }
    
    public static async Task<int[]> ReadIntRegsAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, int numberOfRegs)
    {
        int[] regs = new int[numberOfRegs];
        string res = await ReadRegsAsync(robotClient, axisNumber, addr, numberOfRegs);

        for(int i = 0; i < numberOfRegs; i++)
        {
            // Each register is its own four-digit chunk, so every element lies between 0 and
            // 65535.
            regs[i] = Convert.ToInt32(res.AsSpan(i * 4, 4).ToString(), 16);
        }

        return regs;
    }

    public static async Task<string> ReadRegsAsync(RobotClient robotClient, int axisNumber, RegisterAddress addr, int numberOfRegs = 1)
    {
        // The data starts after ':' (1 char), the axis (2), the function code (2) and the byte
        // count (2), hence 7; each register takes 4 hex digits.
        int dataOffset = 7;
        int dataLength = numberOfRegs * 4;

        string queryString = Modbus.MakeReadRegQuery(axisNumber, addr, numberOfRegs);
        // The expected length adds the 2 LRC digits; for two registers that is 2 + 7 + 8 = 17
        // characters.
        string response = await robotClient.SendReceiveStringAsync(queryString, 2 + dataOffset + dataLength, 500, 3);

        if (!Modbus.CheckLRC(response))
        {
            throw new InvalidDataException("Wrong LRC signature, check connection.");
        }

        // Checked after the LRC, so a frame that is both short and corrupt reports the LRC error.
        if (response.Length < dataOffset + dataLength)
        {
            throw new InvalidDataException($"Spected response was spected to be at least {dataOffset + dataLength}, got {response.Length}");
        }


        return response.AsSpan(dataOffset, dataLength).ToString();
    }
}
