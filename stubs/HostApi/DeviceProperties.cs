// Stand-in for the Mirus host API (ELBELIA.Devices.DeviceProperties): properties, their metadata, validators and pick lists.
// Host side: setting Value checks its validator; ReceiveValue raises ValueReceived; Dependencies.
using System;
using System.Collections.Generic;
using JS.Common.Units;

namespace ELBELIA.Devices.DeviceProperties
{
    public class DeviceProperty : IDataSourceProperty
    {
        private object _value;

        public DeviceProperty(string name, DevicePropertyMetadata metadata, DevicePropertyValueMetadata valueMetadata = null, object value = null)
        {
            Name = name;
            Metadata = metadata;
            ValueMetadata = valueMetadata;
            _value = value;
        }

        public string Name { get; }
        public DevicePropertyMetadata Metadata { get; set; }
        public DevicePropertyValueMetadata ValueMetadata { get; }
        public bool IsEnabled { get; set; } = true;
        public bool IsSetting { get; set; }
        public bool IsDataSource { get; set; }
        public IList<DeviceProperty> Dependencies { get; } = new List<DeviceProperty>();

        public event EventHandler ValueChanged;
        public event EventHandler<DevicePropertyValueReceivedEventArgs> ValueReceived;

        /// <summary>Host side: a value outside its validator's range is refused.</summary>
        public object Value
        {
            get { return _value; }
            set
            {
                var validator = ValueMetadata?.Validator;
                if (validator != null && !validator.IsValid(value))
                {
                    throw new ArgumentOutOfRangeException(Name, value, $"'{Metadata?.DisplayName ?? Name}' does not accept {value}");
                }
                _value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Host side: the collector received a value for this data source.</summary>
        public void ReceiveValue(object value)
        {
            Value = value;
            ValueReceived?.Invoke(this, new DevicePropertyValueReceivedEventArgs());
        }

        public DeviceProperty AsSetting(DevicePropertyGrouping grouping)
        {
            IsSetting = true;
            return this;
        }

        public DeviceProperty AsDataSource()
        {
            IsDataSource = true;
            return this;
        }

        public DeviceProperty AsDependency(DeviceProperty parent)
        {
            if (!parent.Dependencies.Contains(this)) parent.Dependencies.Add(this);
            return this;
        }
    }

    public class DevicePropertyValueReceivedEventArgs : EventArgs
    {
    }

    public class DevicePropertyMetadata
    {
        public DevicePropertyMetadata(string displayName, string description = null)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    public class DevicePropertyGrouping
    {
        public DevicePropertyGrouping(string category, string group)
        {
            CategoryDisplayName = category;
            GroupDisplayName = group;
        }

        public string CategoryDisplayName { get; set; }
        public string GroupDisplayName { get; set; }
    }

    public interface IPropertyValueValidator
    {
        bool IsValid(object value);
    }

    public class NumericPropertyValueValidator : IPropertyValueValidator
    {
        private readonly double _min;
        private readonly double _max;

        public NumericPropertyValueValidator(int min, int max) : this((double)min, max)
        {
        }

        protected NumericPropertyValueValidator(double min, double max)
        {
            _min = min;
            _max = max;
        }

        public bool IsValid(object value)
        {
            return value is IConvertible && Convert.ToDouble(value) >= _min && Convert.ToDouble(value) <= _max;
        }
    }

    public class DecimalPropertyValueValidator : NumericPropertyValueValidator
    {
        public DecimalPropertyValueValidator(double min, double max, int decimals) : base(min, max)
        {
        }
    }

    public class DecimalValueFormatter
    {
        public DecimalValueFormatter(int digits, int decimals)
        {
        }
    }

    public class DevicePropertyUnits
    {
        public static readonly DevicePropertyUnits None = new DevicePropertyUnits(Unit.None, Unit.None, Unit.None);

        public DevicePropertyUnits(Unit metric, Unit imperial, Unit display)
        {
        }
    }

    public enum Units
    {
        Metric,
        Imperial
    }

    public abstract class PickListValueFormatter
    {
        protected PickListValueFormatter()
        {
        }

        public abstract IList<string> PickListValues { get; }
        public abstract int? GetValueAsInt(object value);
        public abstract string GetValueAsString(object value, Units unit);
        public abstract object GetValueFromString(string value);
        public abstract object GetValueFromInt(int value);
    }

    public class DevicePropertyValueMetadata
    {
        public DevicePropertyValueMetadata(IPropertyValueValidator validator, DevicePropertyUnits units)
        {
            Validator = validator;
        }

        public DevicePropertyValueMetadata(PickListValueFormatter pickList)
        {
            PickList = pickList;
        }

        public DevicePropertyValueMetadata(IPropertyValueValidator validator, DecimalValueFormatter formatter, DevicePropertyUnits units)
        {
            Validator = validator;
        }

        public IPropertyValueValidator Validator { get; }
        public PickListValueFormatter PickList { get; }
    }
}
