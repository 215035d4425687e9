/*
 * Settings record for the NIR device, saved and loaded as XML with XmlSerializer. The constructor
 * sets the defaults, and those defaults also apply when Load finds no file. Deserialization also
 * starts from them, because XmlSerializer calls the parameterless constructor and then sets only
 * the elements present. DefaultValue attributes make XmlSerializer omit a property whose value
 * equals the attribute when saving, and the constructor restores it on load. Equality and hashing
 * cover every property.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class PolytechDeviceSettings
    {
        public PolytechDeviceSettings()
        {
            ConstituentsCount = 1;
            StartDelayTime = 0;
            PostPlotTrigger = true;
            TriggerActuatorPort = "4";
            SampleTime = 1000;
            PolytecProcessDataDelay = 7500;
        }

        /// <summary>
        /// Each DefaultValue must match the constructor's value. An omitted element loads as the
        /// constructor value, so a mismatch would change the value on a round trip.
        /// </summary>
        [DefaultValue(1)]
        public int ConstituentsCount { get; set; }

        [DefaultValue(0)]
        public int StartDelayTime { get; set; }

        [DefaultValue(true)]
        public bool PostPlotTrigger { get; set; }

        public string PolytecPredOnlineConfigFolder { get; set; }
        /// <summary>
        /// No DefaultValue here, so "4" and every other value is always written.
        /// </summary>
        public string TriggerActuatorPort { get; set; }

        [DefaultValue(1000)]
        public int SampleTime { get; set; }

        /// <summary>
        /// Not set by the constructor, so it starts at the enum's zero value.
        /// </summary>
        public SampleTrigger SampleTrigger { get; set; }

        public string PolytecResultTablePath { get; set; }

        public string PolytecDecimalSeperator { get; set; }

        public string PolytecListSeperator { get; set; }

        /// <summary>
        /// No DefaultValue, so the 7500 default is always written out.
        /// </summary>
        public int PolytecProcessDataDelay { get; set; }

        protected bool Equals(PolytechDeviceSettings other)
        {
            return ConstituentsCount == other.ConstituentsCount && StartDelayTime == other.StartDelayTime &&
                   PostPlotTrigger.Equals(other.PostPlotTrigger) && SampleTrigger == other.SampleTrigger &&
                   string.Equals(PolytecPredOnlineConfigFolder, other.PolytecPredOnlineConfigFolder) &&
                   string.Equals(TriggerActuatorPort, other.TriggerActuatorPort) && SampleTime == other.SampleTime &&
                   string.Equals(PolytecResultTablePath, other.PolytecResultTablePath) &&
                   string.Equals(PolytecDecimalSeperator, other.PolytecDecimalSeperator) &&
                   string.Equals(PolytecListSeperator, other.PolytecListSeperator) && PolytecProcessDataDelay == other.PolytecProcessDataDelay;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((PolytechDeviceSettings) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = ConstituentsCount;
                hashCode = (hashCode * 397) ^ StartDelayTime;
                hashCode = (hashCode * 397) ^ PostPlotTrigger.GetHashCode();
                hashCode = (hashCode * 397) ^
                           (PolytecPredOnlineConfigFolder != null ? PolytecPredOnlineConfigFolder.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TriggerActuatorPort != null ? TriggerActuatorPort.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ SampleTime;
                hashCode = (hashCode * 397) ^ (int)SampleTrigger;
                hashCode = (hashCode * 397) ^
                           (PolytecResultTablePath != null ? PolytecResultTablePath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^
                           (PolytecDecimalSeperator != null ? PolytecDecimalSeperator.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PolytecListSeperator != null ? PolytecListSeperator.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ PolytecProcessDataDelay;
                return hashCode;
            }
        }

        public static bool operator ==(PolytechDeviceSettings left, PolytechDeviceSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(PolytechDeviceSettings left, PolytechDeviceSettings right)
        {
            return !Equals(left, right);
        }

        public void Save(string filePath)
        {
            var serializer = new XmlSerializer(typeof (PolytechDeviceSettings));
            // StreamWriter creates or overwrites the file. I/O errors such as a missing directory
            // propagate to the caller.
            using (var stream = new StreamWriter(filePath))
            {
                serializer.Serialize(stream, this);
            }
        }

        public static PolytechDeviceSettings Load(string filePath)
        {
            // A missing file is not an error: callers get constructor defaults.
            if (!File.Exists(filePath))
            {
                return new PolytechDeviceSettings();
            }

            var serializer = new XmlSerializer(typeof (PolytechDeviceSettings));
            using (var stream = new StreamReader(filePath))
            {
                // Malformed XML makes Deserialize throw InvalidOperationException, which
                // propagates.
                return (PolytechDeviceSettings)serializer.Deserialize(stream);
            }
        }
    }
}
