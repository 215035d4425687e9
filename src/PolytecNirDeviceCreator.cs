/*
 * Plugin entry point that creates a single PolytecNirDevice and keeps its settings in an XML file
 * under the configuration root. It exposes the device and two adapters over it as host services.
 * CreatePlugin must run before RegisterServices, which registers the fields CreatePlugin fills.
 * Settings reach the device through LoadSettings, which copies file values onto it. They are
 * written back by StoreSettings each time the device raises SettingsSaved. DestroyPlugin disposes
 * the device and clears the field, so a later CreatePlugin builds a fresh one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Services;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class PolytecNirDeviceCreator : IPluginCreator
    {
        /// <summary>
        /// Combined with ConfigurationRoot in CreatePlugin to form the path Load and Save use.
        /// </summary>
        private const string SettingsFileName = "PolytechNirDeviceSettings.cfg";

        private PolytecNirDevice _plugin;
        private PolytecNirSettingsProvider _settingsProvider;
        private string _settingsFilePath;
        private PluginConfiguration _configuration;
        private PolytecHarvestSetup _harvestSetup;

        public PolytechDeviceSettings Settings { get; private set; }

        public IEnableable CreatePlugin(PluginConfiguration configuration)
        {
            // Repeated calls return the existing instance and ignore the new configuration.
            if (_plugin != null)
            {
                return _plugin;
            }

            _configuration = configuration;

            _plugin = new PolytecNirDevice(configuration.Logger, configuration.ApplicationServiceProvider);
            // Unsubscribed in DestroyPlugin before the device is disposed.
            _plugin.SettingsSaved += OnSettingsSaved;
            _plugin.PluginImage = FindImage();

            // The path must be set before LoadSettings, which reads it.
            _settingsFilePath = Path.Combine(configuration.ConfigurationRoot, SettingsFileName);
            LoadSettings(_plugin);

            // Both adapters wrap the same device instance that RegisterServices exposes.
            _settingsProvider = new PolytecNirSettingsProvider(_plugin);
            _harvestSetup = new PolytecHarvestSetup(_plugin);

            return _plugin;
        }

        /// <summary>
        /// Search order: PolyTechLogo.png directly under any resource root, then anywhere below
        /// PluginRoot, then the first PNG in any existing resource root. Returns null when all
        /// three find nothing.
        /// </summary>
        private string FindImage()
        {
            var image = _configuration.ResourceRoots.Select(root => Path.Combine(root, "PolyTechLogo.png")).FirstOrDefault(File.Exists);
            if (!string.IsNullOrWhiteSpace(image))
            {
                return image;
            }

            image = Directory.GetFiles(_configuration.PluginRoot, "PolyTechLogo.png", SearchOption.AllDirectories).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(image))
            {
                return image;
            }

            // Not Found, use any *.png
            image = _configuration.ResourceRoots.Where(Directory.Exists).SelectMany(root => Directory.GetFiles(root, "*.png")).FirstOrDefault();
            return image;
        }

        private void OnSettingsSaved(object sender, System.EventArgs e)
        {
            StoreSettings(_plugin);
        }

        public void DestroyPlugin()
        {
            if (_plugin != null)
            {
                _plugin.SettingsSaved -= OnSettingsSaved;
                _plugin.Dispose();
                _plugin = null;
            }
        }

        public void RegisterServices(IPluginServiceRegistrar serviceRegistrar)
        {
            // Each cast selects the interface the object is registered under; the device itself is
            // registered under four.
            serviceRegistrar.RegisterService((ISettingPanelProvider)_settingsProvider);
            serviceRegistrar.RegisterService((ICollectionAware)_plugin);
            serviceRegistrar.RegisterService((IDiagnosticsProvider)_plugin);
            serviceRegistrar.RegisterService((IKeyHandler)_plugin);
            serviceRegistrar.RegisterService((IHarvestSetup)_harvestSetup);
        }

        public IReadOnlyDictionary<string, object> ConfigurationData { get; private set; }

        public void LoadSettings(PolytecNirDevice device)
        {
            // A missing file yields constructor defaults, so a first run starts from those values.
            Settings = PolytechDeviceSettings.Load(_settingsFilePath);

            // PostPlotTrigger is not copied to the device; it lives only in Settings.
            device.ConstituentsCount = Settings.ConstituentsCount;
            device.StartDelayTime = Settings.StartDelayTime;
            device.SampleTrigger = Settings.SampleTrigger;
            device.PolytecPredOnlineConfigFolder = Settings.PolytecPredOnlineConfigFolder;
            device.TriggerActuatorPort = Settings.TriggerActuatorPort;
            device.SampleTime = Settings.SampleTime;
            device.PolytecResultTablePath = Settings.PolytecResultTablePath;
            device.PolytecDecimalSeperator = Settings.PolytecDecimalSeperator;
            device.PolytecListSeparator = Settings.PolytecListSeperator;
            device.PolytecProcessDataDelay = Settings.PolytecProcessDataDelay;
        }

        public void StoreSettings(PolytecNirDevice device)
        {
            // Builds a new object from the device's current values. PostPlotTrigger is carried
            // over from the previous Settings, so LoadSettings must have run first or that read
            // throws NullReferenceException.
            Settings = new PolytechDeviceSettings
            {
                ConstituentsCount = device.ConstituentsCount,
                StartDelayTime = device.StartDelayTime,
                PostPlotTrigger = Settings.PostPlotTrigger,
                SampleTrigger = device.SampleTrigger,
                PolytecPredOnlineConfigFolder = device.PolytecPredOnlineConfigFolder,
                TriggerActuatorPort = device.TriggerActuatorPort,
                SampleTime = device.SampleTime,
                PolytecResultTablePath = device.PolytecResultTablePath,
                PolytecDecimalSeperator = device.PolytecDecimalSeperator,
                PolytecListSeperator = device.PolytecListSeparator,
                PolytecProcessDataDelay = device.PolytecProcessDataDelay
            };

            // Rewrites the whole file with the new values.
            Settings.Save(_settingsFilePath);
        }
        
    }
}
