// Stand-in for the Mirus host API (ELBELIA.Devices): the device base class and the contracts the plugin calls.
// Host side: ConsoleLogger, Enable/Disable, Settings and DataSources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;

namespace ELBELIA.Devices
{
    public interface IDeviceLogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void DebugFormatted(string format, params object[] args);
        void InfoFormatted(string format, params object[] args);
        void WarnFormatted(string format, params object[] args);
        void ErrorFormatted(string format, params object[] args);
    }

    /// <summary>Host side: prints each log line with its level to the console's error stream.</summary>
    public class ConsoleLogger : IDeviceLogger
    {
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception?.Message);
        public void DebugFormatted(string format, params object[] args) => Debug(string.Format(format, args));
        public void InfoFormatted(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormatted(string format, params object[] args) => Warn(string.Format(format, args));
        public void ErrorFormatted(string format, params object[] args) => Error(string.Format(format, args));

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }
    }

    public interface IEnableable
    {
        bool IsEnabled { get; }
        void Enable();
        void Disable();
    }

    public interface ISettingsProvider
    {
        IList<DeviceProperty> Settings { get; }
        void SaveSettings();
    }

    public interface IInfoProvider
    {
        string Name { get; }
        string Version { get; }
    }

    public interface IDiagnosticsProvider
    {
    }

    public interface ICollectionAware
    {
        void SetupForCollect();
    }

    public interface IKeyHandler
    {
        void HandleKeyPress(Key key, ModifierKeys modifierKeys);
    }

    public enum CollectionMode
    {
        Normal,
        PreMature
    }

    public interface IPlotCollector
    {
        CollectionMode CollectionMode { get; }
    }

    public interface IPlotCollectorAttachment : ICollectionAware, IKeyHandler
    {
        DataPosition DataPosition { get; set; }
        IdentifierConfiguration Identifiers { get; set; }
        void AttachToCollector(IPlotCollector collector);
        void DetachFromCollector(IPlotCollector collector);
        void PrePlotHook(int observer, int currentCycle, int completedCycles);
        void PostPlotHook(int observer, int currentCycle, int completedCycles);
        void CompletePlot(int observer, int currentCycle, int completedCycles);
        void PreCycleHook(int observer, int cycle, int completedCycles, bool flush);
        void PostCycleHook(int observer, int cycle, int completedCycles, bool flush);
        void CompleteCycle(int observer, int cycle, int completedCycles, bool flush);
        void PreScriptHook(int observer, CycleScriptType scriptType);
        void PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception);
        void SetDataPath(string path);
        void HandleEnterPress();
    }

    public class DataPosition
    {
        public string DisplayRange { get; set; }
        public string DisplayRow { get; set; }
        public string Id1 { get; set; }
        public string Id2 { get; set; }
        public string Id3 { get; set; }
    }

    public class IdentifierConfiguration
    {
    }

    public interface IDataSourceProperty
    {
        string Name { get; }
        object Value { get; }
    }

    public class PlotValue
    {
        public object Value { get; set; }
    }

    public class CycleValue
    {
        public object Value { get; set; }
    }

    public class WarningEventArgs : EventArgs
    {
        public WarningEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }
        public Exception Exception { get; }
        public bool CanRetry { get; set; }
        public bool CanAbort { get; set; }
        public bool Retry { get; set; }
    }

    public class DeviceEnableException : Exception
    {
        public DeviceEnableException(string message) : base(message)
        {
        }
    }

    public class CollectionEnabledChangedArgs : EventArgs
    {
        public CollectionEnabledChangedArgs(bool newValue)
        {
            NewValue = newValue;
        }

        public bool NewValue { get; }
    }

    public abstract class Device : IEnableable, ISettingsProvider, IInfoProvider, IDiagnosticsProvider, IDisposable
    {
        private readonly List<DeviceProperty> _properties = new List<DeviceProperty>();

        protected Device(IDeviceLogger logger)
        {
            Logger = logger;
        }

        public IDeviceLogger Logger { get; }
        public abstract string Name { get; }
        public virtual string Version => GetType().Assembly.GetName().Version.ToString();
        public virtual string ImagePath => null;
        public virtual string DisplayName => Name;
        public bool IsEnabled { get; private set; }

        public event EventHandler SettingsSaved;
        public event EventHandler SettingsChanged;
        public event EventHandler<WarningEventArgs> WarningOccurred;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        /// <summary>Host side: the properties registered as settings, in order.</summary>
        public IList<DeviceProperty> Settings => _properties.Where(p => p.IsSetting).ToList();

        /// <summary>Host side: the properties registered as data sources and not unregistered.</summary>
        public IList<DeviceProperty> DataSources => _properties.Where(p => p.IsDataSource).ToList();

        public void Enable()
        {
            IsEnabled = EnableDevice();
        }

        public void Disable()
        {
            DisableDevice();
            IsEnabled = false;
        }

        protected abstract bool EnableDevice();
        protected abstract void DisableDevice();

        public virtual void SaveSettings()
        {
            SettingsSaved?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseWarningOccurred(WarningEventArgs e)
        {
            WarningOccurred?.Invoke(this, e);
        }

        protected void RaiseErrorOccurred(ErrorEventArgs e)
        {
            ErrorOccurred?.Invoke(this, e);
        }

        protected void RaiseErrorOccurred(string message, Exception ex)
        {
            RaiseErrorOccurred(new ErrorEventArgs(message, ex));
        }

        protected DeviceProperty RegisterProperty<T>(string name, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata)
        {
            var property = new DeviceProperty(name, metadata, valueMetadata, default(T));
            property.ValueChanged += (sender, e) =>
            {
                if (property.IsSetting) SettingsChanged?.Invoke(this, EventArgs.Empty);
            };
            _properties.Add(property);
            return property;
        }

        protected DeviceProperty RegisterProperty<T>(Expression<Func<T>> property, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata)
        {
            return RegisterProperty<T>(MemberName(property), metadata, valueMetadata);
        }

        protected DeviceProperty RegisterDetachedProperty<T>(string name, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata = null)
        {
            return RegisterProperty<T>(name, metadata, valueMetadata);
        }

        public DeviceProperty GetProperty(string name)
        {
            return _properties.FirstOrDefault(p => p.Name == name);
        }

        protected T GetPropertyValue<T>(string name)
        {
            var value = GetProperty(name)?.Value;
            return value == null ? default(T) : (T)value;
        }

        protected T GetPropertyValue<T>(Expression<Func<T>> property)
        {
            return GetPropertyValue<T>(MemberName(property));
        }

        protected void SetPropertyValue<T>(string name, T value)
        {
            var property = GetProperty(name);
            if (property == null) throw new ArgumentException($"No property '{name}' is registered", nameof(name));
            property.Value = value;
        }

        protected void SetPropertyValue<T>(Expression<Func<T>> property, T value)
        {
            SetPropertyValue(MemberName(property), value);
        }

        protected bool TrySetPropertyValue(string name, object value)
        {
            var property = GetProperty(name);
            if (property == null) return false;
            try
            {
                property.Value = value;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        protected void OverrideMetadata(string name, DevicePropertyMetadata metadata)
        {
            GetProperty(name).Metadata = metadata;
        }

        protected void UnregisterSetting(DeviceProperty property, DevicePropertyGrouping grouping)
        {
            if (property != null) property.IsSetting = false;
        }

        protected void UnregisterDataSource(DeviceProperty property)
        {
            property.IsDataSource = false;
        }

        public virtual PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            return new PlotValue { Value = dataSource.Value };
        }

        public virtual CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row)
        {
            return new CycleValue { Value = dataSource.Value };
        }

        public virtual void Dispose()
        {
            if (IsEnabled) Disable();
        }

        private static string MemberName<T>(Expression<Func<T>> property)
        {
            return ((MemberExpression)property.Body).Member.Name;
        }
    }
}
