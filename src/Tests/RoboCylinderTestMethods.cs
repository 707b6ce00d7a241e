/*
 * Exposes RoboCylinder steps to the test executive. The move step reads its parameters, takes the
 * first device of the registered RoboCylinderService, runs the async move synchronously and turns
 * move errors into failed step results.
 */
using IDEA.Hardware.Interfaces;
using IDEA.TestExecutive.Core.Attributes;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.Tests.Helpers;
using RoboCylinderManager.Models.Exceptions;
using RoboCylinderManager.Services;
using System;
using System.Linq;
using System.Threading;

namespace RoboCylinderManager.Tests;

public class RoboCylinderTestMethods : TestMethodPackageBase
{
    /// <summary>
    /// Milliseconds waited after the move call returns, before the step passes.
    /// </summary>
    private const int responseDelay = 30;
    /// <summary>
    /// Step parameter holding the axis address handed to MoveAxisAsync.
    /// </summary>
    private const string axisAddrIdxKey = "AxisAddr";

    public override ITestPackageDescriptor GetTestMethodPackageDescriptor()
    {
        return new TestPackageDescriptor(typeof(RoboCylinderTestMethods), this);
    }

    /// <summary>
    /// Moves the first registered device's axis to the step's "Position", scaled by 100 before
    /// sending. The step fails when no device is ready or the move fails.
    /// </summary>
    [TestMethod]
    public virtual StepExecutionResult MoveSingleAxis(StepExecutionInput parameters)
    {
        var service = ServiceManager.GetRegisteredService<RoboCylinderService>();
        var device = service.DevCollection.FirstOrDefault();

        // A missing device and a false status both fail here, since null?.CheckSystemStatus() is
        // null and null != true.
        if (device?.CheckSystemStatus() != true)
            return StepExecutionResult.CreateFailedResult("Robot is not ready to move");

        int position = parameters.GetStepParameterValue<int>("Position");
        int axisAddr = parameters.GetStepParameterValue<int>(axisAddrIdxKey);

        try
        {
            // A Position of 25 is sent as 2500.
            TestManagerAsync.RunSync(() => device.MoveAxisAsync(axisAddr, position * 100));
            Thread.Sleep(responseDelay);

        }
        catch (RoboCylinderOutOfRangeException)
        {
            return StepExecutionResult.CreateFailedResult("Out of limit movement value");
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Failed to move robot axis ({AxisAddr})", axisAddr);
            return StepExecutionResult.CreateFailedResult("Failed to move robot axis");
        }

        return StepExecutionResult.CreatePassedResult("");
    }
}
