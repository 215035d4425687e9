/*
 * Generic pick-list formatter that shows the values of enum T as strings and converts between
 * those strings, the enum values and their integers. On first use it builds a dictionary from each
 * value returned by Enum.GetValues to its display text. That text comes from the optional
 * conversion delegate or, failing that, the enum name. The visible list is a filtered projection
 * of that dictionary, cached after first read. String lookups accept either the display text or
 * the enum name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class EnumPickListValueFormatter<T> : PickListValueFormatter
    {
        private readonly Func<T, string> _displayConvertFunc;
        private readonly Func<T, bool> _shouldDisplayFunc;
        private IList<string> _pickListValues;
        private readonly Array _enumValues;
        private Dictionary<T, string> _dictionary;
        /// <summary>
        /// Built once and then kept, so the delegates are consulted only on that first build.
        /// </summary>
        private Dictionary<T, string> PickListValueDictionary => _dictionary ?? (_dictionary = CreateDictionary());

        private Dictionary<T, string> CreateDictionary()
        {
            var dictionary = new Dictionary<T, string>();
            // Dictionary.Add throws ArgumentException on a repeated key, so every value
            // Enum.GetValues returns must be distinct.
            foreach (T enumValue in _enumValues)
            {
                var display = GetDisplayValue(enumValue);
                dictionary.Add(enumValue, display);
            }
            return dictionary;
        }

        protected virtual string GetDisplayValue(T enumValue)
        {
            // Override this method may choose to display other descriptions instead of just enum names.
            if (_displayConvertFunc != null)
            {
                return _displayConvertFunc(enumValue);
            }
            return $"{enumValue}";
        }

        protected EnumPickListValueFormatter()
        {
            // Enum.GetValues throws ArgumentException when T is not an enum type, so construction
            // fails for such T.
            _enumValues = Enum.GetValues(typeof(T));
        }

        public EnumPickListValueFormatter(Func<T, string> displayConvertFunc, Func<T, bool> shouldDisplayFunc = null)
            : this()
        {
            _displayConvertFunc = displayConvertFunc;
            _shouldDisplayFunc = shouldDisplayFunc;
        }

        /// <summary>
        /// Cached on first read, so the filter delegate is applied only once.
        /// </summary>
        public override IList<string> PickListValues => _pickListValues ?? (_pickListValues = GetPickListDisplayValues());

        private IList<string> GetPickListDisplayValues()
        {
            var displayValues = PickListValueDictionary
                .Where(item =>
                {
                    if (_shouldDisplayFunc != null)
                    {
                        return _shouldDisplayFunc(item.Key);
                    }
                    return true;
                })
                .Select(item => item.Value)
                .ToList();
            return displayValues;
        }

        public override int? GetValueAsInt(object value)
        {
            if (value == null) return null;

            if (value is string)
            {
                var stringValue = (string)value;

                foreach (var item in PickListValueDictionary)
                {
                    // Example: if the delegate shows Foo as "Foo Bar", both "Foo Bar" and "Foo"
                    // return Foo's integer.
                    if (stringValue != item.Value && stringValue != item.Key.ToString()) continue;
                    return Convert.ToInt32(item.Key);
                }
            }

            // Only an exact runtime type of T converts here; a boxed int is not T and yields null.
            if (value.GetType() == typeof(T))
            {
                return Convert.ToInt32(value);
            }

            return null;
        }

        public override string GetValueAsString(object value, Units unit)
        {
            if (value == null) return null;
            // Matches a string equal to a display text or a boxed T equal to a key; a boxed int
            // equals neither and falls through to plain formatting.
            foreach (var item in PickListValueDictionary.Where(item => value.Equals(item.Value) || value.Equals(item.Key)))
            {
                return item.Value;
            }

            return $"{value}";
        }

        public override object GetValueFromString(string value)
        {
            if (value == null) return null;
            foreach (var item in PickListValueDictionary)
            {
                if (!value.Equals(item.Value) && !value.Equals(item.Key.ToString())) continue;
                return item.Key;
            }

            // Unmatched text yields default(T), the zero-valued enum member, not null.
            return default(T);
        }

        public override object GetValueFromInt(int value)
        {
            // Unboxing an int into T succeeds only when T's underlying type is int, otherwise it
            // throws InvalidCastException. No check is made that the number names a defined
            // member.
            return (T) (object) value;
        }
    }
}
