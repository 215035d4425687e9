/*
 * A pick-list formatter that lets a device property name an actuator and converts between those
 * names and integer actuator numbers. When the device has a GrainGage, the list shows its
 * actuators' names. Otherwise it shows a fixed set of "module.actuator" labels. GetValueAsInt
 * turns a "m.a" label into a + 8 * (m - 1). GetValueFromInt maps a number back to a name by trying
 * absolute numbers, then relative numbers, then that same module-counting scheme. Each call reads
 * GrainGage afresh, so results follow the device's current state.
 */
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HM800.Modules.Actuators;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class ActuatorPickList : PickListValueFormatter
    {
        private readonly PolytecNirDevice _polytecNirDevice;

        /// <summary>
        /// Always the first list entry. It is also what GetValueAsString and GetValueFromInt return
        /// when they cannot format a value.
        /// </summary>
        public const string None = "none";

        public ActuatorPickList(PolytecNirDevice polytecNirDevice)
        {
            _polytecNirDevice = polytecNirDevice;
        }

        public override IList<string> PickListValues
        {
            get
            {
                var values = new List<string>() { None };

                if (_polytecNirDevice.GrainGage != null)
                {
                    foreach (var actuator in _polytecNirDevice.GrainGage.Actuators)
                    {
                        values.Add(actuator.Name);
                    }
                }
                else
                {
                    // Labels offered when no GrainGage is present; by the formula in
                    // GetValueAsInt, "1.1" becomes 1 and "2.1" becomes 9.
                    var dummyValues = new List<string>()
                    {
                        "1.1", "1.2", "1.3", "1.4", "1.5", "1.6", "1.7", "1.8",
                        "2.1", "2.2", "2.3", "2.4", "2.5", "2.6", "2.7", "2.8",
                        "0.1", "0.2", "0.3", "0.4", "0.5"
                    };

                    values.AddRange(dummyValues);
                }

                return values;
            }
        }

        public override int? GetValueAsInt(object value)
        {
            if (value is string)
            {
                string valueAsString = (string)value;
                // Only exactly three characters with a dot in the middle take this path. Example:
                // "2.3" gives gateModule 2 and moduleActuator 3, so 3 + 8 * (2 - 1) = 11. A part
                // that fails to parse counts as 0 because TryParse's result is ignored.
                if (valueAsString.Length == 3 && valueAsString[1] == '.')
                {
                    string[] parts = valueAsString.Split('.');

                    int gateModule;
                    int.TryParse(parts[0], out gateModule);

                    int moduleActuator;
                    int.TryParse(parts[1], out moduleActuator);

                    return moduleActuator + (8 * (gateModule - 1));
                }

                // Any other text is matched against each GateActuator's Name or DisplayName, and
                // the first match's absolute number wins.
                if (_polytecNirDevice.GrainGage != null)
                {
                    var gateActuator = _polytecNirDevice.GrainGage.Actuators.OfType<GateActuator>()
                        .FirstOrDefault(a => a.Name == valueAsString || a.DisplayName == valueAsString);
                    if (gateActuator != null)
                    {
                        return gateActuator.AbsoluteActuatorNumber;
                    }
                }

                int absoluteActuatorNumber;

                // Plain integer text such as "12" is taken as the number itself.
                if (int.TryParse(valueAsString, out absoluteActuatorNumber))
                {
                    return absoluteActuatorNumber;
                }

                // Reached for "none" too unless an actuator carries that name, so choosing None
                // yields null plus a warning.
                _polytecNirDevice.Logger.WarnFormatted("Failed to convert actuator value '{0}' to int", value);
                return null;
            }

            if (value is GateActuator)
            {
                return (value as GateActuator).AbsoluteActuatorNumber;
            }

            if (value is int)
            {
                return (int)value;
            }

            _polytecNirDevice.Logger.WarnFormatted("Failed to convert actuator value '{0}' to int", value);
            return null;
        }

        /// <summary>
        /// Strings pass through unchanged and ints are formatted as decimal text. Any other value,
        /// including null, is logged as an error and shown as None.
        /// </summary>
        public override string GetValueAsString(object value, Units unit)
        {
            if (value is string)
            {
                return (string) value;
            }
            if (value is int)
            {
                return value.ToString();
            }

            _polytecNirDevice.Logger.ErrorFormatted($"Unexpected actuator value: {value}");
            return None;
        }

        /// <summary>
        /// The stored value stays the display string; turning it into a number is left to
        /// GetValueAsInt.
        /// </summary>
        public override object GetValueFromString(string value)
        {
            return value;
        }

        public override object GetValueFromInt(int value)
        {
            // Without a GrainGage the list holds only "none" and dotted labels, and no integer's
            // text equals either. So this branch always logs an error and returns None.
            if (_polytecNirDevice.GrainGage == null)
            {
                var stringValue = value.ToString();
                if (PickListValues.Contains(stringValue))
                {
                    return stringValue;
                }

                _polytecNirDevice.Logger.ErrorFormatted("Cannot determine actuator from value '{0}'", value);
                return None;
            }

            // First pass: an exact match on the absolute actuator number.
            foreach (var actuator in _polytecNirDevice.GrainGage.Actuators.OfType<GateActuator>())
            {
                if (actuator.AbsoluteActuatorNumber == value)
                {
                    return actuator.Name;
                }
            }

            // Second pass: the first actuator whose number within its module equals value, even
            // when several modules have one.
            foreach (var actuator in _polytecNirDevice.GrainGage.Actuators.OfType<GateActuator>())
            {
                if (actuator.RelativeModuleActuatorNumber == value)
                {
                    return actuator.Name;
                }
            }

            // Third pass rebuilds module numbering by counting each actuator whose relative number
            // is 1 as the start of a new module. Example: relative numbers 1..8, 1..8 make the
            // second module's 3 give 3 + 8 * 1 = 11, matching "2.3" in GetValueAsInt. Actuators
            // before the first relative 1 have gateCounter 0 and so yield numbers 8 below their
            // relative one.
            int gateCounter = 0;
            foreach (var actuator in _polytecNirDevice.GrainGage.Actuators.OfType<GateActuator>())
            {
                if (actuator.RelativeModuleActuatorNumber == 1)
                {
                    gateCounter++;
                }

                int actuatorNumber = actuator.RelativeModuleActuatorNumber + (8 * (gateCounter - 1));
                if (actuatorNumber == value)
                {
                    return actuator.Name;
                }
            }

            // No match: the number's own text is returned even though it is not a list entry.
            return value.ToString();
        }
    }
}
