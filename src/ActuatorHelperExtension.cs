/*
 * Extension methods that read timing, numbering and display-name values from any IActuator, plus
 * one setter for the open state time. Each getter first casts to GateActuator and uses its typed
 * property. Otherwise it looks up a public property of the same name on the runtime type by
 * reflection and casts the boxed value. It throws InvalidOperationException when the runtime type
 * has no such property. The setter has no reflection path, and no method keeps state between
 * calls.
 */
using System;
using System.Reflection;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.HM800.Modules.Actuators;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public static class ActuatorHelperExtension
    {
        /// <summary>
        /// A non-GateActuator works only if its runtime type has a public property named
        /// OpenStateTime whose value unboxes to int; any other value type makes the cast throw
        /// InvalidCastException. A null actuator skips the cast, reaches the else branch and fails
        /// at GetType with NullReferenceException.
        /// </summary>
        public static int GetOpenStateTime(this IActuator actuator)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                return gateActuator.OpenStateTime;
            }
            else
            {
                // GetProperty with only a name searches public instance and static properties, and
                // returns null when none matches, which is turned into the exception below.
                var propInfo = actuator.GetType().GetProperty("OpenStateTime");
                if (propInfo == null) throw new InvalidOperationException("Failed to reflect open state time property");
                else return (int)propInfo.GetValue(actuator);
            }
        }

        /// <summary>
        /// Only a GateActuator can be written. Unlike the getters there is no reflection fallback,
        /// so any other actuator throws, even one with a settable OpenStateTime property.
        /// </summary>
        public static void SetOpenStateTime(this IActuator actuator, int value)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                gateActuator.OpenStateTime = value;
            }
            else
            {
                throw new InvalidOperationException("Failed to perform set operation on OpenStateTime property.");
            }
        }

        public static int GetOpenTransitionTime(this IActuator actuator)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                return gateActuator.OpenTransitionTime;
            }
            else
            {
                // Same fallback as GetOpenStateTime: the property must exist on the runtime type
                // and hold an int.
                var propInfo = actuator.GetType().GetProperty("OpenTransitionTime");
                if (propInfo == null) throw new InvalidOperationException("Failed to reflect open Transition time property");
                else return (int)propInfo.GetValue(actuator);
            }
        }

        public static int GetCloseTransitionTime(this IActuator actuator)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                return gateActuator.CloseTransitionTime;
            }
            else
            {
                // The reflected value must unbox to int; for example, a long-typed
                // CloseTransitionTime would throw InvalidCastException here.
                var propInfo = actuator.GetType().GetProperty("CloseTransitionTime");
                if (propInfo == null) throw new InvalidOperationException("Failed to reflect CloseTransitionTime property");
                else return (int)propInfo.GetValue(actuator);
            }
        }

        public static int GetAbsoluteActuatorNumber(this IActuator actuator)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                return gateActuator.AbsoluteActuatorNumber;
            }
            else
            {
                // The absolute number is the value ActuatorPickList compares against and returns
                // when converting between names and integers.
                var propInfo = actuator.GetType().GetProperty("AbsoluteActuatorNumber");
                if (propInfo == null) throw new InvalidOperationException("Failed to reflect AbsoluteActuatorNumber property");
                else return (int)propInfo.GetValue(actuator);
            }
        }

        /// <summary>
        /// Named without the Get prefix its siblings use, so callers write
        /// actuator.RelativeModuleActuatorNumber().
        /// </summary>
        public static int RelativeModuleActuatorNumber(this IActuator actuator)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                return gateActuator.RelativeModuleActuatorNumber;
            }
            else
            {
                var propInfo = actuator.GetType().GetProperty("RelativeModuleActuatorNumber");
                if (propInfo == null) throw new InvalidOperationException("Failed to reflect RelativeModuleActuatorNumber property");
                else return (int)propInfo.GetValue(actuator);
            }
        }

        public static string GetDisplayName(this IActuator actuator)
        {
            var gateActuator = actuator as GateActuator;
            if (gateActuator != null)
            {
                return gateActuator.DisplayName;
            }
            else
            {
                var propInfo = actuator.GetType().GetProperty("DisplayName");
                if (propInfo == null) throw new InvalidOperationException("Failed to reflect DisplayName property");
                // A string property that holds null is returned as null, since casting null to
                // string does not throw.
                return (string)propInfo.GetValue(actuator);
            }
        }
    }
}
