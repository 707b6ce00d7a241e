/*
 * Runs the plug-in's device, step and signal code end to end against a ControllerSimulator. xUnit
 * builds a new instance for each test, so every test starts with fresh simulator registers and a
 * service whose device was opened from the two-axis descriptor that Stored builds. Positions read
 * back are in 0.01 mm after the axis scale and offset, so most expected values are worked from the
 * settings in Stored. Most tests servo and home first through HomeAsync, because the simulator
 * homes only a servo-on axis and answers a move without servo with an alarm.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using RoboCylinderManager.Client;
using RoboCylinderManager.Contoller;
using RoboCylinderManager.Enums;
using RoboCylinderManager.Helpers;
using RoboCylinderManager.Models.Exceptions;
using RoboCylinderManager.Services;
using RoboCylinderManager.Settings;
using RoboCylinderManager.Signals;
using RoboCylinderSim;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace RoboCylinderManager.Tests;

/// <summary>
/// Each job run as the example joins it, against the stand-in controller on a port of its own.
/// Calls that block a thread run through Task.Run, as on the host's own threads.
/// </summary>
public sealed class JobTests : IDisposable
{
    private readonly ControllerSimulator _controller = new();
    private readonly RoboCylinderService _service = new();
    private readonly RoboCylinderController _device;

    public JobTests()
    {
        // Opening here means each test starts with a connected device that is neither servo-on nor
        // homed; ServoAndHomingMakeTheDeviceReady relies on this when it expects CanMove to be
        // false.
        _device = _service.Open(Stored(_controller.Port));
    }

    public void Dispose()
    {
        // The service is closed before the simulator stops, so closing still reaches a live
        // controller.
        _service.CloseAll();
        _controller.Dispose();
    }

    /// <summary>
    /// Axis 0: limit 100 mm, scale 1.5, offset 5 mm; axis 1: limit 200 mm, scale 1, no offset.
    /// </summary>
    private static RoboCylinderDescriptor Stored(int port, bool enabled = true)
    {
        // Settings are set on an editable descriptor, written into its serializable form and read
        // back into a fresh descriptor. The device therefore sees them only as stored data, the
        // same way Program builds one from a loaded file.
        var edited = new RoboCylinderDescriptor(new TcpConnectionDescriptor { IPAddress = "127.0.0.1", Port = port }, HardwareDeviceType.RoboCylinder)
        {
            Name = "RoboCylinder",
            Enabled = enabled,
            NumberOfAxes = 2,
            Axes = [new() { Index = 0, Limitmm = 100, Scale = 1.5, Offsetmm = 5 }, new() { Index = 1, Limitmm = 200, Scale = 1 }],
        };
        edited.UpdateSerializableData();
        return new RoboCylinderDescriptor(edited.SerializableDescriptor);
    }

    private async Task HomeAsync()
    {
        // Homing in the simulator starts only on a servo-on axis and takes 200 ms before the
        // home-done bit is set.
        await _device.ServoOnAsync(true);
        await _device.GoHomeAsync();
        await _device.WaitHomeAsync();
    }

    [Fact]
    public void OpenConnectsAndAppliesAxesConfigOrReportsTheError()
    {
        // A service separate from _service, so its events count only this test's opens. It
        // connects to the same simulator, which accepts any number of clients.
        var service = new RoboCylinderService();
        var events = new List<string>();
        service.OnDeviceConnected += (_, _) => events.Add("connected");
        service.OnDeviceOpenError += (_, _) => events.Add("open error");

        var device = service.Open(Stored(_controller.Port));
        Assert.True(device.IsConnected);
        Assert.Equal(["connected"], events);
        Assert.Equal((100, 1.5, 5), (device.RoboCylinders[0].Limitmm, device.RoboCylinders[0].Scale, device.RoboCylinders[0].Offsetmm));
        Assert.Equal((200, 1.0, 0), (device.RoboCylinders[1].Limitmm, device.RoboCylinders[1].Scale, device.RoboCylinders[1].Offsetmm));

        // Binding a listener to port 0 and then stopping it yields a port where nothing listens.
        // The open is refused, and the service raises its open-error event rather than throwing.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int silentPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.False(service.Open(Stored(silentPort)).IsConnected);
        Assert.Equal(["connected", "open error"], events);

        // The count staying at 2 shows that neither event fires for a disabled descriptor.
        Assert.False(service.Open(Stored(_controller.Port, enabled: false)).IsConnected);
        Assert.Equal(2, events.Count);
        service.CloseAll();
    }

    [Fact]
    public void DescriptorSettingsRoundTripThroughStoredData()
    {
        // Stored passes the settings through the serializable form, so these values can only have
        // come back through stored data. Axis 1's offset, never set, reads as 0.
        var stored = Stored(_controller.Port);
        Assert.Equal(2, stored.NumberOfAxes);
        Assert.Equal([(0, 100, 1.5, 5), (1, 200, 1.0, 0)], stored.Axes.ConvertAll(a => (a.Index, a.Limitmm, a.Scale, a.Offsetmm)));
    }

    [Fact]
    public async Task ServoAndHomingMakeTheDeviceReady()
    {
        // The constructor leaves the device unhomed, so CanMove starts false.
        Assert.False(_device.CanMove());
        await HomeAsync();
        Assert.True(await _device.IsControllerServoOn());
        Assert.True(await _device.IsHome());
        Assert.True(_device.CanMove());
        // The servo is turned off for the whole controller, and then the per-axis calls are
        // checked on axis 1 alone.
        await _device.ServoOnAsync(false);
        Assert.False(await _device.IsControllerServoOn());

        var axis = _device.RoboCylinders[1];
        await axis.ServoOn();
        // The simulator homes axis 1 only because its servo was turned on just before; after the
        // controller-wide servo-off it would ignore the command.
        await _device.GoHomeAsync(1);
        await axis.WaitHome(null);
        Assert.True(await axis.IsServoOn() && await axis.IsHome());
        await axis.ServoOff();
        Assert.False(await axis.IsServoOn());
    }

    [Fact]
    public async Task MoveEndsAtScaledAndOffsetTargetWithinTheLimit()
    {
        await HomeAsync();
        var axis = _device.RoboCylinders[0];
        // 2500 is 25 mm. Scaled by 1.5 and shifted by the 5 mm offset it becomes 42.5 mm, read
        // back as 2500 * 1.5 + 500 = 4250.
        await _device.MoveAxisAsync(0, 2500);
        await _device.WaitAvailableAsync();
        Assert.Equal(2500 * 1.5 + 500, await axis.ReadPos());

        // 6700 is 67 mm, under the 100 mm limit, yet 67 * 1.5 + 5 = 105.5 mm exceeds it. The throw
        // is therefore expected against the scaled and offset target.
        await Assert.ThrowsAsync<RoboCylinderOutOfRangeException>(() => _device.MoveAxisAsync(0, 6700));
        // Index 2 lies past the two axes that Stored configures.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _device.MoveAxisAsync(2, 1000));
        // A speed of 0 is expected to fall back to 8000.
        axis.SetSpeed(0);
        Assert.Equal(8000, axis.Speed);
    }

    [Fact]
    public async Task MoveSingleAxisStepPassesOnlyWhenReadyAndWithinTheLimit()
    {
        // Registered first, as Program does, since the step is handed no service.
        ServiceManager.RegisterService(_service);
        var steps = new RoboCylinderTestMethods();
        Task<StepExecutionResult> Step(int position, int axis = 0) =>
            Task.Run(() => steps.MoveSingleAxis(new StepExecutionInput(new() { ["Position"] = position, ["AxisAddr"] = axis })));

        // Run before homing, the step is expected to return a failed result rather than throw.
        var notReady = await Step(25);
        Assert.Equal((false, "Robot is not ready to move"), (notReady.Passed, notReady.Message));
        await HomeAsync();
        Assert.True((await Step(25)).Passed);
        await _device.WaitAvailableAsync();
        // Position 25 gives the same 4250 as MoveAxisAsync(0, 2500). The step's position is in
        // millimetres, whereas MoveAxisAsync takes 0.01 mm.
        Assert.Equal(4250, await _device.RoboCylinders[0].ReadPos());
        // 120 mm scaled is 120 * 1.5 + 5 = 185 mm, past the 100 mm limit. The step reports this as
        // a failed result, where MoveAxisAsync throws.
        var outOfLimit = await Step(120);
        Assert.Equal((false, "Out of limit movement value"), (outOfLimit.Passed, outOfLimit.Message));
        // An axis past the configured two also ends as a failed result, since awaiting the step
        // does not throw.
        Assert.False((await Step(25, axis: 2)).Passed);
    }

    [Fact]
    public async Task SignalsGoToZeroAndSendSignal20()
    {
        await HomeAsync();
        // Axis 1 has scale 1 and no offset, so 3000 is 30 mm and GoToZero has a real move to undo.
        await _device.MoveAxisAsync(1, 3000);
        await _device.WaitAvailableAsync();
        var stateMachine = new ConsoleStateMachine();
        await RoboCylinderSignals.GoToZeroAsync(_service, stateMachine);
        // Zero on axis 0 still carries its 5 mm offset, so it reads 500; axis 1 has no offset and
        // reads 0.
        Assert.Equal(500, await _device.RoboCylinders[0].ReadPos());
        Assert.Equal(0, await _device.RoboCylinders[1].ReadPos());
        Assert.Equal([(20, 0)], stateMachine.Signals);

        // With the link cut, each signal method is still expected to send its one signal, so the
        // state machine hears from both.
        _device.ServiceDisconnect();
        await RoboCylinderSignals.GoToZeroAsync(_service, stateMachine);
        Assert.Equal(2, stateMachine.Signals.Count);
        await RoboCylinderSignals.ShutdownAsync(_service, stateMachine);
        Assert.Equal(3, stateMachine.Signals.Count);
    }

    [Fact]
    public async Task StopHoldsTheMoveAndItsWaitUntilResume()
    {
        await HomeAsync();
        var axis = _device.RoboCylinders[0];
        // The simulator moves Speed units of 0.01 mm per second, so 4000 is 40 mm/s. The command
        // targets 3000 * 1.5 + 500 = 5000, which is 50 mm from the homed position 0 and takes
        // about 1.25 s.
        axis.SetSpeed(4000);
        await _device.MoveAxisAsync(0, 3000);
        Assert.True(await axis.IsMoving());
        Assert.Equal(4000, await axis.ReadSpeed());
        // Read right after the command, the move has only begun, so the device is not available.
        Assert.False(await _device.IsAvailableByQuery());

        var wait = Task.Run(_device.WaitAvailableAsync);
        var stopwatch = Stopwatch.StartNew();
        // In the simulator, stop sets a pause: the position stops advancing and the speed reads 0,
        // but the moving bit stays set, so the wait cannot finish.
        _device.StopRobot();
        // Axis 0 is the broadcast address, which no reply answers: none is waited for (500 ms).
        Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 400);
        // Unpaused, the rest of the 50 mm move at 40 mm/s would end well within this delay.
        await Task.Delay(1500);
        Assert.False(wait.IsCompleted);
        // Resuming clears the pause, the move finishes from where it held, and the wait completes.
        _device.ResumeRobot();
        await wait;
        Assert.Equal(5000, await axis.ReadPos());
        Assert.True(await _device.IsAvailableByQuery());
    }

    [Fact]
    public async Task MoveWithoutServoRaisesAnAlarmThatResetClears()
    {
        // There is no homing here. With the servo off, the simulator answers the move command by
        // setting the alarm code instead of moving.
        await _device.MoveAxisAsync(0, 1000);
        await _device.MoveAxisAsync(1, 1000);
        Assert.NotEqual("0000", await _device.RoboCylinders[0].ReadAlarm());
        await _device.ResetAlarmsAsync();
        Assert.Equal("0000", await _device.RoboCylinders[0].ReadAlarm());

        // Axis 1 gets a fresh alarm so that the per-axis AlarmReset is what clears it.
        await _device.MoveAxisAsync(1, 1000);
        await _device.RoboCylinders[1].AlarmReset();
        Assert.Equal("0000", await _device.RoboCylinders[1].ReadAlarm());
    }

    [Fact]
    public async Task SetBitChangesOnlyThatBit()
    {
        // A RobotClient on its own connection, apart from the device's, so the bit helpers are
        // called directly.
        var client = new RobotClient("127.0.0.1", _controller.Port);
        client.TcpConnect();
        // Bit 3 is set and cleared around bit 7. The simulator replaces a whole register on each
        // write, so bit 7 survives only if every write carries the register's other bits along.
        await BitManipulator.SetBitAsync(client, 1, RegisterAddress.POSR, 3, true);
        await BitManipulator.SetBitAsync(client, 1, RegisterAddress.POSR, 7, true);
        await BitManipulator.SetBitAsync(client, 1, RegisterAddress.POSR, 3, false);
        Assert.False(await BitManipulator.ReadBitAsync(client, 1, RegisterAddress.POSR, 3));
        Assert.True(await BitManipulator.ReadBitAsync(client, 1, RegisterAddress.POSR, 7));
        client.TcpDisconnect();
    }

    [Fact]
    public async Task ExchangesTakeTurnsReadWholeRepliesAndRetryThenFail()
    {
        var client = new RobotClient("127.0.0.1", _controller.Port);
        client.TcpConnect();
        // The controller doesn't answer a frame with a wrong LRC, so each try times out.
        var unanswered = client.SendReceiveStringAsync(":01050403FF0000\r\n");
        // A second exchange gives up rather than share the link while the first one waits.
        await Assert.ThrowsAsync<TimeoutException>(() => client.SendReceiveStringAsync(":01050403FF00F4\r\n", 17, 100));
        // xUnit's ThrowsAsync<Exception> demands exactly Exception, so the failed retries are
        // expected to end in a plain Exception rather than a TimeoutException.
        await Assert.ThrowsAsync<Exception>(() => unanswered);
        Assert.True(client.IsConnected);
        // After the timeouts the link stays up, and this frame, with its correct LRC F4, gets the
        // simulator's echo for a write-coil frame.
        Assert.Equal(":01050403FF00F4\r\n", await client.SendReceiveStringAsync(":01050403FF00F4\r\n"));
        client.TcpDisconnect();
        Assert.False(client.IsConnected);

        // A reply that comes in two TCP segments, as through a serial gateway.
        var gateway = new TcpListener(IPAddress.Loopback, 0);
        gateway.Start();
        var split = new RobotClient("127.0.0.1", ((IPEndPoint)gateway.LocalEndpoint).Port);
        split.TcpConnect();
        // The test plays the controller itself, so it can hand the reply over in two writes.
        using var peer = gateway.AcceptTcpClient();
        var exchange = split.SendReceiveStringAsync(":01050403FF00F4\r\n");
        await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes(":01050403"));
        // The 100 ms gap makes the halves arrive apart, so the exchange has to keep reading until
        // the line ends.
        await Task.Delay(100);
        await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("FF00F4\r\n"));
        Assert.Equal(":01050403FF00F4\r\n", await exchange);
        split.TcpDisconnect();
        gateway.Stop();
    }

    [Fact]
    public async Task CloseTurnsEveryServoOffAndDisconnectsOrReportsTheError()
    {
        await HomeAsync();
        // Closing is expected to turn servos off first. The simulator keeps its registers across
        // connections, so a new device on the same controller can check that.
        _service.CloseAll();
        Assert.False(_device.IsConnected);

        var probe = _service.Open(Stored(_controller.Port));
        foreach (var axis in probe.RoboCylinders)
        {
            Assert.False(await axis.IsServoOn());
        }

        var closeErrors = 0;
        _service.OnDeviceCloseError += (_, _) => closeErrors++;
        // Cutting probe's link first makes its close fail, which raises the close-error event
        // once.
        probe.ServiceDisconnect();
        _service.CloseAll();
        Assert.Equal(1, closeErrors);
    }
}
