/*
 * Checks the enabled plugin against a running IRIS program. Enable must find PredOnline.ini in a
 * configured folder, in a vendor folder under local application data, or in the home IRIS folder
 * after starting the program from an install found through a registry uninstall key, and must
 * report ini values it does not accept. Setting the data position writes plot logistics that the
 * program takes, and a plot run reads the scan from the result file or, after a failed read and a
 * retry, from the result table. ScanPlotOneOne gives later assertions the first scan of
 * Iris.Samples.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Hardware;
using ELBELIA.Mirus.Attachments.PolytecNIR;
using Microsoft.Win32;
using Xunit;

namespace PolytecNir.Tests
{
    public class NirJobTests
    {
        /// <summary>Attaches a grain gage, sets the position to plot 1,1 and has HOP scan it (an external trigger).</summary>
        private static GrainGage ScanPlotOneOne(PolytecNirDevice device, Iris iris)
        {
            // The gage is attached before the position is set and the trigger written; in each
            // poll the program takes logistics files before it checks the trigger, so a plot.us
            // already written for 1,1 gives that scan ID_REC 1,1.
            var gage = new GrainGage();
            gage.Attach(device);
            device.DataPosition = new DataPosition { DisplayRange = "1", DisplayRow = "1" };
            iris.Trigger();
            iris.WaitFor("scanned");
            return gage;
        }

        [Fact]
        public void EnableReadsPredOnlineInTheConfiguredFolderAndRegistersTheDataSources()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                // Three configured constituents give three data sources, though the sample scans
                // have only two.
                var device = host.Enable(iris, constituents: 3);

                Assert.True(device.IsEnabled);
                // These paths and separators are the defaults the program wrote into its ini under
                // its own folder.
                Assert.Equal(Path.Combine(iris.Folder, "logistic"), device.LogisticsFileDirectory);
                Assert.Equal(Path.Combine(iris.Folder, "results", "PSSResults.txt"), device.PSSResultFilepath);
                Assert.Equal(Path.Combine(iris.Folder, "tables"), device.PolytecResultTablePath);
                Assert.Equal(".", device.PolytecDecimalSeperator);
                Assert.Equal(",", device.PolytecListSeparator);
                Assert.Equal(new[] { "nirPropertyValue1", "nirPropertyValue2", "nirPropertyValue3" }, device.DataSources.Select(p => p.Name));
                Assert.Empty(host.Errors);
                Assert.Empty(host.Warnings);

                // Disable removes all data sources.
                device.Disable();
                Assert.Empty(device.DataSources);
            }
        }

        [Fact]
        public void EnableFindsPredOnlineInTheHopFolderAmongItsSiblingsUnderLocalAppData()
        {
            var vendor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Polytec");
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                // A second vendor subfolder sits next to the expected one, so the search must
                // choose by folder name and not take the first it sees.
                Directory.CreateDirectory(Path.Combine(vendor, "Other"));
                Directory.CreateDirectory(Path.Combine(vendor, "PSS-S-HOP"));
                File.Copy(iris.Ini, Path.Combine(vendor, "PSS-S-HOP", "PredOnline.ini"));
                try
                {
                    // Loaded without settings, so no folder is configured and the plugin must
                    // search for the ini.
                    host.Load().Enable();

                    Assert.Equal(Path.Combine(vendor, "PSS-S-HOP"), host.Device.PolytecPredOnlineConfigFolder);
                    Assert.Equal(Path.Combine(iris.Folder, "logistic"), host.Device.LogisticsFileDirectory);
                }
                finally
                {
                    Directory.Delete(vendor, true);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EnableStartsHopFromItsInstalledPlaceAndFindsPredOnlineInHomeIris(bool hopStarts)
        {
            // The user's real home IRIS folder is used, so it is deleted in finally; tests run one
            // at a time because of this.
            var homeIris = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IRIS");
            var workingDirectory = Environment.CurrentDirectory;
            using (var host = new Host())
            {
                // Starting and stopping the program once writes the default ini and its folders
                // into the home IRIS folder, since the program writes the ini only when none
                // exists.
                new Iris(homeIris).Dispose();
                var installed = Path.Combine(host.Folder, "Polytec", "PSS-S-HOP");
                Directory.CreateDirectory(installed);
                if (hopStarts)
                {
                    foreach (var file in Directory.GetFiles(Iris.LauncherFolder))
                    {
                        // The built files are copied into the install folder, with the file named
                        // IRIS given the name IRIS.exe.
                        File.Copy(file, Path.Combine(installed, Path.GetFileName(file) == "IRIS" ? "IRIS.exe" : Path.GetFileName(file)));
                    }
                }
                else
                {
                    // A text file under the same name, so starting it cannot succeed.
                    File.WriteAllText(Path.Combine(installed, "IRIS.exe"), "not a program");
                }
                // Mono reads the registry's folder once a process: one for all the tests.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetDirectoryName(homeIris), "registry"));
                // The uninstall key carries only a DisplayName, which the plugin must match to
                // take this install.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PolytecHop"))
                {
                    key.SetValue("DisplayName", "Polytec PSS-S-HOP");
                }
                // The working directory is process-wide, so it is restored in finally.
                Environment.CurrentDirectory = host.Folder;
                try
                {
                    var device = host.Load();
                    device.Enable();
                    if (!hopStarts)
                    {
                        // HOP could not be started and the user did not retry: the collection setup warns.
                        device.SetupForCollect();
                        // The device stays enabled even though the program did not start.
                        Assert.True(device.IsEnabled);
                        Assert.Contains("Polytec HOP software may not be running", host.Warnings);
                        return;
                    }

                    Assert.Single(Process.GetProcessesByName("IRIS"));
                    Assert.Equal(Path.Combine(homeIris, "logistic"), device.LogisticsFileDirectory);
                    // One data source, the default constituent count.
                    Assert.Single(device.DataSources);
                }
                finally
                {
                    Environment.CurrentDirectory = workingDirectory;
                    // The program the plugin started has no Iris object to dispose it, so every
                    // process with that name is stopped here.
                    foreach (var process in Process.GetProcessesByName("IRIS")) Iris.Stop(process.Id);
                    Directory.Delete(homeIris, true);
                }
            }
        }

        /// <summary>
        /// Each case changes one line of the program's default ini, and exactly one error or
        /// warning must contain the expected text.
        /// </summary>
        [Theory]
        [InlineData("ListSep=,", "ListSep= ", "list separator is set to BLANK")]
        [InlineData("ListSep=,", "ListSep=;", "Mirus recommends ','")]
        [InlineData("ImmediatelyReadAscii=1", "ImmediatelyReadAscii=0", "FIFO mode is enabled")]
        [InlineData("AsciiAuto=1", "AsciiAuto=0", "Always read logicstic file is disabled")]
        public void EnableReportsAnIniThatMirusDoesNotRecommend(string line, string replacement, string report)
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                // The program read its ini at startup, so this edit changes only what the plugin
                // reads, not how the program writes results.
                File.WriteAllText(iris.Ini, File.ReadAllText(iris.Ini).Replace(line, replacement));

                host.Enable(iris);

                Assert.Single(host.Errors.Concat(host.Warnings), message => message.Contains(report));
            }
        }

        [Fact]
        public void DataPositionWritesPlotLogisticsThatHopTakes()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris);

                device.DataPosition = new DataPosition { DisplayRange = "1", DisplayRow = "2", Id1 = "A", Id2 = "Plot 12" };
                // Id2 becomes ID_SERIES; ID_REC is quoted because it holds a comma, and the
                // program prints the raw line, so the quotes show; the map name "Test Map" appears
                // without its space.
                Assert.Equal("took plot.us: ID_REC=\"1,2\" ID_SERIES=Plot 12 CPFNAME=TestMap CSVNAME=TestMap", iris.WaitFor("took plot.us"));

                device.DataPosition = new DataPosition { DisplayRange = "2", DisplayRow = "1" };
                // Without Id2, ID_SERIES is range and row joined by an underscore, here 2_1.
                Assert.Equal("took plot.us: ID_REC=\"2,1\" ID_SERIES=2_1 CPFNAME=TestMap CSVNAME=TestMap", iris.WaitFor("took plot.us", 2));
                // The program deleted both logistics files after reading them.
                Assert.Empty(Directory.GetFiles(device.LogisticsFileDirectory));
                Assert.Empty(host.Warnings);
            }
        }

        [Fact]
        public void PlotValuesComeFromTheScanResults()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris);
                var gage = ScanPlotOneOne(device, iris);

                var values = gage.RunPlot(1, 1, 5.2);

                // The values are those of the first scan in Iris.Samples: Protein 12.31 and
                // Moisture 13.42.
                Assert.Equal(12.31, values["nirPropertyValue1"]);
                Assert.Equal(13.42, values["nirPropertyValue2"]);
                // DataSources[1] is the second constituent, so its dependencies carry Moisture's
                // U, H and S.
                var dependencies = device.DataSources[1].Dependencies.ToDictionary(p => p.Name, p => p.Value);
                Assert.Equal("Moisture", dependencies["nirPropertyName2"]);
                Assert.Equal(0.51, dependencies["nirPropertyU2"]);
                Assert.Equal(0.33, dependencies["nirPropertyH2"]);
                Assert.Equal(0.92, dependencies["nirPropertyS2"]);
                Assert.Equal("1,1", dependencies["nirPropertyIdRec"]);
                // 38 of 40 spectra were good: 100 * 38 / 40 = 95.
                Assert.Equal(95, dependencies["nirPropertyNumSpecOkPercent"]);
                // The program writes the result file but never removes it, so after the plot run
                // it is gone only because the plugin deleted it.
                Assert.False(File.Exists(device.PSSResultFilepath));
                Assert.Empty(host.Warnings);
                Assert.Empty(host.Errors);
            }
        }

        [Fact]
        public void ResultsWarnOfAnotherPlotsIdOrMoreConstituentsThanConfigured()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris, constituents: 1);
                var gage = ScanPlotOneOne(device, iris);
                // Moving to 1,2 writes new logistics but triggers no scan, so the only result
                // still carries ID_REC 1,1.
                device.DataPosition = new DataPosition { DisplayRange = "1", DisplayRow = "2" };

                var values = gage.RunPlot(1, 2, 5.2);

                Assert.Equal(12.31, values["nirPropertyValue1"]);
                Assert.Contains(host.Warnings, w => w.Contains("'1,1' did not match the expected plot number '1,2'"));
                // One constituent is configured but the scan has two, which must give a second
                // warning while the first value still comes through.
                Assert.Contains(host.Warnings, w => w.Contains("appears to produce 2 constituents"));
            }
        }

        [Fact]
        public void WhenPssResultsIsMissingARetryReadsTheResultTable()
        {
            using (var host = new Host())
            using (var iris = new Iris(Path.Combine(host.Folder, "iris")))
            {
                var device = host.Enable(iris, processDataDelay: 300);
                var gage = ScanPlotOneOne(device, iris);
                // With the result file gone the first read fails; one retry is allowed, and that
                // read must take the values from the result table, where the program appended the
                // same scan.
                File.Delete(device.PSSResultFilepath);
                host.RetriesOnError = 1;

                var values = gage.RunPlot(1, 1, 5.2);

                Assert.Single(host.Errors, e => e.StartsWith("Expected data file from Polytec PSS-S-Hop software not found"));
                Assert.Equal(12.31, values["nirPropertyValue1"]);
                Assert.Equal(13.42, values["nirPropertyValue2"]);
                Assert.Equal("1,1", device.DataSources[0].Dependencies.Single(p => p.Name == "nirPropertyIdRec").Value);
            }
        }
    }
}
