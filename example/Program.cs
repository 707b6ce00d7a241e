// Does the host's part: opens the device from a stored descriptor, homes it, runs the
// MoveSingleAxis step for each position given, then the signals, and closes the device.
// Usage: Example <descriptor.json> <axis> <position>...
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using RoboCylinderManager.Services;
using RoboCylinderManager.Settings;
using RoboCylinderManager.Signals;
using RoboCylinderManager.Tests;
using Serilog;
using System;
using System.Linq;

// Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

// Missing arguments make args[0] or args[1] throw here, before any device is opened. Every later
// argument is parsed as a position by int.Parse, which throws on anything that is not a whole
// number.
var descriptor = new RoboCylinderDescriptor(HardwareSerializableDescriptor.Load(args[0]));
int axis = int.Parse(args[1]);

var service = new RoboCylinderService();
service.OnDeviceConnected += (_, e) => Console.WriteLine($"Device connected: {((DeviceOpenedEventArgs)e).Device.Name}");
service.OnDeviceDisconnected += (_, _) => Console.WriteLine("Device disconnected");
service.OnDeviceOpenError += (_, e) => Console.WriteLine($"Device open error: {((DeviceErrorEventArgs)e).Message}");
service.OnDeviceCloseError += (_, e) => Console.WriteLine($"Device close error: {((DeviceErrorEventArgs)e).Message}");
// Registered so that MoveSingleAxis, which is handed only its step parameters, works on this
// service. The tests register theirs the same way before running the step.
ServiceManager.RegisterService(service);

// Open hands back a device even when the connection fails, so the connection is checked through
// IsConnected and reported with exit code 1.
var device = service.Open(descriptor);
if (!device.IsConnected)
{
    Console.WriteLine($"{device.Name} is not connected");
    return 1;
}

await device.ServoOnAsync(true);
await device.GoHomeAsync();
await device.WaitHomeAsync();

var steps = new RoboCylinderTestMethods();
foreach (int position in args.Skip(2).Select(int.Parse))
{
    // Position is in millimetres here. With an axis scale of 1.5 and an offset of 5 mm, a position
    // of 25 reads back as 4250 in units of 0.01 mm.
    var result = steps.MoveSingleAxis(new StepExecutionInput(new() { ["Position"] = position, ["AxisAddr"] = axis }));
    Console.WriteLine($"MoveSingleAxis {position}: {(result.Passed ? "passed" : "failed")} {result.Message}");
    // Waiting for the device to become available keeps the read below from catching the axis
    // mid-move.
    await device.WaitAvailableAsync();
    Console.WriteLine($"Axis {axis} is at {await device.RoboCylinders[axis].ReadPos()} x 0.01 mm");
}

var stateMachine = new ConsoleStateMachine();
await RoboCylinderSignals.GoToZeroAsync(service, stateMachine);
await RoboCylinderSignals.ShutdownAsync(service, stateMachine);

// CloseAll turns each servo off before the link closes, so IsConnected reads false afterwards.
service.CloseAll();
Console.WriteLine($"Device closed, connected: {device.IsConnected}");
return 0;
