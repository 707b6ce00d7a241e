/*
 * Checks the plug-in's Modbus ASCII frame builders against frames worked out by hand, and that
 * CheckLRC refuses a frame with one character changed.
 */
using RoboCylinderManager.Enums;
using RoboCylinderManager.Protocols.Modbus;
using Xunit;

namespace RoboCylinderManager.Tests;

public class ModbusTests
{
    [Fact]
    public void FramesMatchHandWorkedBytes()
    {
        // 01+05+04+03+FF+00 = 0x10C, LRC = -0x10C & 0xFF = F4
        Assert.Equal(":01050403FF00F4\r\n", Modbus.MakeWriteCoilQuery(1, RegisterAddress.SON, Register.SET));
        // 02+03+90+00+00+02 = 0x97, LRC = 0x69
        Assert.Equal(":02039000000269\r\n", Modbus.MakeReadRegQuery(2, RegisterAddress.PNOW, 2));
        // header 197 + position 205 + band 10 + speed 95 + accel 5 = 512, LRC = 00
        Assert.Equal(":01109900000912000009C40000000A00001F40000500000000" + "00\r\n",
            Modbus.MakeNumericalMoveQuery(1, 2500, 8000, 5, ControlFlag.NONE, 10, 0));
        // Different control flags must give different frames, so the flags are carried into the
        // move frame.
        Assert.NotEqual(Modbus.MakeNumericalMoveQuery(1, 2500, 8000, 5, ControlFlag.PUSH | ControlFlag.REVERSE, 10, 0),
            Modbus.MakeNumericalMoveQuery(1, 2500, 8000, 5, ControlFlag.INC, 10, 0));
    }

    [Fact]
    public void CheckLRCRefusesAChangedCharacter()
    {
        // Changing the data byte 00 to 01 raises the byte sum by one, so F4 no longer brings it to
        // 0 mod 256.
        Assert.True(Modbus.CheckLRC(":01050403FF00F4"));
        Assert.False(Modbus.CheckLRC(":01050403FF01F4"));
    }
}
