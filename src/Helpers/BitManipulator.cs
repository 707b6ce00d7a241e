/*
 * Reads and changes single bits of controller registers, either on an int already in hand or on a
 * register fetched over the client. The async pair reads one register through RegisterManipulator,
 * so only bits 0 to 15 carry device data, and SetBitAsync writes the changed value back as a
 * second, separate request.
 */
using RoboCylinderManager.Client;
using RoboCylinderManager.Enums;
using System.IO;
using System.Threading.Tasks;

namespace RoboCylinderManager.Helpers;

public static class BitManipulator
{
    public static bool ReadBit(int reg, int bitNumber)
    {
        if (bitNumber < 0)
        {
            throw new InvalidDataException("Bit numbers can not be negative");
        }
        // C# masks a shift count to its low five bits, so bitNumber 33 reads bit 1; only 0 to 31
        // select distinct bits.
        return (reg >> bitNumber & 1) != 0;
    }

    public static int SetBit(int regValue, int bitNumber, bool value)
    {
        // Example: SetBit(10, 0, true) gives 11, and SetBit(11, 1, false) gives 9. Unlike ReadBit,
        // a negative bitNumber is not rejected here.
        return value ? (regValue | (1 << bitNumber)) : (regValue & ~(1 << bitNumber));
    }

    public static async Task SetBitAsync(RobotClient robotClient, int axisNumber, RegisterAddress address, int bitNumber, bool value)
    {
        int register = await RegisterManipulator.ReadIntRegAsync(robotClient, axisNumber, address, 1);
        register = SetBit(register, bitNumber, value);
        await RegisterManipulator.WriteRegAsync(robotClient, axisNumber, address, register);
    }

    public static async Task<bool> ReadBitAsync(RobotClient robotClient, int axisNumber, RegisterAddress address, int bitNumber)
    {
        int register = await RegisterManipulator.ReadIntRegAsync(robotClient, axisNumber, address, 1);
        return ReadBit(register, bitNumber);
    }
}
