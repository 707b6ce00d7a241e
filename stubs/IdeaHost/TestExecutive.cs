// Stand-in for the host's test executive (IDEA.TestExecutive.*, IDEA.Hardware.Interfaces): test
// packages, step input and result, the service registry and the state machine the host hands in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IDEA.Hardware.Interfaces
{
    public interface IStateMachine
    {
        void SendCustomSignal(int signal, int data);
    }

    /// <summary>
    /// Keeps and prints the custom signals it gets.
    /// </summary>
    public class ConsoleStateMachine : IStateMachine
    {
        public List<(int Signal, int Data)> Signals { get; } = new();

        public void SendCustomSignal(int signal, int data)
        {
            Signals.Add((signal, data));
            Console.WriteLine($"State machine got custom signal {signal} ({data})");
        }
    }
}

namespace IDEA.TestExecutive.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TestMethodAttribute : Attribute { }
}

namespace IDEA.TestExecutive.Core.Interfaces
{
    public interface ITestPackageDescriptor
    {
        Type PackageType { get; }
        object Package { get; }
    }
}

namespace IDEA.TestExecutive.Core.Models
{
    using IDEA.TestExecutive.Core.Interfaces;

    public class TestPackageDescriptor(Type packageType, object package) : ITestPackageDescriptor
    {
        public Type PackageType { get; } = packageType;
        public object Package { get; } = package;
    }

    public abstract class TestMethodPackageBase
    {
        public abstract ITestPackageDescriptor GetTestMethodPackageDescriptor();
    }

    public static class ServiceManager
    {
        private static readonly Dictionary<Type, object> _services = new();

        public static void RegisterService<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public static T GetRegisteredService<T>()
        {
            return (T)_services[typeof(T)];
        }
    }
}

namespace IDEA.TestExecutive.Core.Models.Tests
{
    public class StepExecutionInput(Dictionary<string, object> parameters)
    {
        public T GetStepParameterValue<T>(string name)
        {
            return (T)Convert.ChangeType(parameters[name], typeof(T));
        }
    }

    public class StepExecutionResult
    {
        public bool Passed { get; private init; }
        public string Message { get; private init; }

        public static StepExecutionResult CreatePassedResult(string message) => new() { Passed = true, Message = message };
        public static StepExecutionResult CreateFailedResult(string message) => new() { Passed = false, Message = message };
    }
}

namespace IDEA.TestExecutive.Tests.Helpers
{
    public static class TestManagerAsync
    {
        /// <summary>
        /// Blocks the calling thread until the task ends and lets its exception out as itself.
        /// </summary>
        public static void RunSync(Func<Task> task)
        {
            task().GetAwaiter().GetResult();
        }
    }
}
