/*
 * State-machine signal handlers that send the first registered RoboCylinder controller to its zero
 * position and wait until it is available again. Failures are only logged, and custom signal 20
 * with value 0 follows in every case.
 */
using IDEA.Hardware.Interfaces;
using RoboCylinderManager.Services;
using Serilog;
using System.Linq;
using System.Threading.Tasks;

namespace RoboCylinderManager.Signals;

public class RoboCylinderSignals
{ 
    public static async Task GoToZeroAsync(RoboCylinderService service, IStateMachine stateMachine)
    {
        // Null when no device is registered; the call on it then throws inside the try and is
        // logged like any other failure.
        var controller = service.DevCollection.FirstOrDefault();

        try
        {
            await controller.GoToZero();
            await controller.WaitAvailableAsync();
        }
        catch 
        {
            Log.Information("Robocylinder failed to go to zero position");
        }

        stateMachine.SendCustomSignal(20, 0);
    }
    /// <summary>
    /// As in GoToZeroAsync, the wait is inside the try, so signal 20 is sent even when homing or
    /// waiting fails.
    /// </summary>
    public static async Task ShutdownAsync(RoboCylinderService service, IStateMachine stateMachine)
    {
        var controller = service.DevCollection.FirstOrDefault();

        try
        {
            await controller.GoToZero();
            await controller.WaitAvailableAsync();
        }
        catch
        {
            Log.Information("Robocylinder failed to go to zero position");
        }

        stateMachine.SendCustomSignal(20, 0);
    }
}
