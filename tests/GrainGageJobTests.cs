/*
 * Checks how a grain gage attached to the plugin finds and configures its trigger actuator, and
 * how harvest setup, plot runs, function keys and navigation turn into logistics files and trigger
 * signals that a running IRIS program answers. WiredGage hooks the IRIS trigger file to a gate
 * actuator's Opened event, so each opening of that gate becomes one scan. The assertions read the
 * program's console lines, such as "took name: lines" after it deletes a logistics file and
 * "scanned id: name=value ..." after a scan, through Iris.Output and Iris.WaitFor. Tests that need
 * no scans attach a plain GrainGage and inspect its actuators and the host's warnings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Commands;
using ELBELIA.Devices.HM800.Modules.Actuators;
using ELBELIA.Hardware;
using ELBELIA.Mirus.Attachments.PolytecNIR;
using Xunit;

namespace PolytecNir.Tests
{
    public class GrainGageJobTests
    {
        /// <summary>The HM800 with the analyser's trigger cable on gate 1.4 (the default port "4").</summary>
        private static GrainGage WiredGage(Host host, Iris iris)
        {
            // Actuators[3] is the gate that the summary names 1.4; the cast needs a GateActuator
            // because only that type raises Opened.
            var gage = new GrainGage();
            iris.WireTo((GateActuator)gage.Actuators[3]);
            gage.Attach(host.Device);
            return gage;
        }

        /// <summary>
        /// The port can be given as a dotted gate.actuator name, a bare number or a display name,
        /// and each form must resolve to the same actuator name; a port that matches nothing gives
        /// no actuator and exactly one warning naming that port.
        /// </summary>
        [Theory]
        [InlineData("1.4", "1.4")]
        [InlineData("12", "2.4")]
        [InlineData("Gate 2 Actuator 1", "2.1")]
        [InlineData("Gate 9", null)]
        public void AttachFindsTheTriggerActuatorAndSetsItsOpenTimeToTheSampleTime(string port, string actuator)
        {
            using (var host = new Host())
            {
                host.Load(new PolytechDeviceSettings { TriggerActuatorPort = port, SampleTime = 1500 });
                var gage = new GrainGage();

                gage.Attach(host.Device);

                // The sample time is written into the trigger actuator's open time, so 1500 marks
                // the trigger; SingleOrDefault also fails the test if more than one actuator got
                // it.
                Assert.Equal(actuator, gage.Actuators.Cast<GateActuator>().SingleOrDefault(a => a.OpenStateTime == 1500)?.Name);
                Assert.Equal(actuator == null ? 1 : 0, host.Warnings.Count(w => w.StartsWith($"Failed to find trigger actuator '{port}'")));
            }
        }

        /// <summary>
        /// Implements only IActuator, whose open time is read-only, unlike GateActuator's settable
        /// OpenStateTime, so the plugin has no way to apply a sample time to it.
        /// </summary>
        private class PlainActuator : IActuator
        {
            public string Name => "0.1";
            public string DisplayName => "Auxiliary 1";
            public int OpenStateTime => 400;
            public int OpenTransitionTime => 0;
            public int CloseTransitionTime => 0;
            public int AbsoluteActuatorNumber => 17;
            public int RelativeModuleActuatorNumber => 1;
            /// <summary>
            /// The cycle ends after OpenStateTime, that is after 400 ms.
            /// </summary>
            public CommandResult Cycle(object parameter) => new CommandResult(System.Threading.Tasks.Task.Delay(OpenStateTime));
        }

        [Fact]
        public void AnActuatorWhoseOpenTimeCannotBeSetDropsTheSampleTimeSetting()
        {
            using (var host = new Host())
            {
                host.Load(new PolytechDeviceSettings { TriggerActuatorPort = "0.1" });
                var gage = new GrainGage();
                gage.Actuators.Add(new PlainActuator());

                gage.Attach(host.Device);

                // With such a trigger actuator, the SampleTime setting is removed from the
                // device's settings while TriggerActuatorPort stays, and no warning is raised.
                Assert.DoesNotContain(host.Device.Settings, p => p.Name == "SampleTime");
                Assert.Contains(host.Device.Settings, p => p.Name == "TriggerActuatorPort");
                Assert.Empty(host.Warnings);
            }
        }

        /// <summary>
        /// Harvest setup must start a reference (REF=JA), finish it (REF=NO) and then send setup
        /// logistics, in that order, before a scan; the constituent names of that scan become the
        /// data source names.
        /// </summary>
        [Fact]
        public void HarvestSetupTakesAReferenceAndASetupScanThatNamesTheConstituents()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris);
                WiredGage(host, iris);
                var messages = new System.Collections.Generic.List<string>();

                // Progress messages from the setup go to the list through the callback so the
                // trigger update message can be checked.
                host.PluginServices.GetService<IHarvestSetup>().ConfigureHarvest(null, new HarvestSetupPayload(), messages.Add);

                var taken = iris.Output.Where(l => l.StartsWith("took")).ToList();
                // The IRIS program prints each logistics line as read, then drops the REF key, so
                // REF never stays in the ids that later scans write.
                Assert.Equal("took reference.us: REF=JA", taken[0]);
                Assert.Equal("took finishRef.us: REF=NO", taken[1]);
                Assert.StartsWith("took setup.us: ID_REC=Mirus", taken[2]);
                Assert.StartsWith("scanned Mirus", iris.WaitFor("scanned"));
                // The names match the first scan in Iris.Samples, the one served for the first
                // trigger.
                Assert.Equal(new[] { "Protein", "Moisture" }, device.DataSources.Select(ReservedTraits.Translate));
                Assert.Contains("Updated trigger actuator to '1.4'", messages);
                Assert.Empty(host.Errors);
            }
        }

        /// <summary>
        /// Every sample trigger but External should make the plugin fire the wired gate once for
        /// the plot, giving one scan of plot 1,1 and its Protein value 12.31; with External the
        /// plugin fires nothing, no scan happens and the value is 0.0.
        /// </summary>
        [Theory]
        [InlineData(SampleTrigger.PlotEvac, CollectionMode.Normal, 1)]
        [InlineData(SampleTrigger.FlushStart, CollectionMode.Normal, 1)]
        [InlineData(SampleTrigger.FlushStart, CollectionMode.PreMature, 1)]
        [InlineData(SampleTrigger.EnterPress, CollectionMode.Normal, 1)]
        [InlineData(SampleTrigger.External, CollectionMode.Normal, 0)]
        public void APlotTriggersOneScanPerItsSampleTrigger(SampleTrigger trigger, CollectionMode mode, int scans)
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris, trigger: trigger, processDataDelay: trigger == SampleTrigger.External ? 300 : 7500);
                var gage = WiredGage(host, iris);
                gage.CollectionMode = mode;
                device.DataPosition = new DataPosition { DisplayRange = "1", DisplayRow = "1" };

                // The Enter press comes before the plot run in every case, yet one scan is
                // expected at most, so for EnterPress the press and the run together must fire the
                // trigger only once.
                device.HandleEnterPress();
                var values = gage.RunPlot(1, 1, 5.2);
                // The IRIS program polls every 20 ms, so this pause lets a trigger written late in
                // the run show up as a scan before counting.
                Thread.Sleep(300);

                // The program unquotes ID_REC before printing, so the logistics value "1,1" shows
                // as 1,1 here.
                Assert.Equal(scans, iris.Output.Count(l => l.StartsWith("scanned 1,1")));
                Assert.Equal(scans == 1 ? 12.31 : 0.0, values["nirPropertyValue1"]);
            }
        }

        /// <summary>
        /// F3 must set the trigger gate's open time back to the sample time (default 1000,
        /// overwriting the 200 set here) and cycle it once, which gives a scan; F5 must write a
        /// reference request, and each key raises one warning in this order.
        /// </summary>
        [Fact]
        public void F3CyclesTheTriggerWithTheSampleTimeAndF5RequestsAReference()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris);
                var gate = (GateActuator)WiredGage(host, iris).Actuators[3];
                gate.OpenStateTime = 200;

                device.HandleKeyPress(Key.F3, ModifierKeys.None);
                device.HandleKeyPress(Key.F5, ModifierKeys.None);

                Assert.Equal(1000, gate.OpenStateTime);
                iris.WaitFor("scanned");
                Assert.Equal("took reference.us: REF=JA", iris.WaitFor("took"));
                Assert.Equal(new[] { "F3 - Manual Sample Trigger", "F5 - Requesting manual reference measurement" }, host.Warnings);
            }
        }

        /// <summary>
        /// With a four-range map, moving to range 3 and then to 4 starts no reference; the repeated
        /// MoveTo(4) does, with a start and a finish; the later moves to 3 and 1 come within five
        /// minutes of it and must add none, so the count stays at two.
        /// </summary>
        [Fact]
        public void AReferenceIsTakenWhenAPassEndsAndNotAgainWithinFiveMinutes()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                ((MapStorageAccess)host.Services.GetService<IMapStorageAccess>()).MapContext.Ranges = 4;
                host.Enable(iris);

                host.Navigator.MoveTo(3);
                host.Navigator.MoveTo(4);
                // Gives the program time to take any logistics file, so the absence of "took"
                // lines is not just a late poll.
                Thread.Sleep(300);
                Assert.DoesNotContain(iris.Output, l => l.StartsWith("took"));

                host.Navigator.MoveTo(4);
                Assert.Equal("took reference.us: REF=JA", iris.WaitFor("took"));
                Assert.Equal("took finishRef.us: REF=NO", iris.WaitFor("took", 2));

                host.Navigator.MoveTo(3);
                host.Navigator.MoveTo(1);
                host.Navigator.MoveTo(1);
                Thread.Sleep(300);
                Assert.Equal(2, iris.Output.Count(l => l.StartsWith("took")));
            }
        }
    }
}
