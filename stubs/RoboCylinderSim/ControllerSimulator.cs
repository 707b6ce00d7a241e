// Stand-in for the RoboCylinder controller, a device that can't be had here. It keeps a plain
// 16-bit register table for axes 1 to 16, answers the Modbus ASCII frames the plug-in sends and
// runs a plain servo, homing, move, pause and alarm model behind the status registers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCylinderSim;

public sealed class ControllerSimulator : IDisposable
{
    private const int SON = 0x0403, ALRS = 0x0407, STP = 0x040A, HOME = 0x040B;
    private const int PNOW = 0x9000, ALMC = 0x9002, DSS1 = 0x9005, DSSE = 0x9007, VNOW = 0x900A;
    private const int PCMD = 0x9900, VCMD = 0x9904;
    private const int ServoOnBit = 12, HomeDoneBit = 4, HomingBit = 11, MovingBit = 5;
    private const int NoServoAlarm = 0x0001;
    private const long HomingMs = 200;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Axis[] _axes = Enumerable.Range(0, 17).Select(_ => new Axis()).ToArray();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ControllerSimulator(int port = 0)
    {
        _listener = new(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
        _ = RunMotionAsync();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }

    private sealed class Axis
    {
        public readonly ushort[] Registers = new ushort[0x10000];
        public double Position;
        public int Target;
        public int Speed;
        public bool Paused;
        public long HomingEndsMs = -1;

        public bool Bit(int address, int bit) => (Registers[address] >> bit & 1) != 0;

        public void SetBit(int address, int bit, bool on)
        {
            Registers[address] = (ushort)(on ? Registers[address] | 1 << bit : Registers[address] & ~(1 << bit));
        }

        public int Get32(int address) => Registers[address] << 16 | Registers[address + 1];

        public void Set32(int address, int value)
        {
            Registers[address] = (ushort)(value >> 16);
            Registers[address + 1] = (ushort)value;
        }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_cts.Token));
            }
        }
        catch (Exception) when (_cts.IsCancellationRequested)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = await reader.ReadLineAsync(_cts.Token)) != null)
                {
                    var reply = Answer(line);
                    if (reply != null)
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), _cts.Token);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// The reply to one frame, or null where the controller stays silent: a bad frame or LRC, a
    /// slave outside 1..16, or slave 0, the broadcast that every axis acts on.
    /// </summary>
    private string Answer(string line)
    {
        byte[] frame;
        try
        {
            frame = line.StartsWith(':') ? Convert.FromHexString(line.AsSpan(1)) : null;
        }
        catch (FormatException)
        {
            return null;
        }
        // The LRC is the two's complement of the byte sum, so a good frame sums to 0 mod 256.
        if (frame == null || frame.Length < 6 || frame.Sum(b => b) % 256 != 0)
            return null;

        int slave = frame[0], function = frame[1];
        int address = frame[2] << 8 | frame[3], value = frame[4] << 8 | frame[5];
        if (slave > 16)
            return null;
        var axes = slave == 0 ? _axes.Skip(1).ToArray() : [_axes[slave]];
        string reply = null;

        lock (_axes)
        {
            // Any other function code leaves the reply null, so the frame goes unanswered. A
            // Modbus server instead answers an unsupported function with an exception response.
            switch (function)
            {
                case 0x05:
                    foreach (var axis in axes)
                        WriteCoil(axis, address, value == 0xFF00);
                    reply = line + "\r\n";
                    break;
                case 0x06:
                    foreach (var axis in axes)
                        axis.Registers[address] = (ushort)value;
                    reply = line + "\r\n";
                    break;
                case 0x10:
                    foreach (var axis in axes)
                        WriteRegisters(axis, address, frame.AsSpan(7, value * 2));
                    reply = Frame(slave, 0x10, frame[2], frame[3], frame[4], frame[5]);
                    break;
                case 0x03:
                    // No limit is put on the register count here. Modbus caps one read at 125
                    // registers and answers a larger count with an exception.
                    var data = new byte[value * 2];
                    for (int i = 0; i < value; i++)
                    {
                        data[2 * i] = (byte)(axes[0].Registers[address + i] >> 8);
                        data[2 * i + 1] = (byte)axes[0].Registers[address + i];
                    }
                    reply = Frame(slave, 0x03, [(byte)data.Length, .. data]);
                    break;
            }
        }
        return slave == 0 ? null : reply;
    }

    private static string Frame(int slave, int function, params byte[] data)
    {
        byte[] body = [(byte)slave, (byte)function, .. data];
        byte lrc = (byte)-body.Sum(b => b);
        return ":" + Convert.ToHexString(body) + lrc.ToString("X2") + "\r\n";
    }

    private void WriteCoil(Axis axis, int address, bool on)
    {
        switch (address)
        {
            case SON:
                axis.SetBit(DSS1, ServoOnBit, on);
                break;
            case ALRS when on:
                axis.Registers[ALMC] = 0;
                break;
            case STP:
                axis.Paused = on;
                break;
            case HOME when on && axis.Bit(DSS1, ServoOnBit):
                axis.SetBit(DSS1, HomeDoneBit, false);
                axis.SetBit(DSSE, HomingBit, true);
                axis.HomingEndsMs = _clock.ElapsedMilliseconds + HomingMs;
                break;
        }
    }

    private static void WriteRegisters(Axis axis, int address, ReadOnlySpan<byte> data)
    {
        for (int i = 0; i < data.Length / 2; i++)
            axis.Registers[address + i] = (ushort)(data[2 * i] << 8 | data[2 * i + 1]);
        if (address != PCMD)
            return;
        if (!axis.Bit(DSS1, ServoOnBit))
        {
            axis.Registers[ALMC] = NoServoAlarm;
            return;
        }
        axis.Target = axis.Get32(PCMD);
        axis.Speed = axis.Get32(VCMD);
        axis.SetBit(DSSE, MovingBit, true);
    }

    private async Task RunMotionAsync()
    {
        long last = _clock.ElapsedMilliseconds;
        while (!_cts.IsCancellationRequested)
        {
            await Task.Delay(10);
            long now = _clock.ElapsedMilliseconds;
            lock (_axes)
            {
                foreach (var axis in _axes)
                    Step(axis, now, (now - last) / 1000.0);
            }
            last = now;
        }
    }

    private static void Step(Axis axis, long now, double seconds)
    {
        if (axis.HomingEndsMs >= 0 && now >= axis.HomingEndsMs)
        {
            axis.HomingEndsMs = -1;
            axis.Position = 0;
            axis.SetBit(DSSE, HomingBit, false);
            axis.SetBit(DSS1, HomeDoneBit, true);
        }
        bool running = axis.Bit(DSSE, MovingBit) && !axis.Paused;
        if (running)
        {
            double step = axis.Speed * seconds, left = axis.Target - axis.Position;
            axis.Position = Math.Abs(left) <= step ? axis.Target : axis.Position + Math.Sign(left) * step;
            if (axis.Position == axis.Target)
            {
                axis.SetBit(DSSE, MovingBit, false);
                running = false;
            }
        }
        axis.Set32(PNOW, (int)Math.Round(axis.Position));
        axis.Set32(VNOW, running ? axis.Speed : 0);
    }
}
