/*
 * Drives one axis through the shared RobotClient, turning move, servo, home and alarm commands and
 * status queries into RegisterManipulator calls on this axis's address. Targets are scaled and
 * offset before a limit check. ReadStatusAsync caches three status registers in DSS1, DSS2 and
 * DSSE. The IsX methods refresh that cache and test one bit. The wait methods poll every 50 to 100
 * ms until a DSSE bit clears, optionally pausing on a caller's event or semaphore between reads.
 */
using IDEA.Hardware.Devices;
using RoboCylinderManager.Client;
using RoboCylinderManager.Enums;
using RoboCylinderManager.Helpers;
using Serilog;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCylinderManager.Contoller
{
    public class RoboCylinderAxis
    {
        private readonly RobotClient robotClient;

        /// <summary>
        /// Speed and Accel go with every NumericalMove and can be changed only through SetSpeed and
        /// SetAccel, which reject values of 0 or less.
        /// </summary>
        public int Speed { get; private set; } = 8000;
        public int Accel { get; private set; } = 5;
        /// <summary>
        /// Given in mm but compared against positions in hundredths of a mm, hence the factor 100
        /// in NumericalMove.
        /// </summary>
        public int Limitmm { get; set; } = 1000;
        public double Scale { get; set; } = 1;
        public int Offsetmm { get; set; }

        public int DRG1 { get; private set; }
        public int DRG2 { get; private set; }
        public int DSS1 { get; private set; }

        public int DSS2 { get; private set; }
        public int DSSE { get; private set; }
        public int STAT { get; private set; }

        /// <summary>
        /// Set to axisIndex + 1, so list index 0 talks to address 1. The controller itself passes
        /// address 0 for its whole-controller commands.
        /// </summary>
        private readonly int axisNumber;

        public RoboCylinderAxis(RobotClient client, int axisIndex)
        {
            this.robotClient = client;
            axisNumber = axisIndex + 1;
        }

        public async Task GoHome()
        {
            await RegisterManipulator.UnsetSetAsync(robotClient, axisNumber, RegisterAddress.HOME);
        }
        /// <summary>
        /// ServoOn and ServoOff drive the same SON register, using the two helper orders
        /// UnsetSetAsync and SetUnsetAsync.
        /// </summary>
        public async Task ServoOn()
        {
            await RegisterManipulator.UnsetSetAsync(robotClient, axisNumber, RegisterAddress.SON);
        }

        public async Task ServoOff()
        {
            await RegisterManipulator.SetUnsetAsync(robotClient, axisNumber, RegisterAddress.SON);
        }

        public async Task AlarmReset()
        {
            await RegisterManipulator.SetUnsetAsync(robotClient, axisNumber, RegisterAddress.ALRS);
        }

        public async Task NumericalMove(int targetPosition, ControlFlag controlFlag = ControlFlag.NONE, int positioningBand = 10, int pushPercentage = 0)
        {
            // targetPosition is in hundredths of a mm. For example, 5000 with Scale 1 and Offsetmm
            // 10 gives 5000 + 1000 = 6000, under the 100000 limit for Limitmm 1000. The int cast
            // truncates, so 3 at Scale 1.5 gives 4. Only the upper bound is checked.
            var pos = (int)(targetPosition * Scale + (Offsetmm * 100));
            if (pos > Limitmm * 100)
                throw new InvalidDataException($"Axis {axisNumber} has invalid target position {targetPosition}");

            var response = await RegisterManipulator.NumMove(robotClient, axisNumber, pos, Speed, Accel, controlFlag, positioningBand, pushPercentage);
            Console.WriteLine("Got response: " + response);
        }

        public void SetSpeed(int speed)
        {
            if (speed <= 0)
            {
                Log.Error("Can not have speed equal or less than 0");
                return;
            }
            Speed = speed;
        }

        public void SetAccel(int accel)
        {
            if (accel <= 0)
            {
                Log.Error("Can not have accel equal or less than 0");
                return;
            }
            Accel = accel;
        }

        /// <summary>
        /// Zero is accepted, and the offset applies to every later NumericalMove on this axis.
        /// </summary>
        public void SetOffset(int offset)
        {
            if (offset < 0)
            {
                Log.Error("Negative offsets are not allowed");
                return;
            }
            Offsetmm = offset;
        }

        public async Task ReadStatusAsync()
        {
            // Three registers read from DSS1 onward are assigned in order to DSS1, DSS2 and DSSE,
            // replacing the whole cache at once.
            int[] response = await RegisterManipulator.ReadIntRegsAsync(robotClient, axisNumber, RegisterAddress.DSS1, 3);
            DSS1 = response[0];
            DSS2 = response[1];
            DSSE = response[2];
        }

        /// <summary>
        /// Each call performs a full status exchange before testing bit 12.
        /// </summary>
        public async Task<bool> IsServoOn()
        {
            await ReadStatusAsync();
            return BitManipulator.ReadBit(DSS1, 12);
        }

        public async Task<bool> IsHome()
        {
            await ReadStatusAsync();
            return BitManipulator.ReadBit(DSS1, 4);
        }

        /// <summary>
        /// Polls until bit 11 of DSSE clears. Each pass waits on the semaphore and releases it at
        /// once, so whoever holds it can hold up polling; a null semaphore skips this.
        /// </summary>
        public async Task WaitHome(SemaphoreSlim semaphore)
        {
            await Task.Delay(100);
            await ReadStatusAsync();
            while (BitManipulator.ReadBit(DSSE, 11))
            {
                await (semaphore?.WaitAsync() ?? Task.CompletedTask);
                semaphore?.Release();

                await Task.Delay(100);
                await ReadStatusAsync();
            }
        }

        public async Task WaitHome()
        {
            await Task.Delay(100);
            await ReadStatusAsync();
            while (BitManipulator.ReadBit(DSSE, 11))
            {
                await Task.Delay(100);
                await ReadStatusAsync();
            }
        }

        public async Task<bool> IsMoving()
        {
            await Task.Delay(50);
            await ReadStatusAsync();
            return BitManipulator.ReadBit(DSSE, 5);
        }

        /// <summary>
        /// The do-while performs at least one status read. pauseEvent.Wait blocks the thread while
        /// the event is reset, so polling halts during a pause and continues after Set.
        /// </summary>
        public async Task WaitAvailable(ManualResetEventSlim pauseEvent)
        {
            do
            {
                pauseEvent?.Wait();

                await Task.Delay(80);
                await ReadStatusAsync();
            } while (BitManipulator.ReadBit(DSSE, 5));
        }

        public async Task WaitAvailable()
        {
            await Task.Delay(50);
            await ReadStatusAsync();

            // Same poll on DSSE bit 5 as above, but every 50 ms and with no pause handling.
            while (BitManipulator.ReadBit(DSSE, 5))
            {
                await Task.Delay(50);
                await ReadStatusAsync();
            }
        }

        public async Task<int> ReadPos()
        {
            var res = await RegisterManipulator.ReadIntRegAsync(robotClient, axisNumber, RegisterAddress.PNOW);
            // Logs axisNumber - 1, the zero-based index the constructor received.
            Log.Information("Current position for axis {Axis} is: {Pos} x 0.01mm", axisNumber - 1, res);
            return res;
        }

        public async Task<string> ReadAlarm()
        {
            var res = await RegisterManipulator.ReadRegsAsync(robotClient, axisNumber, RegisterAddress.ALMC);
            Log.Information("Current alarm is: {Alm}", res);
            return res;
        }

        public async Task<int> ReadSpeed()
        {
            var res = await RegisterManipulator.ReadIntRegAsync(robotClient, axisNumber, RegisterAddress.VNOW);
            Log.Information("Current speed is: {Speed} x 0.1mm/s", res);
            return res;
        }

        public async Task<int> ReadCurrent()
        {
            var res = await RegisterManipulator.ReadIntRegAsync(robotClient, axisNumber, RegisterAddress.CNOW);
            Log.Information("Current reading is: {Cur}mA", res);
            return res;
        }


    }
}
