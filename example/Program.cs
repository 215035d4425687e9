/*
 * Runs a plugin through its whole lifecycle from the host side, using two service registries: one
 * holds services the host hands to the plugin, and the creator fills the other with services the
 * plugin offers back. Each opening of the gage's trigger gate writes an empty file named trigger
 * into the plugin's configuration folder. Enabling must succeed before the plugin is attached and
 * harvest setup runs. Teardown saves settings, disables and destroys the plugin, then unhooks the
 * console handlers.
 */
using System;
using System.IO;
using System.Linq;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.HM800.Modules.Actuators;
using ELBELIA.Hardware;
using ELBELIA.Mirus.Attachments.PolytecNIR;
using ELBELIA.Plugins;
using ELBELIA.Plugins.Services;

namespace PolytecNir.Example
{
    /// <summary>
    /// Does the host's part: loads the plugin, enables it, attaches it to the HM800 (whose gate 1.4 carries the
    /// analyser's trigger cable to the NIR stand-in in ~/IRIS), runs the harvest setup, then each plot of a
    /// 2 x 2 map, and prints each constituent's name and value. Usage: PolytecNir.Example.exe [config folder] [resource folder]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var beside = AppDomain.CurrentDomain.BaseDirectory;
            var services = new ServiceRegistry();
            services.RegisterService<INavigator>(new Navigator());
            // The map context declares 2 ranges, matching the range loop below.
            services.RegisterService<IMapStorageAccess>(new MapStorageAccess { MapContext = new MapContext { Ranges = 2, MapName = "Example Map" } });
            // Starts empty and is filled by RegisterServices, so the later IHarvestSetup and
            // ISettingPanelProvider lookups depend on that call.
            var registered = new ServiceRegistry();

            var creator = new PolytecNirDeviceCreator();
            var plugin = creator.CreatePlugin(new PluginConfiguration
            {
                Logger = new ConsoleLogger(),
                ApplicationServiceProvider = services,
                ConfigurationRoot = args.Length > 0 ? args[0] : Path.Combine(beside, "config"),
                PluginRoot = beside,
                ResourceRoots = { args.Length > 1 ? args[1] : Path.Combine(beside, "resources") }
            });
            creator.RegisterServices(registered);
            // The plugin object is also cast to PolytecNirDevice and IPlotCollectorAttachment, so
            // it must implement all three types or a cast throws.
            var device = (Device)plugin;
            device.WarningOccurred += PrintWarning;
            device.ErrorOccurred += PrintError;

            var gage = new GrainGage();
            var triggerGate = (GateActuator)gage.Actuators.Single(a => a.Name == "1.4");
            triggerGate.Opened += (s, e) => File.WriteAllText(Path.Combine(((PolytecNirDevice)plugin).PolytecPredOnlineConfigFolder, "trigger"), string.Empty);

            // An exception from Enable is only printed; the IsEnabled check that follows decides
            // whether to exit with code 1.
            try
            {
                plugin.Enable();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
            }
            if (!plugin.IsEnabled)
            {
                Console.WriteLine("The plugin could not be enabled");
                return 1;
            }
            var attachment = (IPlotCollectorAttachment)plugin;
            gage.Attach(attachment);
            registered.GetService<IHarvestSetup>().ConfigureHarvest(null, new HarvestSetupPayload(), message => Console.WriteLine("Harvest setup: " + message));

            for (int range = 1; range <= 2; range++)
            {
                for (int row = 1; row <= 2; row++)
                {
                    // The data position is set before each RunPlot so it names the plot being run.
                    attachment.DataPosition = new DataPosition { DisplayRange = range.ToString(), DisplayRow = row.ToString() };
                    // The third argument uses double division, so range 2, row 1 gives 4.0 + 2 +
                    // 0.1 = 6.1.
                    var values = gage.RunPlot(range, row, 4.0 + range + row / 10.0);
                    // Each data source's value is looked up by its Name.
                    Console.WriteLine($"Plot {range},{row}: " + string.Join(", ", device.DataSources.Select(p => $"{ReservedTraits.Translate(p)} {values[p.Name]}")));
                }
            }

            registered.GetService<ISettingPanelProvider>().SettingsProvider.SaveSettings();
            plugin.Disable();
            creator.DestroyPlugin();
            device.WarningOccurred -= PrintWarning;
            device.ErrorOccurred -= PrintError;
            return 0;
        }

        private static void PrintWarning(object sender, WarningEventArgs e)
        {
            Console.WriteLine("WARNING: " + e.Message);
        }

        private static void PrintError(object sender, ELBELIA.Devices.ErrorEventArgs e)
        {
            Console.WriteLine("ERROR: " + e.Message);
        }
    }
}
