// Stand-in for the RoboCylinder controller: serves on 127.0.0.1 at the port given (0 picks one)
// until it is stopped.
using RoboCylinderSim;
using System;
using System.Threading;
using System.Threading.Tasks;

using var controller = new ControllerSimulator(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"Stand-in RoboCylinder controller listening on 127.0.0.1:{controller.Port}");
await Task.Delay(Timeout.Infinite);
