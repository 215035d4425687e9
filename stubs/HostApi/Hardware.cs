// Stand-in for the Mirus host API (ELBELIA.Hardware): the HM800 grain gage contract, and host side one plain
// HM800 grain gage (two 8-actuator gate modules) that runs a plot through its attachments the way the host does.
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.HM800.Modules.Actuators;

namespace ELBELIA.Hardware
{
    public interface IHMGrainGage : IPlotCollector
    {
        string Name { get; }
        IList<IActuator> Actuators { get; }
        DeviceProperty WeightDataSource { get; }
        DeviceProperty MoistureDataSource { get; }
        event EventHandler<CollectionEnabledChangedArgs> CollectionEnabledChanged;
        ICollection<IPlotCollectorAttachment> AttachedDevices { get; }
        bool IsCycling { get; }
        int FlushesDuringStrip { get; }
    }

    /// <summary>Host side: the HM800 hardware and the host's plot sequence.</summary>
    public class GrainGage : IHMGrainGage
    {
        private bool _collectionEnabled;

        public GrainGage()
        {
            Actuators = Enumerable.Range(1, 2)
                .SelectMany(module => Enumerable.Range(1, 8).Select(number => (IActuator)new GateActuator(module, number)))
                .ToList();
        }

        public string Name => "HM800";
        public IList<IActuator> Actuators { get; }
        public DeviceProperty WeightDataSource { get; } = new DeviceProperty("Weight", new DevicePropertyMetadata("Weight"));
        public DeviceProperty MoistureDataSource { get; } = new DeviceProperty("Moisture", new DevicePropertyMetadata("Moisture")) { IsEnabled = false };
        public ICollection<IPlotCollectorAttachment> AttachedDevices { get; } = new List<IPlotCollectorAttachment>();
        public bool IsCycling { get; private set; }
        public int FlushesDuringStrip { get; set; } = 1;
        public CollectionMode CollectionMode { get; set; }

        public event EventHandler<CollectionEnabledChangedArgs> CollectionEnabledChanged;

        public bool CollectionEnabled
        {
            get { return _collectionEnabled; }
            set
            {
                if (_collectionEnabled == value) return;
                _collectionEnabled = value;
                CollectionEnabledChanged?.Invoke(this, new CollectionEnabledChangedArgs(value));
            }
        }

        public void Attach(IPlotCollectorAttachment attachment)
        {
            AttachedDevices.Add(attachment);
            attachment.AttachToCollector(this);
        }

        /// <summary>
        /// Runs one plot: a weighing cycle, then FlushesDuringStrip flush cycles, each reading the weight (or moisture),
        /// then asks each attached device for the plot value of each of its data sources.
        /// </summary>
        public IDictionary<string, object> RunPlot(int range, int row, double weight)
        {
            CollectionEnabled = true;
            var attachments = AttachedDevices.ToList();
            attachments.ForEach(a => a.PrePlotHook(0, 1, 0));
            IsCycling = true;
            int cycles = 1 + FlushesDuringStrip;
            for (int cycle = 1; cycle <= cycles; cycle++)
            {
                bool flush = cycle > 1;
                attachments.ForEach(a => a.PreCycleHook(0, cycle, cycle - 1, flush));
                (MoistureDataSource.IsEnabled ? MoistureDataSource : WeightDataSource).ReceiveValue(flush ? 0.0 : weight);
                attachments.ForEach(a => a.PostCycleHook(0, cycle, cycle, flush));
                attachments.ForEach(a => a.CompleteCycle(0, cycle, cycle, flush));
            }
            IsCycling = false;
            attachments.ForEach(a => a.PostPlotHook(0, cycles, cycles));

            var values = new Dictionary<string, object>();
            foreach (var device in attachments.OfType<Device>())
            {
                foreach (var dataSource in device.DataSources)
                {
                    values[dataSource.Name] = device.GetPlotValue(dataSource, 0, cycles, range, row)?.Value;
                }
            }
            attachments.ForEach(a => a.CompletePlot(0, cycles, cycles));
            return values;
        }
    }
}
