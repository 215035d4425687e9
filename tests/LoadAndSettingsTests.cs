/*
 * Loads the plugin through Host without starting the IRIS program and checks its defaults, the
 * services it registers, where it finds its logo, how saved settings come back on the next load,
 * range checks, and the pick lists that turn display strings into setting values and back.
 */
using System;
using System.IO;
using System.Linq;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.HM800.Modules.Actuators;
using ELBELIA.Hardware;
using ELBELIA.Mirus.Attachments.PolytecNIR;
using Xunit;

namespace PolytecNir.Tests
{
    public class LoadAndSettingsTests
    {
        [Fact]
        public void LoadsWithDefaultsRegistersServicesAndFindsLogo()
        {
            using (var host = new Host())
            {
                var device = host.Load();

                // These defaults come from a load with no cfg in the config folder.
                Assert.Equal(1, device.ConstituentsCount);
                Assert.Equal("4", device.TriggerActuatorPort);
                Assert.Equal(1000, device.SampleTime);
                Assert.Equal(7500, device.PolytecProcessDataDelay);
                Assert.Equal("PolyTechLogo.png", Path.GetFileName(device.ImagePath));
                Assert.True(File.Exists(device.ImagePath));

                var panel = host.PluginServices.GetService<ISettingPanelProvider>();
                Assert.Same(device, panel.SettingsProvider);
                Assert.Equal(device.ImagePath, panel.ImagePath);
                Assert.Same(device, host.PluginServices.GetService<ICollectionAware>());
                Assert.Same(device, host.PluginServices.GetService<IDiagnosticsProvider>());
                Assert.Same(device, host.PluginServices.GetService<IKeyHandler>());
                Assert.IsType<PolytecHarvestSetup>(host.PluginServices.GetService<IHarvestSetup>());
            }
        }

        [Fact]
        public void LogoInAResourceRootComesFirst()
        {
            using (var host = new Host())
            {
                var resources = Path.Combine(host.Folder, "resources");
                Directory.CreateDirectory(resources);
                // Only the file's presence matters; a logo in a resource root must be preferred to
                // the one in the plugin folder.
                File.WriteAllBytes(Path.Combine(resources, "PolyTechLogo.png"), new byte[] { 1 });

                Assert.Equal(Path.Combine(resources, "PolyTechLogo.png"), host.Load().ImagePath);
            }
        }

        [Fact]
        public void SavedSettingsWriteTheCfgThatTheNextLoadReads()
        {
            using (var host = new Host())
            {
                host.Load();
                var panel = host.PluginServices.GetService<ISettingPanelProvider>();
                int changes = 0;
                panel.SettingsChanged += (s, e) => changes++;

                host.Setting("ConstituentsCount").Value = 3;
                host.Setting("SampleTrigger").Value = SampleTrigger.PlotEvac;
                host.Setting("TriggerActuatorPort").Value = "2.3";
                host.Setting("SampleTime").Value = 1500;
                panel.SettingsProvider.SaveSettings();

                // Each of the four setting changes raises one SettingsChanged event.
                Assert.Equal(4, changes);
                Assert.True(File.Exists(Path.Combine(host.ConfigurationRoot, "PolytechNirDeviceSettings.cfg")));
                // The data sources follow the new ConstituentsCount of 3.
                Assert.Equal(3, host.Device.DataSources.Count);
                host.Creator.DestroyPlugin();

                // This reload passes no settings, so all four values must come from the cfg just
                // saved.
                var device = host.Load();
                Assert.Equal(3, device.ConstituentsCount);
                Assert.Equal(SampleTrigger.PlotEvac, device.SampleTrigger);
                Assert.Equal("2.3", device.TriggerActuatorPort);
                Assert.Equal(1500, device.SampleTime);
            }
        }

        [Fact]
        public void AnOutOfRangeConstituentsCountIsRefused()
        {
            using (var host = new Host())
            {
                host.Load();

                // 21 is refused with an exception and the count keeps its default of 1.
                Assert.Throws<ArgumentOutOfRangeException>(() => host.Setting("ConstituentsCount").Value = 21);
                Assert.Equal(1, host.Device.ConstituentsCount);
            }
        }

        [Fact]
        public void SampleTriggerPickListMapsDisplayNamesToValuesAndBack()
        {
            using (var host = new Host())
            {
                host.Load();
                var pickList = host.Setting("SampleTrigger").ValueMetadata.PickList;

                // The list shows display names; GetValueFromString accepts a display name or the
                // enum name ("EnterPress"), and the int for each entry is its position, so Plot
                // Evac is 3 and Enter Press 2.
                Assert.Equal(new[] { "External (Conditional Action)", "Flush Start", "Enter Press", "Plot Evac" }, pickList.PickListValues);
                Assert.Equal(SampleTrigger.FlushStart, pickList.GetValueFromString("Flush Start"));
                Assert.Equal(SampleTrigger.EnterPress, pickList.GetValueFromString("EnterPress"));
                Assert.Equal("Plot Evac", pickList.GetValueAsString(SampleTrigger.PlotEvac, default(ELBELIA.Devices.DeviceProperties.Units)));
                Assert.Equal(3, pickList.GetValueAsInt("Plot Evac"));
                Assert.Equal(SampleTrigger.EnterPress, pickList.GetValueFromInt(2));
            }
        }

        [Fact]
        public void TriggerPortPickListListsTheGageActuatorsOrTheModules()
        {
            using (var host = new Host())
            {
                var device = host.Load();
                var pickList = host.Setting("TriggerActuatorPort").ValueMetadata.PickList;

                // Without a gage the list is built from modules: 22 entries, ending with "0.5".
                Assert.Equal(22, pickList.PickListValues.Count);
                Assert.Equal("0.5", pickList.PickListValues.Last());
                Assert.Equal(11, pickList.GetValueAsInt("2.3"));

                var gage = new GrainGage();
                gage.Attach(device);
                // Once a gage is attached, the list is "none" followed by the gage's actuator
                // names.
                Assert.Equal(new[] { "none" }.Concat(gage.Actuators.Select(a => a.Name)), pickList.PickListValues);
                // The int is an actuator number, not a list position: "2.3" gives 11 and "2.4" 12,
                // the same number that the port "12" resolves to 2.4 in the grain gage attach
                // test.
                Assert.Equal(12, pickList.GetValueAsInt("Gate 2 Actuator 4"));
                Assert.Equal("2.4", pickList.GetValueFromInt(12));

                // Auxiliary actuators after the gate modules are numbered on from 17, as in the module list.
                foreach (var number in Enumerable.Range(1, 5)) gage.Actuators.Add(new GateActuator(0, number));
                // With five auxiliary actuators added after the gage's own, number 17 is the first
                // of them, "0.1".
                Assert.Equal("0.1", pickList.GetValueFromInt(17));
            }
        }
    }
}
