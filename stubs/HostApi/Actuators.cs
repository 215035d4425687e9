// Stand-in for the Mirus host API: the HM800's gate actuators (hardware, not rebuilt) and the command handler
// (ELBELIA.Devices.Actuators, .HM800.Modules.Actuators, .Commands, .Scripting).
// A gate's Cycle really takes its transition and open times; Opened stands for the trigger cable wired to it.
using System;
using System.Threading.Tasks;
using ELBELIA.Devices.Commands;

namespace ELBELIA.Devices.Actuators
{
    public interface IActuator
    {
        string Name { get; }
        CommandResult Cycle(object parameter);
    }
}

namespace ELBELIA.Devices.HM800.Modules.Actuators
{
    using ELBELIA.Devices.Actuators;

    public class GateActuator : IActuator
    {
        public GateActuator(int module, int moduleActuator)
        {
            RelativeModuleActuatorNumber = moduleActuator;
            AbsoluteActuatorNumber = (module - 1) * 8 + moduleActuator;
            Name = $"{module}.{moduleActuator}";
            DisplayName = $"Gate {module} Actuator {moduleActuator}";
        }

        public string Name { get; }
        public string DisplayName { get; }
        public int AbsoluteActuatorNumber { get; }
        public int RelativeModuleActuatorNumber { get; }
        public int OpenStateTime { get; set; } = 500;
        public int OpenTransitionTime { get; } = 100;
        public int CloseTransitionTime { get; } = 100;

        /// <summary>Raised when the gate is open: whatever is wired to this port sees its signal.</summary>
        public event EventHandler Opened;

        public CommandResult Cycle(object parameter)
        {
            return new CommandResult(CycleAsync());
        }

        private async Task CycleAsync()
        {
            await Task.Delay(OpenTransitionTime);
            Opened?.Invoke(this, EventArgs.Empty);
            await Task.Delay(OpenStateTime + CloseTransitionTime);
        }
    }
}

namespace ELBELIA.Devices.Commands
{
    public class CommandResult
    {
        private readonly Task _task;

        public CommandResult(Task task)
        {
            _task = task;
        }

        public Exception Exception => _task.Exception?.GetBaseException();

        internal bool Wait(int timeoutMilliseconds)
        {
            try
            {
                return _task.Wait(timeoutMilliseconds);
            }
            catch (AggregateException)
            {
                return true;
            }
        }

        internal bool Failed => _task.IsFaulted;
    }

    public enum CommandHandlerWaitResult
    {
        Success,
        Timeout,
        Failed
    }

    public static class CommandHandler
    {
        public static CommandHandlerWaitResult WaitOnResult(CommandResult result, bool blocking, int timeoutMilliseconds)
        {
            if (!result.Wait(timeoutMilliseconds)) return CommandHandlerWaitResult.Timeout;
            return result.Failed ? CommandHandlerWaitResult.Failed : CommandHandlerWaitResult.Success;
        }
    }
}

namespace ELBELIA.Devices.Scripting
{
    public enum CycleScriptType
    {
        PreCycle,
        PostCycle
    }

    public enum DeviceScriptStatus
    {
        Success,
        Failed
    }
}
