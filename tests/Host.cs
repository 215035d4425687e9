/*
 * Plays the host application for one test. The constructor creates a new temp folder and registers
 * a navigator and a map storage with two ranges named "Test Map" as application services. Load
 * saves any given settings to the plugin's cfg, creates the plugin through its creator, registers
 * the plugin's services into PluginServices and records the plugin's warnings and errors; Enable
 * loads with settings pointing at an IRIS folder and enables the device. Parallel test runs are
 * turned off for the whole assembly because tests share the user's IRIS folder, local application
 * data, the registry and the IRIS process name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Mirus.Attachments.PolytecNIR;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PolytecNir.Tests
{
    /// <summary>Does the host's part for a test: loads the plugin as the host does and records what it raises.</summary>
    public sealed class Host : IDisposable
    {
        public Host()
        {
            // A new GUID per host keeps config files, logistics and results of one test apart from
            // any other.
            Folder = Path.Combine(Path.GetTempPath(), "polytec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigurationRoot);
            Services.RegisterService<INavigator>(Navigator);
            Services.RegisterService<IMapStorageAccess>(new MapStorageAccess { MapContext = new MapContext { Ranges = 2, MapName = "Test Map" } });
        }

        public string Folder { get; }
        public string ConfigurationRoot => Path.Combine(Folder, "config");
        public ServiceRegistry Services { get; } = new ServiceRegistry();
        public ServiceRegistry PluginServices { get; } = new ServiceRegistry();
        public Navigator Navigator { get; } = new Navigator();
        public PolytecNirDeviceCreator Creator { get; private set; }
        public PolytecNirDevice Device { get; private set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public int RetriesOnError { get; set; }

        public PolytecNirDevice Load(PolytechDeviceSettings settings = null)
        {
            // The cfg is written before the creator runs so that CreatePlugin reads it; a null
            // leaves any cfg from an earlier Load in place, which is how a reload sees saved
            // settings.
            settings?.Save(Path.Combine(ConfigurationRoot, "PolytechNirDeviceSettings.cfg"));
            Creator = new PolytecNirDeviceCreator();
            Device = (PolytecNirDevice)Creator.CreatePlugin(new PluginConfiguration
            {
                Logger = new ConsoleLogger(),
                ApplicationServiceProvider = Services,
                ConfigurationRoot = ConfigurationRoot,
                PluginRoot = AppDomain.CurrentDomain.BaseDirectory,
                ResourceRoots = { Path.Combine(Folder, "resources") }
            });
            // Tests look up the panel, key handler, harvest setup and other plugin services in
            // PluginServices.
            Creator.RegisterServices(PluginServices);
            Device.WarningOccurred += (s, e) => Warnings.Add(e.Message);
            Device.ErrorOccurred += (s, e) =>
            {
                Errors.Add(e.Message);
                // Retries are spent one at a time from RetriesOnError: with 1, the first retryable
                // error is retried and the count drops to 0, so a second is not; errors that
                // cannot be retried still consume a count.
                e.Retry = e.CanRetry && RetriesOnError-- > 0;
            };
            return Device;
        }

        /// <summary>Loads and enables the plugin with HOP's ini in the stand-in's folder.</summary>
        public PolytecNirDevice Enable(Iris iris, int constituents = 2, SampleTrigger trigger = SampleTrigger.External, int processDataDelay = 7500)
        {
            // Unless a test says otherwise, the device reads the IRIS program's ini, expects two
            // constituents, fires no gate itself (External) and uses a 7500 ms data delay.
            Load(new PolytechDeviceSettings
            {
                PolytecPredOnlineConfigFolder = iris.Folder,
                ConstituentsCount = constituents,
                SampleTrigger = trigger,
                PolytecProcessDataDelay = processDataDelay
            });
            Device.Enable();
            return Device;
        }

        public DeviceProperty Setting(string name)
        {
            // Single fails the test when the setting is absent, which is how a dropped setting
            // would surface here.
            return Device.Settings.Single(p => p.Name == name);
        }

        public void Dispose()
        {
            // The plugin is destroyed before the folder goes, and an IOException on delete is
            // ignored so that a file still held open does not fail a test that passed.
            Creator?.DestroyPlugin();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
