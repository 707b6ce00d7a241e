/*
 * Represents one controller that drives up to 16 axes. All of them share a single RobotClient with
 * the RoboCylinderAxis objects it creates. Per-axis work goes through those axis objects.
 * Whole-controller home, alarm reset, servo and pause commands go to address 0 with receive set to
 * false. StopRobot resets _pauseEvent so that WaitAvailableAsync blocks its axes before their next
 * status read, and ResumeRobot sets it again. IsAvailable and InHome are cached flags;
 * CheckSystemStatus queries the controller live instead.
 */
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using RoboCylinderManager.Client;
using RoboCylinderManager.Enums;
using RoboCylinderManager.Helpers;
using RoboCylinderManager.Models.Exceptions;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCylinderManager.Contoller
{
    public class RoboCylinderController : Device
    {
        private readonly RobotClient robotClient;
        private readonly string deviceAddress;
        private readonly int devicePort;
        private CancellationTokenSource cts;
        /// <summary>
        /// Created set, so waits do not block until a stop resets it.
        /// </summary>
        private ManualResetEventSlim _pauseEvent = new(true);
        /// <summary>
        /// Pause in ms between successive per-axis queries and between the steps of
        /// CheckSystemStatus.
        /// </summary>
        private const int responseDelay = 30;
        private readonly List<RoboCylinderAxis> _roboCylinders = new();

        public List<RoboCylinderAxis> RoboCylinders => _roboCylinders;
        public string DeviceAddress => deviceAddress;
        public int DevicePort => devicePort;
        public bool IsAvailable { get; private set; } = false;
        public bool InHome { get; private set; }

        /// <summary>
        /// Each read copies robotClient.IsConnected into the base IsConnected. A value stored
        /// through the setter therefore lasts only until the next read.
        /// </summary>
        public bool IsControllerConnected
        {
            get
            {
                return IsConnected = robotClient.IsConnected;
            }
            private set
            {
                IsConnected = value;
            }
        }
        public override HardwareDeviceType DeviceType => HardwareDeviceType.RoboCylinderController;

        /// <summary>
        /// The client is built before the axis-count check, so more than 16 axes throws after it
        /// exists. A count of 0 or less creates no axes.
        /// </summary>
        public RoboCylinderController(string address, int port, int numberOfAxis)
        {
            deviceAddress = address;
            devicePort = port;
            robotClient = new RobotClient(deviceAddress, devicePort);

            if (numberOfAxis > 16)
            {
                throw new InvalidDataException("The max number of axis connected to a single serial port is 16");
            }
            Name = "Robo Cylinder Controller";
            for (int i = 0; i < numberOfAxis; i++)
            {
                _roboCylinders.Add(new RoboCylinderAxis(robotClient, i));
            }

        }

        public async Task ServiceConnectAsync(int timeoutMs = 1000)
        {
            // A failed connect is logged, not thrown, so keep-alive starts either way, and its
            // loop idles until a connect succeeds.
            await robotClient.TcpConnectAsync(timeoutMs);

            robotClient.StartKeepAlive();
        }

        public void ServiceConnect()
        {
            // On failure this throws SocketException only after keep-alive has started, and that
            // loop keeps running.
            robotClient.TcpConnect();

            robotClient.StartKeepAlive();
            this.IsConnected = robotClient.IsConnected;
            if (!IsConnected)
            {
                throw new SocketException();
            }
            IsControllerConnected = true;
        }

        public void ServiceDisconnect()
        {
            // If TcpDisconnect fails, the client still reports connected and the controller flag
            // is left unchanged.
            robotClient.TcpDisconnect();

            robotClient.StopKeepAlive();
            if (robotClient.IsConnected)
            {
                return;
            }
            IsControllerConnected = false;
        }

        public async Task GoHomeAsync(int axisNumber)
        {
            // axisNumber here is the zero-based list index; the axis object adds 1 for its
            // address.
            await _roboCylinders[axisNumber].GoHome();
        }

        public async Task GoHomeAsync()
        {
            await RegisterManipulator.UnsetSetAsync(robotClient, 0, RegisterAddress.HOME, receive: false);
        }

        public async Task ResetAlarmsAsync()
        {
            await RegisterManipulator.UnsetSetAsync(robotClient, 0, RegisterAddress.ALRS, receive: false);
        }

        public async Task ServoOnAsync(bool state)
        {
            if (state)
            {
                await RegisterManipulator.UnsetSetAsync(robotClient, 0, RegisterAddress.SON, receive: false);
                return;
            }
            await RegisterManipulator.SetUnsetAsync(robotClient, 0, RegisterAddress.SON, receive: false);
        }

        public async Task GoToZero()
        {
            // Axes get their commands one after another in list order. Position 0 still goes
            // through scale and offset, so a 5 mm offset sends 500.
            for(int i = 0; i < _roboCylinders.Count; i++)
            {
                await MoveAxisAsync(i, 0);
            }
        }

        /// <summary>
        /// A negative axisNumber is only logged. The list indexer then throws
        /// ArgumentOutOfRangeException, which the general catch logs and rethrows.
        /// </summary>
        public async Task MoveAxisAsync(int axisNumber, int position , ControlFlag controlFlag = ControlFlag.NONE, int positionBand = 10, int pushPercent = 0)
        {
            if (axisNumber < 0)
            {
                Log.Error("Axis number cannot be less than 0");
            }
            // Cleared before the command; only WaitAvailableAsync or WaitHomeAsync set it again.
            IsAvailable = false;

            try
            {
                await _roboCylinders[axisNumber].NumericalMove(position, controlFlag, positionBand, pushPercent);
            }
            catch(InvalidDataException ex)
            {
                Log.Error(ex, "Position for axis {Axisnumber} is out of range", axisNumber);
                throw new RoboCylinderOutOfRangeException($"Position for axis {axisNumber} is out of range");
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Failed moving axis {0}", axisNumber);
                throw;
            }
            // This 100 ms wait runs only after a move command that did not throw.
            await Task.Delay(100);
        }

        public async Task StopRobotAsync()
        {
            try
            {
                // The pause event is reset before the stop write, so waiting axes block even if
                // the write fails. GetResult blocks the calling thread until the write completes.
                _pauseEvent?.Reset();
                await Task.Delay(100);
                RegisterManipulator.SetCoilAsync(robotClient, 0, RegisterAddress.STP, receive: false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to stop robot");
            }
        }

        public async Task ResumeRobotAsync()
        {
            try
            {
                // The event is set before STP is cleared, so polling resumes even if the clearing
                // write fails.
                _pauseEvent?.Set();
                RegisterManipulator.UnsetCoilAsync(robotClient, 0, RegisterAddress.STP, receive: false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to resume robot");
            }
        }

        /// <summary>
        /// Blocking form of StopRobotAsync without the 100 ms wait; errors are logged, not thrown.
        /// </summary>
        public void StopRobot()
        {
            try
            {
                _pauseEvent?.Reset();
                RegisterManipulator.SetCoilAsync(robotClient, 0, RegisterAddress.STP, receive: false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to stop robot");
            }
        }

        public void ResumeRobot()
        {
            try
            {
                _pauseEvent?.Set();
                RegisterManipulator.UnsetCoilAsync(robotClient, 0, RegisterAddress.STP, receive: false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to resume robot");
            }
        }

        /// <summary>
        /// Stops at the first axis that is not home and caches the result in InHome. With no axes
        /// it returns true.
        /// </summary>
        public async Task<bool> IsHome()
        {
            foreach (var roboCylinder in _roboCylinders)
            {
                if (!await roboCylinder.IsHome())
                {
                    return InHome = false;
                }
                await Task.Delay(responseDelay);
            }
            return InHome = true;
        }

        public async Task<bool> IsControllerServoOn()
        {
            // Same short-circuit as IsHome, without caching. With no axes it returns true.
            foreach (var roboCylinder in _roboCylinders)
            {
                if (!await roboCylinder.IsServoOn())
                {
                    return false;
                }
                await Task.Delay(responseDelay);
            }
            return true;
        }

        public async Task WaitAvailableAsync()
        {
            // Axes are awaited one by one, each able to block on _pauseEvent, so the total wait
            // includes any pause.
            foreach (var roboCylinder in _roboCylinders)
            {
                await roboCylinder.WaitAvailable(_pauseEvent);
                await Task.Delay(responseDelay);
            }
            Log.Information("RoboCylinders available for next instruction");
            IsAvailable = true;
        }
        public async Task WaitHomeAsync()
        {
            foreach (var roboCylinder in _roboCylinders)
            {
                // Uses the overload without a semaphore and sets both cached flags afterwards.
                await roboCylinder.WaitHome();
                await Task.Delay(responseDelay);
            }
            Log.Information("RoboCylinders are in home");
            InHome = true;
            IsAvailable = true;
        }

        public bool CanMove()
        {
            // Reading IsControllerConnected also refreshes the base IsConnected.
            if (!IsControllerConnected)
            {
                Log.Error("RoboCylinders are not connected");
                return false;
            }
            if (!InHome)
            {
                Log.Error("Servos are haven't homed");
                return false;
            }
            return true;
        }

        public async Task<bool> IsAvailableByQuery()
        {
            foreach (var roboCylinder in _roboCylinders)
            {
                // Returns false at the first moving axis. IsMoving already waits 50 ms before each
                // read, so each axis costs at least 100 ms.
                if (await roboCylinder.IsMoving())
                {
                    return false;
                }
                await Task.Delay(50);
            }
            return true;
        }

        /// <summary>
        /// Blocks the calling thread through Thread.Sleep and GetResult. It checks connection, then
        /// servo, then home, and the home check also updates InHome.
        /// </summary>
        public bool CheckSystemStatus()
        {
            Thread.Sleep(responseDelay);
            if (!IsControllerConnected)
            {
                Log.Error("Robot is not connected");
                return false;
            }
            Thread.Sleep(responseDelay);
            if (!IsControllerServoOn().GetAwaiter().GetResult())
            {
                Log.Error("Robot servo is off");
                return false;
            }
            Thread.Sleep(responseDelay);
            if (!IsHome().GetAwaiter().GetResult())
            {
                Log.Error("Robot is not in home");
                return false;
            }
            Thread.Sleep(responseDelay);

            Log.Information("Controller ready to move");
            return true;
        }

    }
}
