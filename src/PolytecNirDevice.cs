/*
 * Connects an NIR spectrometer to a plot collector by exchanging files with the spectrometer's
 * external analysis application. It writes small .us logistics files that the application reads
 * and deletes, pulses a trigger actuator to take a sample, and parses the result text file or CSV
 * table that comes back. Enabling reads the application's PredOnline.ini, starts two folder
 * watchers and registers the constituent data sources. During collection the collector hooks find
 * each plot's final cycle and trigger a sample on a background task, while GetPlotValue and
 * GetCycleValue wait on _sampleEvent, read the results and publish them into properties. All
 * logistics writes share one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.Commands;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Scripting;
using ELBELIA.Hardware;
using ELBELIA.Plugins;
using JS.Common.Csv;
using JS.Common.Units;
using Microsoft.Win32;
using ErrorEventArgs = ELBELIA.Devices.ErrorEventArgs;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    /// <summary>
    /// Implements the collector attachment through the hook methods below. PostScriptHook,
    /// PreScriptHook, SetDataPath, CompleteCycle, CompletePlot and PostCycleHook have empty bodies,
    /// so only the pre-cycle, pre-plot and post-plot hooks, the key handlers and the value getters
    /// take part in collection.
    /// </summary>
    public class PolytecNirDevice : Device, IPlotCollectorAttachment
    {
        /// <summary>
        /// Read once per instance from the product version of the executing assembly's file.
        /// EnableDevice logs it and raises a one-time warning when it contains "alpha", "beta" or
        /// "dev".
        /// </summary>
        public override string Version { get; } = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

        /// <summary>
        /// Null when the single-argument constructor is used. In that case no navigator
        /// subscription is made and map storage cannot be resolved, so plot logistics files are
        /// written without CPFNAME and CSVNAME lines.
        /// </summary>
        private readonly IApplicationServiceProvider _services;
        #region Private Member Variables
        /// <summary>
        /// Starts signalled so that RetrieveNIRPlotData does not block when no sample is in flight.
        /// TriggerSample resets it on entry and sets it in its finally block, so a reader waits
        /// until the actuator cycle, and any awaited data read, is over.
        /// </summary>
        private readonly ManualResetEvent _sampleEvent = new ManualResetEvent(true);
        /// <summary>
        /// The "nirProperty..." names are prefixes. The per-constituent ones get the constituent
        /// number appended, for example nirPropertyValue3 or nirPropertyU3. The timestamp, ID, name
        /// and spectrum-count names are used as-is for properties shared by every constituent.
        /// </summary>
        [Localizable(false)]
        private const string NirDataSourceValuePropertyName = "nirPropertyValue";
        [Localizable(false)]
        private const string NirDependancyNamePropertyName = "nirPropertyName";
        [Localizable(false)]
        private const string NirDependancyUPropertyName = "nirPropertyU";
        [Localizable(false)]
        private const string NirDependancyHPropertyName = "nirPropertyH";
        [Localizable(false)]
        private const string NirDependancySPropertyName = "nirPropertyS";
        [Localizable(false)]
        private const string NirDependancyTimestampPropertyName = "nirPropertyTimestamp";
        [Localizable(false)]
        private const string NirDependancyIdRecPropertyName = "nirPropertyIdRec";
        [Localizable(false)]
        private const string NirDependancyIdSeriesPropertyName = "nirPropertyIdSeries";
        [Localizable(false)]
        private const string NirDependancyCalNamePropertyName = "nirPropertyCalName";
        [Localizable(false)]
        private const string NirDependancyApplicationNamePropertyName = "nirPropertyApplicationName";
        [Localizable(false)]
        private const string NirDependancyCpfNamePropertyName = "nirPropertyCpfName";
        [Localizable(false)]
        private const string NirDependancyNumSpecPropertyName = "nirPropertyNumSpec";
        [Localizable(false)]
        private const string NirDependancyNumSpecOkPropertyName = "nirPropertyNumSpecOk";
        [Localizable(false)]
        private const string NirDependancyNumSpecOkPercentPropertyName = "nirPropertyNumSpecOkPercent";
        /// <summary>
        /// Names of the user-editable settings registered in RegisterSettings. The public
        /// properties of the same names read and write their values through these keys.
        /// </summary>
        [Localizable(false)]
        private const string NirNumConstituentsPropertyName = "ConstituentsCount";
        [Localizable(false)]
        private const string NirStartDelayTimePropertyName = "StartDelayTime";
        [Localizable(false)]
        private const string NirPolytecActuatorPortPropertyName = "TriggerActuatorPort";
        [Localizable(false)]
        private const string NirPolytecSampleTimePropertyName = "SampleTime";
        /// <summary>
        /// Configuration file of the analysis application, looked up inside
        /// PolytecPredOnlineConfigFolder. Its key=value lines supply the folder and separator
        /// settings used by the rest of this class.
        /// </summary>
        [Localizable(false)]
        private const string PredOnlineFileName = "PredOnline.ini";
        [Localizable(false)]
        private const string NirPolytecProcessDataTimePropertyName = "PolytecProcessDataDelay";
        
        /// <summary>
        /// Logistics file written whenever the plot position changes. The .us extension matters
        /// because the input watcher filters on *.us and WriteLogisticsFile logs an error for other
        /// extensions.
        /// </summary>
        private const string PlotInputLogisticsFileName = "plot.us";

        /// <summary>
        /// Backs the Trigger Port setting. UpdateTriggerActuator also uses it to turn the selected
        /// entry into an absolute actuator number when a direct name or number match fails.
        /// </summary>
        private readonly ActuatorPickList _actuatorPortsPickList;
        /// <summary>
        /// Holds the 20 value properties created in the constructor, in constituent order, so index
        /// 0 is constituent 1. Only the first ConstituentsCount entries are registered as data
        /// sources, while all of them are unregistered.
        /// </summary>
        private readonly IList<DeviceProperty> _constituentDataSourceProperties;
        /// <summary>
        /// Signalled by the output watcher when any .txt file in the result folder is created or
        /// changed. It is reset only at the start of WriteLogisticsFile, so
        /// AwaitAndReadPolytecDataFile waits for a result that arrives after the latest logistics
        /// write.
        /// </summary>
        private readonly ManualResetEvent _fileWatcherFileCreatedEvent;
        /// <summary>
        /// Serialises logistics file writes and reference requests. C# lock is re-entrant on one
        /// thread, so RequestReferenceMeasurement can call WriteLogisticsFile while already holding
        /// it.
        /// </summary>
        private readonly object _logisticsFileLock = new object();
        
        private DeviceProperty _applicationProperty;
        private DeviceProperty _calNameProperty;
        private DeviceProperty _cpfNameProperty;
        private FileSystemWatcher _outputFileWatcher;

        /// <summary>
        /// Set by TriggerPlotSample and cleared in PostPlotHook. This lets at most one plot sample
        /// start per plot, whichever trigger fires first.
        /// </summary>
        private bool _nirPlotTriggered;
        private DeviceProperty _idRecProperty;
        private DeviceProperty _idSeriesProperty;
        private DeviceProperty _numSpecOkPercentProperty;
        private DeviceProperty _numSpecOkProperty;
        private DeviceProperty _numSpecProperty;
        private Process _polytecProcess;
        /// <summary>
        /// True once constituent names from a results file have been applied as property metadata.
        /// InitializePolytecNIR and DisableDevice clear it so that the next parsed file renames the
        /// properties again.
        /// </summary>
        private Boolean _propertyNamesOverridden;
        private DeviceProperty _timeStampProperty;
        private IActuator _triggerActuator;
        private DataPosition _dataPosition;
        private IMapStorageAccess _storageAccess;
        /// <summary>
        /// Content of the last logistics write. WriteLogisticsFile compares against it to skip or
        /// delay an identical rewrite.
        /// </summary>
        private string _lastLogisticsContent;
        /// <summary>
        /// Timestamp column of the previous results file. A repeat of the same value means the
        /// application did not produce a new result.
        /// </summary>
        private string _lastTimeStampRead;
        /// <summary>
        /// Cleared in PrePlotHook and set by the first value request of a plot. This limits the
        /// results read to one per plot.
        /// </summary>
        private bool _plotDataRetrieved;
        private FileSystemWatcher _inputFileWatcher;
        /// <summary>
        /// Set by PreCycleHook when the flush count reaches the gauge's flush total, or when the
        /// collection mode is PreMature. It gates plot triggering and cycle values, and
        /// PostPlotHook clears it.
        /// </summary>
        private bool _finalCycle;
        /// <summary>
        /// Counts consecutive flush cycles of the current plot. A non-flush cycle or PrePlotHook
        /// resets it to zero.
        /// </summary>
        private int _flushesStarted;
        private bool _warningShown;

        /// <summary>
        /// Maps a value property key such as nirPropertyValue2 to the latest parsed data for that
        /// constituent. WhenDevicePropertyTranslationOccurs uses the data's Name as the display
        /// name. InitializePolytecNIR treats a non-empty map as names already learned, and
        /// DisableDevice clears it.
        /// </summary>
        private readonly Dictionary<string, PolytechData> _propertyNameMap = new Dictionary<string, PolytechData>();
        /// <summary>
        /// Measures time since the last full InitializePolytecNIR. A repeat call within 3 s is
        /// ignored, and within 2 minutes the setup sample may be skipped.
        /// </summary>
        private readonly Stopwatch _setupTimer = new Stopwatch();
        /// <summary>
        /// Restarted after each successful reference request. It drives the 60 s request throttle,
        /// the 5 minute end-of-pass check and the 8 s wait before reading results.
        /// </summary>
        private readonly Stopwatch _lastReference = new Stopwatch();
        /// <summary>
        /// Restarted after each logistics write. WriteLogisticsFile uses it to drop identical
        /// rewrites within one second, and PrePlotHook rewrites the plot file when more than 10 s
        /// have passed.
        /// </summary>
        private readonly Stopwatch _lastLogisticFileWrite = new Stopwatch();
        /// <summary>
        /// Settings group shared by every setting. ValidateActuatorSettings passes it when it
        /// unregisters the sample time setting.
        /// </summary>
        private DevicePropertyGrouping _nirGrouping;

        #endregion
     

        #region Constructor
        /// <summary>
        /// Creates the device without an application service provider. The navigator subscription
        /// and the map storage lookup are then skipped.
        /// </summary>
        public PolytecNirDevice(IDeviceLogger logger) : this(logger, null)
        {

        }

        /// <summary>
        /// Registration order matters here. The shared detail properties must exist before
        /// CreateDatasourceConsitituents makes them dependencies of each of the 20 value
        /// properties. The pick list must exist before RegisterSettings uses it for the Trigger
        /// Port setting.
        /// </summary>
        public PolytecNirDevice(IDeviceLogger deviceLogger, IApplicationServiceProvider services ) : base(deviceLogger)
        {
            _services = services;
            _constituentDataSourceProperties = new List<DeviceProperty>();
            ConstituentData = new List<PolytechData>();
            _actuatorPortsPickList = new ActuatorPickList(this);

            RegisterSettings();
            RegisterIdenticalConstituentProperties();
            CreateDatasourceConsitituents(20);
            _fileWatcherFileCreatedEvent = new ManualResetEvent(false);

            // Hooks the framework's display-name lookup so that value properties show the
            // constituent names read from the results file instead of their nirPropertyValueN
            // keys.
            ReservedTraits.TranslateDeviceProperty += WhenDevicePropertyTranslationOccurs;

            if (_services != null)
            {
                // Starts a reference measurement when the operator finishes a pass. Requires an
                // INavigator service, which the call assumes is registered.
                _services.GetService<INavigator>().CurrentCollectorPieceChanged += WhenCollectorPieceMoves; 
            }
        }

        /// <summary>
        /// Runs on each navigation move while the device is enabled. Both the previous and the
        /// current piece, when present, must have a last collector on range 1 or on the last range
        /// (MapContext.Ranges). Only then is a reference requested, and only if none succeeded
        /// within 5 minutes.
        /// </summary>
        private void WhenCollectorPieceMoves(object sender, CurrentCollectorPieceChangedEventArgs e)
        {
            if (!IsEnabled)    
            {
                return;
            }

            var mapStorageAccess = _services.GetService<IMapStorageAccess>();
            
            var previous = e.Previous;
            if (previous != null)
            {
                // For example, with 12 ranges, a move from range 12 to range 12 continues. A move
                // from range 11 returns here because the previous piece sits in the middle of the
                // map.
                if (previous.LastCollector.Range != mapStorageAccess.MapContext.Ranges && previous.LastCollector.Range != 1)
                {
                    return;
                }
            }
            var current = e.Current;
            if (current != null)
            {
                if (current.LastCollector.Range != mapStorageAccess.MapContext.Ranges && current.LastCollector.Range != 1 )   
                {
                    return;
                }
            }

            // _lastReference only runs after a first successful reference. Until then no time
            // window applies and the request goes ahead.
            if (_lastReference.IsRunning)
            {
                if (_lastReference.Elapsed.TotalMinutes < 5)
                {
                    Logger.InfoFormatted("Last reference sample was made less than to minutes ago. No reference is not required");
                    return;
                }
            }
            Logger.InfoFormatted("Automatic reference sample will be taken since the user has completed a pass");
            // The request awaits completion, which can take several seconds of polling. Running it
            // on the thread pool lets the navigation event return at once. Failures become a
            // warning event and a log entry instead of an exception.
            Task.Run(() =>
            {
                try
                {
                    RequestReferenceMeasurement(true);
                    Logger.Info("Automatic reference sample completed");
                }
                catch (Exception ex)
                {
                    RaiseWarningOccurred(new WarningEventArgs("Failed to request reference measurement at the end of pass"));
                    Logger.Error(ex.Message, ex);
                }
            } );
        }

        public IHMGrainGage GrainGage { get; private set; }
        #endregion

        /// <summary>
        /// Resolves a user-facing name for a device property. The lookup tries the property's own
        /// name first, then the name carried by the event. An unmapped value property keeps the
        /// default name and the whole map is logged to debug.
        /// </summary>
        private void WhenDevicePropertyTranslationOccurs(object sender, DevicePropertyTranslationEventArgs e)
        {
            if (e.DeviceProperty == null)
            {
                return;
            }

            // Keys are the value property keys such as nirPropertyValue3. They are filled in by
            // UpdateDataSourceValues once a results file with names has been parsed.
            if (_propertyNameMap.ContainsKey(e.DeviceProperty.Name))
            {
                e.DisplayName = _propertyNameMap[e.DeviceProperty.Name].Name;
                return;
            }

            if (_propertyNameMap.ContainsKey(e.Name))
            {
                e.DisplayName = _propertyNameMap[e.Name].Name;
                return;
            }

            // Only value properties are reported. Unmapped names of other properties pass through
            // without a log entry.
            if (e.DeviceProperty.Name.Contains(NirDataSourceValuePropertyName))
            {
                Logger.WarnFormatted(
                    "Failed to translated {0} into a user friendly property name. It will default to {1}. There are {2} mapped properties",
                    e.DeviceProperty.Name,
                    e.Name, _propertyNameMap.Count);
                if (_propertyNameMap.Count > 0)
                {
                    foreach (var kvp in _propertyNameMap)
                    {
                        Logger.DebugFormatted("Property {0} -> {1}",kvp.Key, kvp.Value.Name);
                    }
                }
            }

        }

        #region Public Properties
        public override string ImagePath => PluginImage;

        public string PluginImage { get; set; }
        /// <summary>
        /// Stored as a registered setting. TriggerSample and ValidateActuatorSettings copy it into
        /// the trigger actuator's open-state time, and RetrieveNIRPlotData adds it to the wait
        /// limit when no actuator exists.
        /// </summary>
        public int SampleTime
        {
            get { return GetPropertyValue<int>(NirPolytecSampleTimePropertyName); }
            set { SetPropertyValue(NirPolytecSampleTimePropertyName, value); }
        }
        /// <summary>
        /// Working list filled by the two parsers and emptied after each sample or plot read.
        /// TriggerSample logs a warning if it still holds data when a new sample starts.
        /// </summary>
        public IList<PolytechData> ConstituentData { get; }

        public string TriggerActuatorPort
        {
            get { return GetPropertyValue<string>(NirPolytecActuatorPortPropertyName); }
            set { SetPropertyValue(NirPolytecActuatorPortPropertyName, value); }
        }

        /// <summary>
        /// Read and written through the expression-based property overloads, so the setting key is
        /// the property name itself.
        /// </summary>
        public SampleTrigger SampleTrigger
        {
            get { return GetPropertyValue(() => SampleTrigger); }
            set { SetPropertyValue(() => SampleTrigger, value); }
        }
        /// <summary>
        /// The validator limits this to 1–20. That matches the 20 value properties created in the
        /// constructor, so RegisterDataSources can index its list without going out of range.
        /// </summary>
        public int ConstituentsCount
        {
            get { return GetPropertyValue<int>(NirNumConstituentsPropertyName); }
            set { SetPropertyValue(NirNumConstituentsPropertyName, value); }
        }
        public int StartDelayTime
        {
            get { return GetPropertyValue<int>(NirStartDelayTimePropertyName); }
            set { SetPropertyValue(NirStartDelayTimePropertyName, value); }
        }
        /// <summary>
        /// Upper bound, in milliseconds, for waiting on the results file after a sample.
        /// AwaitAndReadPolytecDataFile and RetrieveNIRPlotData both use it.
        /// </summary>
        public int PolytecProcessDataDelay
        {
            get { return GetPropertyValue<int>(NirPolytecProcessDataTimePropertyName); }
            set { SetPropertyValue(NirPolytecProcessDataTimePropertyName, value); }
        }
        /// <summary>
        /// These three are filled by LoadPolytecPredOnlineIniFileSettings from the ListSep, DecSep
        /// and ResultTablePath entries. They stay null until an ini file has been read.
        /// </summary>
        public String PolytecListSeparator { get; set; }
        public String PolytecDecimalSeperator { get; set; }
        public String PolytecResultTablePath { get; set; }

        public string PolytecResultPath { get; set; }
        /// <summary>
        /// Combines PolytecResultPath with PSSResults.txt. When the path is blank only the bare
        /// file name is returned, which then resolves against the process's current directory.
        /// </summary>
        public string PSSResultFilepath
        {
            get
            {
                const string FILENAME = "PSSResults.txt";
                if (String.IsNullOrWhiteSpace(PolytecResultPath))
                {
                    return FILENAME;
                }
                return Path.Combine(PolytecResultPath, FILENAME);
            }
        }

        /// <summary>
        /// Folder holding PredOnline.ini. GetPolytecSettingsFromIni sets it after a successful
        /// search, and later enables reuse it if the folder still exists.
        /// </summary>
        public string PolytecPredOnlineConfigFolder { get; set; }

        /// <summary>
        /// Folder the application reads logistics files from. It comes from the LogisticPath entry,
        /// and InitializePolytecNIR throws when it is blank.
        /// </summary>
        public String LogisticsFileDirectory { get; set; }

        public override string Name => "Polytec NIR";

        /// <summary>
        /// Assigning a new non-null position writes the plot logistics file at once, which can
        /// block for up to about 3 s while waiting for the application to consume it. Setting null,
        /// or the same position again as judged by !=, writes nothing.
        /// </summary>
        public DataPosition DataPosition
        {
            get
            {
                return _dataPosition;
            }
            set
            {
                if (_dataPosition != value)
                {
                    _dataPosition = value;
                    if (value != null)
                    {
                        OnDataPositionUpdated(value);  
                    }
                }
            }
        }

        /// <summary>
        /// Builds and writes the plot.us logistics file for a position. The file has ID_REC from
        /// range and row, ID_SERIES from the first non-blank identifier, and, when map storage is
        /// available, the map name as CPFNAME and CSVNAME.
        /// </summary>
        private void OnDataPositionUpdated(DataPosition value)
        {
            // Storage access is resolved lazily and cached. Without services it stays null, a
            // warning is raised, and the file is still written without the map name lines.
            if (_storageAccess == null)
            {
                if (_services != null)
                {
                    _storageAccess = _services.GetService<IMapStorageAccess>();
                }
                else
                {
                    RaiseWarningOccurred(
                        new WarningEventArgs(
                            "Polytec Logistics file cannot be updated without a map information"
                            )
                        );
                }
            }

            var builder = new StringBuilder();

            // For example, display range "3" and row "7" give ID_REC="3,7" with the quotes
            // included, because FormatForLogisticsFile quotes any field that contains a comma.
            builder.AppendLine("ID_REC=" + CreateRecIdForPlot(value.DisplayRange, value.DisplayRow));
            // The order of preference is Id2, then Id3, then Id1. If Id2 is blank and Id3 is
            // "B12", the series is B12. If all three are blank, range 3 and row 7 give 3_7.
            string series;
            if (!string.IsNullOrWhiteSpace(value.Id2))
            {
                series = value.Id2;
            }
            else if (!string.IsNullOrWhiteSpace(value.Id3))
            {
                series = value.Id3;
            }
            else if (!string.IsNullOrWhiteSpace(value.Id1))
            {
                series = value.Id1;
            }
            else
            {
                series = value.DisplayRange + "_" + value.DisplayRow;
            }
            builder.AppendLine($"ID_SERIES={FormatForLogisticsFile(series)}");

            if (_storageAccess != null)
            {
                // Spaces are removed from the map name, so "North Field" becomes NorthField. This
                // value is not passed through FormatForLogisticsFile.
                string calibrationName = _storageAccess.MapContext.MapName.Replace(" ",string.Empty);
                builder.AppendLine($"CPFNAME={calibrationName}");
                 builder.AppendLine($"CSVNAME={calibrationName}");
            }

            var fileName = PlotInputLogisticsFileName;
            var contents = builder.ToString();

            // WriteLogisticsFile returns false for an unchanged file that still exists, a failed
            // write, or a file that was not consumed within its timeout. Each of these only
            // produces this warning.
            if (!WriteLogisticsFile(fileName, contents ))
            {
                Logger.WarnFormatted("Failed to write plot logistics file for position {0},{1}", DataPosition.DisplayRange,
                     DataPosition.DisplayRow );
            }
        }

        /// <summary>
        /// Joins range and row with a comma and formats the result as one logistics field.
        /// RetrieveNIRPlotData rebuilds the same value to check that the results belong to the
        /// expected plot.
        /// </summary>
        private static string CreateRecIdForPlot(string range, string row)
        {
            return FormatForLogisticsFile(range + "," + row);
        }

        private const string QUOTED_FIELD_FORMAT = "\"{0}\"";
        private const string DOUBLE_QUOTE = "\"";
        private const string DOUBLE_DOUBLE_QUOTE = "\"\"";

        /// <summary>
        /// Quotes a value in CSV style. Embedded double quotes are doubled and the whole field is
        /// wrapped in quotes. A field with a comma, a newline, or a leading or trailing space is
        /// also wrapped. For example, say "hi" becomes "say ""hi""", and 3,7 becomes "3,7".
        /// </summary>
        public static string FormatForLogisticsFile( string field )
        {
            // Null and empty both produce two double-quote characters, an explicitly empty quoted
            // field.
            if( field == null )
            {
                field = string.Empty;
            }
            if( field.Length == 0 )
            {
                return DOUBLE_DOUBLE_QUOTE;
            }

            var newField = field;

            // If the first or last character is an empty space, it must be quoted.
            var hasQuotes = false;

            if( newField.Contains( DOUBLE_QUOTE ) )
            {
                newField = newField.Replace( DOUBLE_QUOTE, DOUBLE_DOUBLE_QUOTE );
                hasQuotes = true;
            }

            // Once quotes have been doubled the field is quoted anyway, so the remaining checks
            // only run for fields without quotes. The index checks are safe because empty fields
            // returned earlier.
            if( !hasQuotes )
            {
                hasQuotes = newField.Contains( "," ) ||
                    newField.Contains( Environment.NewLine ) ||
                    newField[0] == ' ' ||
                    newField[newField.Length - 1] == ' ';
            }

            if( hasQuotes )
            {
                newField = string.Format( QUOTED_FIELD_FORMAT, newField );
            }

            return newField;
        }

        /// <summary>
        /// Writes a logistics file and, by default, blocks until the application deletes it. It
        /// returns true only when the file was written and, if awaited, consumed. A timeout or a
        /// write error returns false, raises an event, and in the timeout case deletes the file
        /// itself.
        /// </summary>
        private bool WriteLogisticsFile(string fileName, string contents, bool awaitDeletion = true)
        {
            // Reset before writing so that only results files created after this request signal
            // AwaitAndReadPolytecDataFile.
            _fileWatcherFileCreatedEvent.Reset();
            var filepath = Path.Combine(LogisticsFileDirectory, fileName);
            // Path.GetExtension includes the dot, so ".us" passes. Any other extension is only
            // logged and the file is still written.
            if (!Path.GetExtension(filepath).EndsWith("us"))
            {
                Logger.Error("Logistics file should end with .us extension");
            }
            var sw = Stopwatch.StartNew();

            // The stopwatch measures the wait for the lock, so the warning appears when another
            // write or reference request held it for more than 300 ms.
            lock (_logisticsFileLock)
            {
                if (sw.ElapsedMilliseconds > 300)
                {
                    Logger.WarnFormatted("It took {0} ms to receive lock to write logistics file '{1}'",
                        sw.ElapsedMilliseconds, fileName);
                }

                // For identical content, a file that still exists returns false without rewriting.
                // If the file is gone but was written less than 1 s ago, only a non-awaiting call
                // returns early. An awaiting call rewrites and waits again.
                if (_lastLogisticsContent == contents)
                {
                    Logger.DebugFormatted("The logistics content '{0}' has not changed", contents);
                    if (File.Exists(filepath))
                    {
                        Logger.WarnFormatted("Logistics file already exists and has not changed");
                        return false;
                    }
                    else if (_lastLogisticFileWrite.IsRunning && _lastLogisticFileWrite.ElapsedMilliseconds < 1000)
                    {
                        Logger.DebugFormatted("This logistics file was already written out {0} ms previously",
                            sw.ElapsedMilliseconds);
                        if (!awaitDeletion)
                        {
                            return false;
                        }
                    }
                }

                _lastLogisticsContent = contents;

                Logger.InfoFormatted("Writing out logistics file '{0}' to {1}", contents, filepath);
                try
                {
                    File.WriteAllText(filepath, contents);

                    Logger.DebugFormatted("Wrote logistics file {0} after {1} ms", fileName,
                        sw.ElapsedMilliseconds);
                    _lastLogisticFileWrite.Restart();
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to write logistics file '" + fileName + "' with contents '" + contents + "'", e);
                    RaiseErrorOccurred("Failed to write Polytec HOP logistics file", e);
                    return false;
                }

                // Deletion by the application is the sign that the file was consumed. The check
                // runs every 50 ms during the first second and every 300 ms after that. Past 3 s
                // the file is removed here and the call fails, so a stale request is not left for
                // later.
                if (awaitDeletion)
                {
                    sw.Restart();
                    while (File.Exists(filepath))
                    {
                        int sleepTime = 50;
                        if (sw.Elapsed.TotalSeconds > 1)
                        {
                            sleepTime = 300;
                        }
                        Thread.Sleep(sleepTime);
                        if (sw.Elapsed.TotalSeconds > 3)
                        {
                            Logger.WarnFormatted("HOP software did not process logistics file '{0}' after {1:N1} s timeout", fileName, sw.Elapsed.TotalSeconds);
                            RaiseWarningOccurred(new WarningEventArgs("The HOP software did not process the logistics file in the expcted time"));
                            File.Delete(filepath);
                            return false;
                        }
                        if (sw.Elapsed.TotalSeconds > 1)
                        {
                            Logger.DebugFormatted("Still awaiting logistics file '{0}' to be processed. Elapsed: {1} s", fileName, sw.Elapsed.TotalSeconds );
                        }
                    }
                }
            }

            // On success the write stopwatch is restarted again after the wait. The one-second
            // duplicate window therefore counts from consumption rather than from writing.
            if (awaitDeletion)
            {
                Logger.InfoFormatted("The logicstics file '{0}' was processed after {1:N2} ms", fileName, sw.Elapsed.TotalMilliseconds );
                _lastLogisticFileWrite.Restart();
            }
            return true;
        }

        public IdentifierConfiguration Identifiers { get; set; }

        #endregion
        #region Public Methods
        /// <summary>
        /// Entry point the collector calls before collection. It delegates to InitializePolytecNIR
        /// without a progress callback.
        /// </summary>
        public void SetupForCollect()
        {
            InitializePolytecNIR();
        }

        /// <summary>
        /// Prepares for collection. It resolves the trigger actuator, rereads the ini, makes sure
        /// the application runs, requests a reference, and triggers a short setup sample so that
        /// constituent names are learned from its results. messageNotifier, when given, receives
        /// progress text. Missing logistics or result folders throw InvalidOperationException.
        /// </summary>
        public void InitializePolytecNIR(Action<string> messageNotifier = null)
        {
            if (messageNotifier != null)
            {
                messageNotifier("Initializing NIR");
            }
            Logger.DebugFormatted("Setting up the NIR plugin for collection");
            // Calls within 3 s of a completed setup are ignored. The timer only runs after the
            // first full pass has reached the end of this method or the early return below.
            if (_setupTimer.IsRunning && _setupTimer.ElapsedMilliseconds < 3000)
            {
                Logger.DebugFormatted("NIR device was already initialized {0} ms ago", _setupTimer.ElapsedMilliseconds);
                return;
            }

            UpdateTriggerActuator();
            if (_triggerActuator != null && messageNotifier != null)
            {
                messageNotifier($"Updated trigger actuator to '{_triggerActuator.Name}'");
            }
            LoadPolytecPredOnlineIniFileSettings();

            // Responding is only read when a process object exists and has not exited, because of
            // the short-circuit ||. The process is checked again after
            // ValidatePssHopServiceRunning, and only a warning is raised if it is still missing.
            if (_polytecProcess == null || _polytecProcess.HasExited || !_polytecProcess.Responding)
            {
                ValidatePssHopServiceRunning();
                if (_polytecProcess == null || _polytecProcess.HasExited || !_polytecProcess.Responding)
                {
                    RaiseWarningOccurred(new WarningEventArgs("Polytec HOP software may not be running"));
                }
            }

            if (String.IsNullOrWhiteSpace(LogisticsFileDirectory))
            {
                throw new InvalidOperationException("Logistics file location has not been configured correctly in the HOP software.");
            }
            if (String.IsNullOrWhiteSpace(PolytecResultPath))
            {
                throw new InvalidOperationException("The PSSResults.txt file has not been properly configured in the HOP software and could not be determined.");
            }


            // A reference is only requested when a trigger actuator is resolved, and the call
            // waits for it to finish. The 60 s throttle inside RequestReferenceMeasurement can
            // still skip it.
            if (_triggerActuator != null)
            {
                if (messageNotifier != null)
                {
                    messageNotifier($"Requesting NIR Reference Measurement");
                }

                Logger.DebugFormatted("Starting a reference measurement upon setting up for collection");
                RequestReferenceMeasurement(true);
                // If names are already mapped, no more than the configured count, and the previous
                // setup was under 2 minutes ago, the setup sample is skipped and the 2 minute
                // window is extended by restarting the timer.
                if (_propertyNameMap.Count != 0 && _propertyNameMap.Count <= ConstituentsCount && _setupTimer.IsRunning)
                {
                    if (_setupTimer.Elapsed.TotalMinutes < 2)
                    {
                        Logger.DebugFormatted("Already mapped {0} constituent names", _propertyNameMap.Count);
                        _setupTimer.Restart();
                        return;
                    }
                }
            }

            // Clearing the flag lets the names in the setup sample's results replace the property
            // metadata.
            _propertyNamesOverridden = false;
            Logger.DebugFormatted("Constituent count: {0}. Mapped: {1}", ConstituentsCount, _propertyNameMap.Count);

            if (_triggerActuator != null)
            {
                if (messageNotifier != null)
                {
                    messageNotifier($"Running an NIR test sample");
                }

                Logger.InfoFormatted("Triggering a setup sample to retrieve current constituents");
                // The ID_REC carries the current time, so consecutive setups differ in content and
                // pass the duplicate check in WriteLogisticsFile. The sample is only triggered
                // once the application has consumed this file.
                if (WriteLogisticsFile("setup.us", "ID_REC=Mirus" + DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine +
                         "ID_SERIES=MIRUS_SETUP" + Environment.NewLine +
                         "CPFNAME=MIRUS_SETUP" + Environment.NewLine +
                         "CSVNAME=MIRUS_SETUP" 
                        , true))
                {
                    // A 200 ms sample that also waits for and parses the results file, which fills
                    // the name map through UpdateDataSourceValues. The actuator keeps the 200 ms
                    // open time until the next sample restores SampleTime.
                    TriggerSample(true, 200);
                }
                else
                {
                    Logger.Error("Failed to trigger setup sample because logistics file was not read");
                }
            }
            else
            {
                // Without an actuator no reference or setup sample is taken. The extra warning
                // appears only when the port is None and the trigger is not External, because
                // External expects samples to be started elsewhere.
                Logger.WarnFormatted("Trigger actuator not properly configured so setup reference measurement cannot be taken.");
                if (TriggerActuatorPort == ActuatorPickList.None && SampleTrigger != SampleTrigger.External)
                {
                    RaiseWarningOccurred(new WarningEventArgs("Trigger Actuator is set to None. Setup Reference measurement skipped."));
                }
            }
            // Reached after both the sample and the no-actuator path. This starts the 3 s and 2
            // minute windows checked at the top.
            _setupTimer.Restart();

        }

        /// <summary>
        /// Asks the application for a reference by writing reference.us with REF=JA. With
        /// awaitCompletion it then writes finishRef.us with REF=NO and polls up to 10 s for its
        /// deletion. Requests within 60 s of the last successful one are skipped.
        /// </summary>
        private void RequestReferenceMeasurement(bool awaitCompletion = false)
        {
            if (_lastReference.IsRunning)
            {
                if (_lastReference.Elapsed.TotalSeconds < 60)
                {
                    Logger.DebugFormatted(
                        "Last reference request was done {0:N2} seconds previously.  Another is not neccessary",
                        _lastReference.Elapsed.TotalSeconds);
                    return;
                }
            }
            if (_lastReference.IsRunning)
            {
                Logger.InfoFormatted("Requesting new reference measurement, last measurement was {0:N2} s ago",
                    _lastReference.Elapsed.TotalSeconds);
            }
            else
            {
                Logger.InfoFormatted("Requesting a reference measurement");
            }

            // Holding the lock across both files keeps plot and setup logistics writes from
            // landing between the start and finish requests.
            lock (_logisticsFileLock)
            {
                if (WriteLogisticsFile("reference.us", "REF=JA", true))
                {
                    _lastReference.Restart();
                    if (awaitCompletion)
                    {
                        Logger.Debug("Awaiting reference measurement completion");
                        Thread.Sleep(100);
                        string filename = "finishRef.us";
                        string filepath = Path.Combine(LogisticsFileDirectory, filename);
                        // Written without waiting, and polled below with a 10 s limit instead of
                        // the 3 s limit in WriteLogisticsFile. On timeout the file is deleted and
                        // a warning is raised, but the method still counts the reference as done.
                        WriteLogisticsFile(filename, "REF=NO", false);
                        var sw = Stopwatch.StartNew();
                        while (File.Exists(filepath))
                        {
                            if (sw.Elapsed.TotalSeconds > 10)
                            {
                                RaiseWarningOccurred(new WarningEventArgs("Timeout awaiting reference sample completion"));
                                File.Delete(filepath);
                                break;
                            }
                            Thread.Sleep(20);
                        }
                        Logger.InfoFormatted("Completed reference measurement after {0} ms",sw.ElapsedMilliseconds );
                    }
                    else
                    {
                        Logger.Debug("Reference requested but will not be awaited to completion");
                    }
                    // Restarted again after the wait, so the 60 s throttle and the 8 s result-read
                    // guard in AwaitAndReadPolytecDataFile count from the end of the reference.
                    _lastReference.Restart();
                    return;
                }
                Logger.WarnFormatted("Failed to request reference measurement");
             }
         
         }

        /// <summary>
        /// After the base save, every value property is unregistered and the first
        /// ConstituentsCount are registered again. This makes a changed constituent count take
        /// effect, and the actuator is re-resolved for a changed port.
        /// </summary>
        public override void SaveSettings()
        {
            base.SaveSettings();
            UnRegisterDataSources();
            RegisterDataSources();
            UpdateTriggerActuator();
        }

        #endregion //Public Methods

        /// <summary>
        /// Loads the ini settings. A configured and existing folder is read directly, with any
        /// exception turned into a non-retryable error event. Otherwise the folder is searched for,
        /// checked for PredOnline.ini, stored, and then read.
        /// </summary>
        public void GetPolytecSettingsFromIni()
        {
            if (!String.IsNullOrEmpty(PolytecPredOnlineConfigFolder) && Directory.Exists(PolytecPredOnlineConfigFolder))
            {
                try
                {
                    LoadPolytecPredOnlineIniFileSettings();


                }
                catch (Exception ex)
                {
                    
                    Logger.Error(ex.Message, ex);

                    var e = new ErrorEventArgs("Loading Polytec configuration settings failed.", ex)
                        {CanRetry = false, CanAbort = false};
                    RaiseErrorOccurred(e);
                }
                return;
            }

            Logger.Debug("Attempting to find the polytec configuration settings file");
            // A search that finds nothing throws DeviceEnableException, which propagates out of
            // EnableDevice.
            var dataFolder = FindPolytechVirtualStoreFolder();
            
            if (String.IsNullOrEmpty(dataFolder))
            {
                Logger.Error("FindPolytechVirtualStoreFolder returned null or empty string.");

                
                throw new DeviceEnableException(
                    "Polytec PSS-S-HOP software not found. Please install and configure the HOP software.");

            }

            // A folder without the ini file leaves PolytecPredOnlineConfigFolder unchanged and
            // returns. ValidatePolytecPredOnlineFileExists has already raised the error event in
            // that case.
            try
            {
                if (!ValidatePolytecPredOnlineFileExists(dataFolder))
                {
                    Logger.Error($"ValidatePolytecPredOnlineFileExists failed with folder:{dataFolder}");
                    return;
                }
            }
            catch (ArgumentException ex)
            {
                Logger.Error("ValidatePolytecPredOnlineFileExists was called with dataFolder null or empty.", ex);
                return;
            }
            PolytecPredOnlineConfigFolder = dataFolder;
            LoadPolytecPredOnlineIniFileSettings();
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty folder. A missing PredOnline.ini raises a
        /// non-retryable error event and returns false.
        /// </summary>
        private bool ValidatePolytecPredOnlineFileExists(string dataFolder)
        {
            if (String.IsNullOrEmpty(dataFolder))
            {
                throw new ArgumentException("Data folder can not be null or empty.", dataFolder);
            }

            var configFileName = Path.Combine(dataFolder, PredOnlineFileName);
            if (!File.Exists(configFileName))
            {
                Logger.Error($"Unable to find PredOnline.ini file at:{configFileName}");
                var e = new ErrorEventArgs("Polytec PSS-S-HOP configuration not found. Please install and configure the HOP software.") { CanRetry = false, CanAbort = false };
                RaiseErrorOccurred(e);
                return false; 
            }
            return true;
        }

        /// <summary>
        /// Scans PredOnline.ini line by line and fills the folder, separator and decimal settings
        /// from key=value lines. It also warns about input-mode flags and logs the first
        /// ProjectName line. A required key with an empty value raises an error and stops the scan,
        /// so later lines are not applied.
        /// </summary>
        private void LoadPolytecPredOnlineIniFileSettings()
        {
            if (String.IsNullOrEmpty(PolytecPredOnlineConfigFolder))
            {
                Logger.Error("Load PolytecPredOnlineIniFileSettings called with PolytecPredONlineConfigFolder null or empty.");
                RaiseWarningOccurred(new WarningEventArgs("Failed to find HOP software configuration file"));
                return;
            }
           
            try
            {
                if (!ValidatePolytecPredOnlineFileExists(PolytecPredOnlineConfigFolder))
                {
                    Logger.Error("Validating PredOnline ini file failed.");
                    RaiseWarningOccurred(new WarningEventArgs("Failed to validate HOP software configuration file."));
                    return;
                }

            }
            catch (ArgumentException ex)
            {
                Logger.Error("ValidatePolytecPredOnlineFileExists called with PolytecPredONlineConfigFolder null or empty.", ex);
                return;
            }

            var configFilePath = Path.Combine(PolytecPredOnlineConfigFolder, PredOnlineFileName);
            // ReadLines reads lazily. The foreach below disposes the reader when the loop ends or
            // when one of the early returns leaves it.
            var lines = File.ReadLines(configFilePath);

            bool loggedCalibrationName = false;

            // Keys are matched by substring, with the first matching branch winning. A line counts
            // wherever the key text appears in it. Each value is the text between the first and
            // second "=", so "LogisticPath=X" yields X.
            foreach (string line in lines)
            {
                if (line.Contains("LogisticPath="))
                {
                    string[] data = line.Split('=');
                    LogisticsFileDirectory = data.Length > 1 ? data[1] : string.Empty;
                    if (String.IsNullOrWhiteSpace(LogisticsFileDirectory))
                    {
                        Logger.Error($"LogiscticPath not found in ini file:{configFilePath} with data {line}");
                        var e = new ErrorEventArgs("Logistics file has not been properly configured in the HOP software.\n\n" + 
                        "The logistic file input path can be configured by setting the 'Directory for Logistic Data' found on the 'Data Input' tab on the HOP software configuration screen") 
                        { CanRetry = false, CanAbort = false };
                        RaiseErrorOccurred(e);
                        return;
                    }
                }
                else if (line.Contains("ResultPath="))
                {
                    string[] data = line.Split('=');
                    PolytecResultPath = data.Length > 1 ? data[1] : string.Empty;
                    if (string.IsNullOrEmpty(PolytecResultPath))
                    {
                        Logger.Error($"ResultPath not found in ini file:{configFilePath}");
                        var e = new ErrorEventArgs("Invalid Polytec PSS-S-HOP configuration file. Please configure software and set Result Path.\n\nThe result path can be configured by setting the 'Directory for Export Data' found on the 'Data Output' tab on the HOP software configuration screen") { CanRetry = false, CanAbort = false };
                        RaiseErrorOccurred(e);
                        return;
                    }
                    Logger.InfoFormatted("PSSResults Output location: {0}", PolytecResultPath);
                }
                else if (line.Contains("ResultTablePath="))
                {
                    string[] data = line.Split('=');
                    PolytecResultTablePath = data.Length > 1 ? data[1] : string.Empty;
                    if (string.IsNullOrEmpty(PolytecResultTablePath))
                    {
                        Logger.Error($"ResultTablePath not found in ini file:{configFilePath}");
                        var e = new ErrorEventArgs("Invalid Polytec PSS-S-HOP configuration file. Please configure software and set Result Table Path.") { CanRetry = false, CanAbort = false };
                        RaiseErrorOccurred(e);
                        return;
                    }
                }
                else if (line.Contains("DecSep="))
                {
                    string[] data = line.Split('=');
                    PolytecDecimalSeperator = data.Length > 1 ? data[1] : String.Empty;
                    if (string.IsNullOrEmpty(PolytecDecimalSeperator))
                    {
                        Logger.Error($"PolytecDecimalSeperator not found in ini file:{configFilePath}");
                        var e = new ErrorEventArgs("Invalid Polytec PSS-S-HOP configuration file. Please configure software and set Decimal separator.") { CanRetry = false, CanAbort = false };
                        RaiseErrorOccurred(e);
                        return;
                    }
                }
                else if (line.Contains("ListSep="))
                {
                    // A value longer than one character is cut to its first character, so ";;"
                    // gives ";". A single space is replaced by a comma and reported as an error,
                    // and any other non-comma separator only raises a warning.
                    string[] data = line.Split('=');
                    if (data.Length > 1)
                    {
                        PolytecListSeparator = data[1].Length > 1 ? data[1][0].ToString(CultureInfo.InvariantCulture) : data[1];
                        if (PolytecListSeparator == " ")
                        {
                            PolytecListSeparator = ",";
                            var e = new ErrorEventArgs("Polytec data file list separator is set to BLANK. Please change to (Comma,Semi-Colon or Tab) in PSS-S-HOP software and try again by either re-enabling or re-entering harvest.") { CanRetry = false, CanAbort = false };
                            Logger.Error("Polytec data file list separator set to space. Notified user to change to Tab,Comma,semicolon.");
                            RaiseErrorOccurred(e);
                        } else if (PolytecListSeparator != ",")
                        {
                            Logger.WarnFormatted("Polytec list separator: '{0}'", PolytecListSeparator);
                            RaiseWarningOccurred(new WarningEventArgs($"Polytec HOP software list separator is '{PolytecListSeparator}'.  Mirus recommends ',' (comma)."));
                        }

                    }
                    // Reached for every ListSep line. It also catches an earlier empty or missing
                    // value, because the property keeps its previous state when the line has no
                    // "=".
                    if (string.IsNullOrEmpty(PolytecListSeparator))
                    {
                        Logger.Error($"PolytecListSeparator not found in ini file:{configFilePath}");
                        var e = new ErrorEventArgs("Invalid Polytec PSS-S-HOP configuration file. Please configure software and set List separator.") { CanRetry = false, CanAbort = false };
                        RaiseErrorOccurred(e);
                        return;
                    }

                } else if (line.Contains("ImmediatelyReadAscii"))
                {
                    if (!line.Contains("=1"))
                    {
                        RaiseWarningOccurred(new WarningEventArgs("Logistic File FIFO mode is enabled. The Mirus recommended HOP software configuration is to leave this DISABLED.\n\nYou can disable this on the 'Data Input' tab of the configuration screen in the HOP software"));
                    }
                } else if (line.Contains("AsciiAuto"))
                {
                    if (!line.Contains("=1"))
                    {
                        RaiseWarningOccurred(new WarningEventArgs("Always read logicstic file is disabled. The Mirus recommended operation is to leave this ENABLED.\n\nYou can enable this by selecting the checkbox on the 'Data Input' tab of the configuration screen in the HOP software"));
                    }
                } else if (!loggedCalibrationName && line.Contains("ProjectName"))
                {
                    Logger.InfoFormatted("Active HOP calibration: {0}", line );
                    loggedCalibrationName = true;
                }
            }
        }

        /// <summary>
        /// Looks for the application's data folder in a fixed order: a folder under the user
        /// profile, the x86 and plain Program Files virtual store paths under local application
        /// data, a recursive search of local application data, and then the real Program Files and
        /// Program Files (x86) folders. Returns null when none exists.
        /// </summary>
        private string FindPolytechVirtualStoreFolder()
        {
            var irisFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "IRIS");
            if (Directory.Exists(irisFolder))
            {
                return irisFolder;
            }

            const string POLYTEC_SUB_FOLDER = "Polytec\\PSS-S-HOP";
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);


            var path64Bit = Path.Combine(appDataFolder, "VirtualStore\\Program Files (x86)", POLYTEC_SUB_FOLDER);
            if ( Directory.Exists( path64Bit))
            {
                Logger.Info("Found Polytec in english64Bit virtual store path.");
                return path64Bit;
            }

            var path32Bit = Path.Combine(appDataFolder, "VirtualStore\\Program Files", POLYTEC_SUB_FOLDER);
            if (Directory.Exists(path32Bit))
            {
                Logger.Info("Found Polytec in english32Bit virtual store path.");
                return path32Bit;
            }

            // This search can walk a large tree. SearchForFolder returns the first folder whose
            // name contains the sub folder name.
            Logger.Info("Brute forcing the polytec virtual store path.");
            var folders = Directory.GetDirectories(appDataFolder);
            var polytecFolder = SearchForFolder(folders, "PSS-S-HOP");
            if (polytecFolder == null)
            {
                Logger.Info("Brute force method to find virtual store path failed. Looking in actual program files.");
                var programFolder =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        POLYTEC_SUB_FOLDER);
                if (Directory.Exists(programFolder))
                {
                    polytecFolder = programFolder;
                }
                else
                {
                    var programFolderx86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), POLYTEC_SUB_FOLDER);
                    if (Directory.Exists(programFolderx86))
                    {
                        polytecFolder = programFolderx86;
                    }
                }
            }

            return polytecFolder;

        }

        
        /// <summary>
        /// Searches level by level within each branch. Direct children are tested first by a
        /// case-sensitive substring match on the folder name, then each child is searched
        /// recursively in order. Folders that deny access are skipped, and the full path of the
        /// first match is returned, or null if there is none.
        /// </summary>
        public string SearchForFolder(string[] dirs, string folderNameToFind)
        {
            if (dirs == null || dirs.Length == 0)
            {
                return null;
            }
            var matchingDir = dirs.FirstOrDefault(dir => Path.GetFileName(dir).Contains(folderNameToFind));
            if (matchingDir != null)
            {
                return matchingDir;
            }

            foreach (var dir in dirs)
            {
                try
                {
                    var subDirs = Directory.GetDirectories(dir);
                    var foundFolder = SearchForFolder(subDirs, folderNameToFind);
                    if (foundFolder != null)
                    {
                        return foundFolder;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
            }
            return null;
        }
        #region // DEVICE SUPPORT

        /// <summary>
        /// Releases what EnableDevice set up. Clearing the name map and the override flag makes the
        /// next enable learn constituent names from fresh results.
        /// </summary>
        protected override void DisableDevice()
        {
            UnRegisterDataSources();
            DisableFileSystemWatcher();
            _propertyNameMap.Clear();
            _propertyNamesOverridden = false;
        }

        /// <summary>
        /// Both watchers are created together in EnableFileSystemWatcher, so the output watcher
        /// stands for both when testing whether they exist.
        /// </summary>
        private void DisableFileSystemWatcher()
        {
            if (_outputFileWatcher == null)
            {
                return;
            }
            _inputFileWatcher.Deleted -= WhenInputFileIsDeleted;
            _inputFileWatcher.Dispose();
            _inputFileWatcher = null;

            _outputFileWatcher.Created -= WhenOutputFileIsCreatedOrChanged;
            _outputFileWatcher.Changed -= WhenOutputFileIsCreatedOrChanged;
            _outputFileWatcher.Dispose();
            _outputFileWatcher = null;
        }

        /// <summary>
        /// Runs the enable steps in order: make sure the application is running, read the ini,
        /// start the watchers, register the data sources. The watchers need the folders read from
        /// the ini. An exception from the search in GetPolytecSettingsFromIni propagates before any
        /// watcher starts.
        /// </summary>
        protected override bool EnableDevice()
        {
            Logger.InfoFormatted("Enabling Polytec plugin version {0}", Version);
            // _warningShown keeps the prerelease notice to once per instance, even when the device
            // is enabled again.
            if (Version.Contains("alpha") || Version.Contains("beta") || Version.Contains("dev"))
            {
                if (!_warningShown)
                {
                    _warningShown = true;
                    string warningMessageText = "The Polytec plugin is still under active development.  This is not a final release version.\n\nPlease provide feedback to Fieldcorp at feedback.example or by contacting your Fieldcorp representitive.\n\nUS Tel: 555-0100\nEU Tel: +00 0000000000";
                    RaiseWarningOccurred(new WarningEventArgs(warningMessageText));
                }
            }

            ValidatePssHopServiceRunning();

            GetPolytecSettingsFromIni();

            EnableFileSystemWatcher();
            RegisterDataSources();
            return true;
        }

        /// <summary>
        /// Watches the result folder for created or changed .txt files to signal arriving results,
        /// and the logistics folder for deleted .us files. FileSystemWatcher throws when either
        /// folder is null or does not exist.
        /// </summary>
        private void EnableFileSystemWatcher()
        {
            Logger.DebugFormatted("Enabling file system watch for txt files in {0}", PolytecResultPath);
            _outputFileWatcher = new FileSystemWatcher(PolytecResultPath, "*.txt")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
                IncludeSubdirectories = false
            };
            _outputFileWatcher.Created += WhenOutputFileIsCreatedOrChanged;
            _outputFileWatcher.Changed += WhenOutputFileIsCreatedOrChanged;
            _inputFileWatcher = new FileSystemWatcher(LogisticsFileDirectory, "*.us")
            {
                EnableRaisingEvents = true,
                IncludeSubdirectories = false, 
                NotifyFilter = NotifyFilters.FileName
            };
            _inputFileWatcher.Deleted += WhenInputFileIsDeleted;
        }

        /// <summary>
        /// Only logs the deletion. WriteLogisticsFile detects consumption itself by polling
        /// File.Exists.
        /// </summary>
        private void WhenInputFileIsDeleted(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                Logger.InfoFormatted("File {0} was deleted from {1}", e.Name, e.FullPath);
            }
        }

        /// <summary>
        /// Runs on a watcher thread. Either event type sets the result event. On creation the short
        /// sleep comes first, which gives the writer time before AwaitAndReadPolytecDataFile goes
        /// on to parse.
        /// </summary>
        private void WhenOutputFileIsCreatedOrChanged(object sender, FileSystemEventArgs e)
        {
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created:
                    Logger.InfoFormatted("File: {0} was created", e.FullPath);
                    Thread.Sleep(50);
                    _fileWatcherFileCreatedEvent.Set();
                    break;
                case WatcherChangeTypes.Changed:
                    Logger.InfoFormatted("File: {0} was changed.", e.FullPath);
                    _fileWatcherFileCreatedEvent.Set();
                    break;
                default:
                    Logger.Warn($"Unexpected file change type: {e.ChangeType}");
                    break;
            }

        }

        /// <summary>
        /// Loops until the application's process is found or the user stops retrying. The first
        /// time none is found it starts the program without asking. Later misses raise a retryable
        /// error whose Retry answer controls the loop, and a start failure raises its own retryable
        /// error. A FileNotFoundException from GetPolytecProgramPath happens outside the try and
        /// leaves this method.
        /// </summary>
        private void ValidatePssHopServiceRunning()
        {
            int validateAttempt = 0;
            var e = new ErrorEventArgs("Ensure PSS-S-HOP application is open and reference set before use of this device.\nPress retry to attempt to start PSS-S-HOP application.") { CanAbort = false, CanRetry = true };
            do
            {
                // Cleared at the top of each pass, so the loop only repeats when the first-attempt
                // branch or an error handler sets Retry again.
                e.Retry = false;
                var processes = Process.GetProcessesByName("IRIS");
                if (!processes.Any())
                {
                    if (validateAttempt > 0)
                    {
                        RaiseErrorOccurred(e);
                    } else
                    {
                        e.Retry = true;
                    }


                    validateAttempt++;
                    if (e.Retry)
                    {
                        var hopPath = GetPolytecProgramPath();
                        try
                        {
                            Logger.InfoFormatted("Attempting to start the polytec HOP software");
                            _polytecProcess = Process.Start(hopPath);
                            Logger.Debug("Found running HOP software process");

                        } catch (Exception ex)
                        {
                            var er = new ErrorEventArgs(e.Message, ex) { CanRetry = true, CanAbort = false };
                            RaiseErrorOccurred(er);
                            e.Retry = er.Retry;
                        }
                    }
                }
                else
                {
                    // The first matching process is kept for the Responding and HasExited checks
                    // in InitializePolytecNIR. More than one match only produces a warning.
                    _polytecProcess = processes.First();
                    if (processes.Length > 1)
                    {
                        RaiseWarningOccurred(new WarningEventArgs("Multiple HOP software instances may be running"));
                    }
                }
            } while (e.Retry);
        }

        /// <summary>
        /// Resolves the CSV result table. A path with an extension is returned unchanged as a file.
        /// Otherwise the newest .csv file over 100 bytes in the folder is picked. If none
        /// qualifies, the first .csv whose path contains today's yyyyMMdd is returned, which may be
        /// null. A missing folder or no CSV files gives an empty string.
        /// </summary>
        private static string GetPolytecResultTableFilepath(string dataFolder)
        {
            if (Path.HasExtension(dataFolder))
            {
                return dataFolder;
            }
            if (!Directory.Exists(dataFolder))
            {
                return string.Empty;
            }
            var polytecDataCsv = Directory.EnumerateFiles(dataFolder, "*.csv").ToList();
            if (polytecDataCsv.Count == 0)
            {
                return string.Empty;
            }
            // A default DateTime is the minimum date, so any existing file is newer. Only the 100
            // byte size limit can exclude a file.
            var fileDateTime = new DateTime();
            string dataFileName = null;
            foreach (var file in polytecDataCsv)
            {
                var fileInfo = new FileInfo(file);

                if (fileInfo.LastWriteTime > fileDateTime && fileInfo.Length > 100)
                {
                    fileDateTime = fileInfo.LastWriteTime;
                    dataFileName = file;
                }
            }
            if (dataFileName != null && File.Exists(dataFileName))
            {
                return dataFileName;
            }
            var dateString = DateTime.Now.ToString("yyyyMMdd");
            return polytecDataCsv.Where(path => path.Contains(dateString)).FirstOrDefault();
        }

        /// <summary>
        /// Confirms installation by scanning uninstall registry entries for a matching DisplayName,
        /// first in the 64-bit view and then under Wow6432Node. It then returns the executable at a
        /// fixed Program Files location. Throws FileNotFoundException when either the registry
        /// match or the file is missing.
        /// </summary>
        private static string GetPolytecProgramPath()
        {
            string regValue;
            bool hopInstalled = false;
            
            const String POLYTEC_X64_REG_LOCATION = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            var key = Registry.LocalMachine.OpenSubKey(POLYTEC_X64_REG_LOCATION);
            if (key != null)
            {
                foreach (
                    var polytecKey in key.GetSubKeyNames().Select(key.OpenSubKey)) 
                {
                    // Subkeys that cannot be opened give null, and the null-conditional operators
                    // skip them. Each subkey is closed right after its DisplayName is read.
                    regValue = polytecKey?.GetValue("DisplayName") as string;
                    polytecKey?.Close();
                    if (regValue != null)
                    {
                        if (regValue.Contains("Polytec IRIS PSS-S-HOP") || regValue.Contains("Polytec PSS-S-HOP"))
                        {
                            hopInstalled = true;
                            break;
                        }
                    }

                }
                key.Close();
            }
            if (!hopInstalled )
            {
                const String POLYTEC_REG_LOCATION = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                key = Registry.LocalMachine.OpenSubKey(POLYTEC_REG_LOCATION);
                if (key != null)
                {
                    foreach (var polytecKey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
                    {
                        regValue = polytecKey?.GetValue("DisplayName") as string;
                        polytecKey?.Close();
                        if (regValue != null)
                        {
                            if (regValue.Contains("Polytec IRIS PSS-S-HOP") || regValue.Contains("Polytec PSS-S-HOP"))
                            {
                                hopInstalled = true;
                                break;
                            }
                        }
                    }
                    key.Close();
                }
            }
            if (hopInstalled)
            {
                var programFilesLocation =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Polytec", "PSS-S-HOP");
                if (Directory.Exists(programFilesLocation))
                {
                    var irisLocation = Path.Combine(programFilesLocation, "IRIS.exe");
                    if (File.Exists(irisLocation))
                    {
                        return irisLocation;
                    }
                }

            }
            throw new FileNotFoundException("Failed to find an installed filepath for the Polytec NIR");
        }

        /// <summary>
        /// Takes one sample. It optionally waits StartDelayTime, sets the actuator's open time,
        /// cycles the actuator and waits for it, optionally reads the results file, then clears
        /// ConstituentData. With sampleTime given, the start delay is skipped and that time is
        /// used. Otherwise the actuator is brought back to SampleTime.
        /// </summary>
        private void TriggerSample(bool awaitDataFile = false, int? sampleTime = null)
        {
            // Trigger actuator
            _sampleEvent.Reset();
            try
            {
                // Returning here still runs the finally block, so _sampleEvent is set and waiting
                // readers continue.
                if (GrainGage == null)
                {
                    Logger.Error("No GrainGage to trigger NIR sample");
                    return;
                }

                if (ConstituentData.Count > 0)
                {
                    Logger.WarnFormatted("Previous constituent data existed when sample was triggered");
                }

                // Only sample calls without an explicit time use the start delay. The setup sample
                // and the F3 manual sample start immediately.
                if (!sampleTime.HasValue && StartDelayTime > 0)
                {
                    Logger.DebugFormatted("Waiting {0} ms before triggering sample", StartDelayTime );
                    Thread.Sleep(StartDelayTime);
                }
                // With no resolved actuator, a warning is raised only when a port other than None
                // is configured. With None, no pulse is sent and no warning is raised.
                if (_triggerActuator != null)
                {
                    if (sampleTime.HasValue)
                    {
                        Logger.DebugFormatted("Triggering a sample with sample time: {0}", sampleTime);
                        try
                        {
                            // An actuator that cannot change its open time throws
                            // InvalidOperationException. That is only logged, and the actuator
                            // cycles with its current timing.
                            _triggerActuator.SetOpenStateTime(sampleTime.Value);
                        }
                        catch (InvalidOperationException ex)
                        {
                            Logger.Debug(ex.Message);
                        }
                    }
                    else
                    {
                        // Restores the configured time after a setup or manual sample changed it.
                        // For example, the 200 ms setup sample is followed by a plot sample that
                        // sets SampleTime back.
                        if (_triggerActuator.GetOpenStateTime() != SampleTime)
                        {
                            Logger.InfoFormatted("Updating open state time on '{0}' to '{1}' since it is the trigger actuator", _triggerActuator.Name, SampleTime);
                            try
                            {
                                _triggerActuator.SetOpenStateTime(SampleTime);
                            }
                            catch (InvalidOperationException ex)
                            {
                                Logger.Debug(ex.Message);
                            }
                        }

                    }
                    // One full open-hold-close cycle. For example, 100 ms opening, 500 ms open and
                    // 100 ms closing give 700 ms, so the command is waited on for at most 1200 ms.
                    var cycleTime = _triggerActuator.GetOpenTransitionTime() +
                                    _triggerActuator.GetOpenStateTime() + _triggerActuator.GetCloseTransitionTime();
                    Logger.InfoFormatted("Requesting NIR sample with cycle time of {0} ms", cycleTime);
                    var commandResult = _triggerActuator.Cycle(null);
                    var result = CommandHandler.WaitOnResult(commandResult, true, cycleTime + 500); //the plus 500 is to wait for vacuum time after sample is read.
                    if (result != CommandHandlerWaitResult.Success)
                    {
                        Logger.ErrorFormatted("Failed to cycle trigger actuator: {0}", result);
                        if (commandResult.Exception != null)
                        {
                            Logger.Error("NIR Trigger actuation failed", commandResult.Exception);
                            RaiseWarningOccurred(new WarningEventArgs($"NIR Trigger actuation failed on '{_triggerActuator.Name}'.\n\n{commandResult.Exception.Message}"));
                        }
                    }
                }
                else if ( TriggerActuatorPort != ActuatorPickList.None )
                {
                    Logger.Warn("No trigger actuator configured for sample");
                    RaiseWarningOccurred(new WarningEventArgs("Could not find trigger actuator to start NIR sample measurement"));
                }
                // Only the setup sample asks for this. Plot samples leave the reading to
                // RetrieveNIRPlotData, which waits on _sampleEvent first.
                if (awaitDataFile)
                {
                    Thread.Sleep(50);
                    if (!ReadPolytecDataFile())
                    {
                        Logger.Warn("Failed to read a data file after sample was triggered");
                    }
                }
                // Clearing here means a plot-triggered sample leaves no data behind. The results
                // are read from file later rather than kept in memory.
                ConstituentData.Clear();
            }
            finally
            {
                _sampleEvent.Set();
            }
        }

        /// <summary>
        /// Publishes ConstituentData into properties. Each entry writes its value, name, U, H and S
        /// into numbered properties, and the shared timestamp, ID and spectrum-count properties are
        /// written for every entry. Names are applied as metadata only while
        /// _propertyNamesOverridden is false, and they are recorded in the name map used for
        /// display translation.
        /// </summary>
        private void UpdateDataSourceValues()
        {
            int count = 1;
            bool propertyNamesUpdated = false;
            List<int> constituentNumbers = new List<int>();
            foreach (var data in ConstituentData)
            {
                // Entries without a number take their 1-based position. For example, a third entry
                // with no number writes nirPropertyValue3. A duplicate number is logged and still
                // written, so the later entry wins.
                int constituentNumber = data.ConstituentNumber ?? count;
                if (!data.ConstituentNumber.HasValue)
                {
                    Logger.WarnFormatted("Constituent number on '{0}' was not set", data.Name);
                }
                if (!constituentNumbers.Contains(constituentNumber))
                {
                    constituentNumbers.Add(constituentNumber);
                }
                else
                {
                    Logger.WarnFormatted("Constituent data '{0}' had multiple values when updated", data.Name );
                    
                }

                var key = String.Format("{0}{1}", NirDataSourceValuePropertyName, constituentNumber);
                // Metadata is overridden only on the first named results after a reset. A
                // calibration that renames constituents in mid-run keeps the old property names
                // but updates the display map below.
                if (!_propertyNamesOverridden)
                {
                    if (!string.IsNullOrWhiteSpace(data.Name))
                    {
                        Logger.DebugFormatted("Updating property '{0}' meta data to match name '{1}'", key, data.Name);
                        OverrideMetadata(key, new DevicePropertyMetadata(data.Name));
                        propertyNamesUpdated = true;
                    }
                    else
                    {
                        Logger.WarnFormatted("Failed to find a constituent name for '{0}'. Constituent timestamp: {1}", key, data.TimeStamp);
                    }
                }
                if (!String.IsNullOrWhiteSpace(data.Name))
                {
                    if (!_propertyNameMap.ContainsKey(key))
                    {
                        _propertyNameMap.Add(key, data);
                    }
                    _propertyNameMap[key] = data;
                }
                TrySetPropertyValue(key, data.Value);
                key = String.Format("{0}{1}", NirDependancyNamePropertyName, constituentNumber);
                TrySetPropertyValue(key, data.Name);

                key = String.Format("{0}{1}", NirDependancyUPropertyName, constituentNumber);
                TrySetPropertyValue(key, data.U);

                key = String.Format("{0}{1}", NirDependancyHPropertyName, constituentNumber);
                TrySetPropertyValue(key, data.H);

                key = String.Format("{0}{1}", NirDependancySPropertyName, constituentNumber);
                TrySetPropertyValue(key, data.S);

                // The shared properties get the same values for every entry, so the last entry's
                // values remain. The parsers copy these shared fields into every entry.
                TrySetPropertyValue(NirDependancyTimestampPropertyName, data.TimeStamp);
                TrySetPropertyValue(NirDependancyIdRecPropertyName, data.IdRec);
                TrySetPropertyValue(NirDependancyIdSeriesPropertyName, data.IdSeries);
                TrySetPropertyValue(NirDependancyCalNamePropertyName, data.CalName);
                TrySetPropertyValue(NirDependancyApplicationNamePropertyName, data.ApplicationName);
                TrySetPropertyValue(NirDependancyCpfNamePropertyName, data.CpfName);
                TrySetPropertyValue(NirDependancyNumSpecPropertyName, data.NumSpec);
                TrySetPropertyValue(NirDependancyNumSpecOkPropertyName, data.NumSpecOk);
                TrySetPropertyValue(NirDependancyNumSpecOkPercentPropertyName, data.NumSpecOkPercent);

                count ++;
            }
            // The flag is only set when at least one name was applied. A file with no names is
            // retried on the next read.
            if (propertyNamesUpdated)
            {
                _propertyNamesOverridden = true;
            }
        }

        /// <summary>
        /// Publishes the results only when they were found and parsed. A false return leaves the
        /// properties unchanged.
        /// </summary>
        private bool ReadPolytecDataFile()
        {
            if (AwaitAndReadPolytecDataFile())
            {
                UpdateDataSourceValues();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits for the results file and parses it. The text result file is tried first, and the
        /// CSV result table is tried after the user retries. A missing file raises a retryable
        /// error, and the loop repeats while the user chooses Retry. Returns true once a file was
        /// parsed.
        /// </summary>
        private bool AwaitAndReadPolytecDataFile()
        {
            bool retry = false;
            do
            {
                // On the first pass a missing text file only raises the error. After a retry the
                // CSV fallback below is attempted.
                bool warnMissingFile = retry;
                try
                {
                    var sw = Stopwatch.StartNew();
                    // The event may already be set by an earlier .txt change, in which case
                    // WaitOne returns at once and the polling loop below takes over.
                    if (!File.Exists(PSSResultFilepath))
                    {
                        if (!_fileWatcherFileCreatedEvent.WaitOne(PolytecProcessDataDelay))
                        {
                            Logger.Error("Timeout waiting for data file from Polytec HOP software.");
                        }
                    }
                    // The total wait is kept within the delay plus 50 ms. With
                    // PolytecProcessDataDelay at 1000, the event is awaited up to 1000 ms and
                    // polling stops at 1050 ms from the start.
                    while (!File.Exists(PSSResultFilepath) && sw.ElapsedMilliseconds < PolytecProcessDataDelay + 50)
                    {
                        Thread.Sleep(50);
                    }

                    // Results are not read within 8 s of the last reference. For example, a
                    // reference finished 3 s ago means about 5 more seconds of sleeping here.
                    if (_lastReference.IsRunning)
                    {
                        if (_lastReference.Elapsed.TotalSeconds < 8)
                        {
                            Logger.Warn("The result file may not be available because a reference measurement may be in progress");
                            while (_lastReference.Elapsed.TotalSeconds < 8)
                            {
                                Thread.Sleep(100);
                            }
                        }
                    }


                    var elapsed = sw.Elapsed;
                    Logger.InfoFormatted("Waited {0} ms for Polytec data file", elapsed.TotalMilliseconds);

                    // The text file wins whenever it exists, even on a retry pass.
                    // ParsePssResultsFile deletes it after parsing, so each sample produces a new
                    // one.
                    if (File.Exists(PSSResultFilepath))
                    {
                        ParsePssResultsFile(PSSResultFilepath);
                        return true;
                    } else
                    {
                        if (warnMissingFile)
                        {
                            Logger.WarnFormatted("PSSResults txt file did not exist at '{0}'.  Attempting to retrieve data from csv results table.", PSSResultFilepath);
                            string resultTablePath = GetPolytecResultTableFilepath(PolytecResultTablePath);
                            if (resultTablePath != null && File.Exists(resultTablePath))
                            {
                                Logger.InfoFormatted("Found a polytec result table at {0}", resultTablePath);
                            } else
                            {
                                Logger.Warn("Failed to find a CSV data file");
                                throw new FileNotFoundException();
                            }
                            ParsePolytecResultTable(resultTablePath);
                            return true;
                        } 
                        throw new FileNotFoundException();
                    }
                }
                catch (FileNotFoundException)
                {
                    Logger.Warn("Failed to find polytec result data for last sample");
                    var e = new ErrorEventArgs("Expected data file from Polytec PSS-S-Hop software not found. Retry will try and look for it again.") { CanAbort = false, CanRetry = true };
                    RaiseErrorOccurred(e);
                    Logger.ErrorFormatted("{0}  USER RETRY: {1}", e.Message, e.Retry );
                    retry = e.Retry;
                }
            } while (retry);
            return false;
        }

        /// <summary>
        /// Parses the text results with the configured list separator. Columns are matched by
        /// header name, ignoring case. Shared fields go into a base record, and Property_N_Field
        /// columns fill one record per constituent number N. The records are appended to
        /// ConstituentData, then the file is deleted.
        /// </summary>
        private void ParsePssResultsFile(string filepath)
        {
            
            using (FileStream dataSource = File.OpenRead(filepath))
            using (var sr = new StreamReader(dataSource))
            {
                var extraction = new CsvImporter( sr , PolytecListSeparator ).ExtractCsvPayload();

                if (extraction.ParseErrors != null)
                {
                    foreach (var error in extraction.ParseErrors)
                    {
                        Logger.WarnFormatted("PSSResults Parse Error line {0}: {1}", error.LineNumbers.FirstOrDefault(), error.Message);
                    }
                }


                // Without a header no column can be mapped, so an error event is raised and the
                // file is left in place for a retry.
                var header = extraction.CsvPayload.Header;
                if (header == null || header.Count == 0)
                {
                    Logger.Error("Failed to find a valid header in the PSSResults file");
                    RaiseErrorOccurred("Invalid PSSResults.txt file.  Did not have a header row", new InvalidOperationException());
                    return;
                }
                
                int rowNumber = 0;
                // Shared across rows. A file with several rows updates the same constituent
                // records, so the last row's values remain.
                var constituentDataDictionary = new Dictionary<int, PolytechData>();
                var baseData = new PolytechData();

                foreach (var row in extraction.CsvPayload.Data)
                {
                    rowNumber++;
                    int columnIndex = 0;
                    if (row.Count > header.Count)
                    {
                        Logger.WarnFormatted("There are more row columns ({0}) on row number {1} then there are header columns ({2})", row.Count, rowNumber, header.Count);
                    }

                    foreach (var headerItem in header)
                    {
                        // Once a row runs out of columns, columnIndex stops advancing. Every
                        // remaining header is then logged as missing data.
                        if (row.Count <= columnIndex)
                        {
                            Logger.ErrorFormatted("Failed to find row data in PSSResults file for header: {0} row: {1}", headerItem, rowNumber);
                        } else
                        {
                            switch (headerItem.ToLowerInvariant())
                            {
                                case "timestamp":
                                    baseData.TimeStamp = row[columnIndex];
                                    // The same timestamp as the previous file means the
                                    // application did not write a new result. The file is still
                                    // parsed.
                                    if (baseData.TimeStamp == _lastTimeStampRead )
                                    {
                                        Logger.WarnFormatted("The timestamp on the polytec data results file did not change");
                                        RaiseWarningOccurred(new WarningEventArgs("The polytec data file did not update when expected"));
                                    }
                                    _lastTimeStampRead = baseData.TimeStamp;
                                    break;
                                case "id_rec":
                                    baseData.IdRec = row[columnIndex];
                                    break;
                                case "id_series":
                                    baseData.IdSeries = row[columnIndex];
                                    break;
                                case "calname":
                                    baseData.CalName = row[columnIndex];
                                    break;
                                case "applicationname":
                                    baseData.ApplicationName = row[columnIndex];
                                    break;
                                // TryParse leaves 0 on failure, so an unreadable count is stored
                                // as 0 without a log entry.
                                case "numspec":
                                    int numSpec;
                                    int.TryParse(row[columnIndex], out numSpec);
                                    baseData.NumSpec = numSpec;
                                    break;
                                case "numspecok":
                                    int numSpecOk;
                                    int.TryParse(row[columnIndex], out numSpecOk);
                                    baseData.NumSpecOk = numSpecOk;
                                    break;
                                case "used%":
                                    int usedPercent;
                                    int.TryParse(row[columnIndex], out usedPercent);
                                    baseData.NumSpecOkPercent = usedPercent;
                                    break;
                                case "spectrometerserialno":
                                    Logger.InfoFormatted("Received result data for serial number {0} with timestamp {1} and ID: {2}", row[columnIndex], baseData.TimeStamp, baseData.IdRec);
                                    break;
                                default:
                                    // For example, Property_2_Value splits into Property, 2 and
                                    // Value, which selects constituent 2 and its value field. A
                                    // number that does not parse, or is not positive, is logged
                                    // and the column is skipped.
                                    if (headerItem.ToLowerInvariant().Contains("property_"))
                                    {
                                        string[] data = headerItem.Split('_');
                                        int constituentNumber = 0;
                                        if(data.Length > 1 )
                                        {
                                            int.TryParse(data[1], out constituentNumber);
                                        }
                                        if (constituentNumber <= 0 )
                                        {
                                            Logger.ErrorFormatted("Invalid constituent number in PSSResults file. Header: {0} Row#: {1}", headerItem, rowNumber);
                                            break;
                                        }
                                        // A record is created from a copy of the base data the
                                        // first time its number appears. Base fields that come
                                        // after it in the row are copied in by the loop below.
                                        if (!constituentDataDictionary.ContainsKey(constituentNumber))
                                        {
                                            constituentDataDictionary.Add(constituentNumber, new PolytechData(baseData));
                                        }
                                        var constituentData = constituentDataDictionary[constituentNumber];
                                        constituentData.ConstituentNumber = constituentNumber;
                                        switch (data[2].ToLowerInvariant())
                                        {
                                            case "value":
                                                double parsedDouble;
                                                // double.TryParse uses the current culture here. A
                                                // failed value is logged and stored as 0.
                                                if (!double.TryParse(row[columnIndex], out parsedDouble))
                                                {
                                                    Logger.WarnFormatted(
                                                        "Failed to parse property value from '{0}' on row number {1} column {2}",
                                                        row[columnIndex], rowNumber, columnIndex);
                                                }
                                                constituentData.Value = parsedDouble;
                                                break;
                                            case "u":
                                                double valueU;
                                                double.TryParse(row[columnIndex], out valueU);
                                                constituentData.U = valueU;
                                                break;
                                            case "h":
                                                double valueH;
                                                double.TryParse(row[columnIndex], out valueH);
                                                constituentData.H = valueH;
                                                break;
                                            case "s":
                                                double valueS;
                                                double.TryParse(row[columnIndex], out valueS);
                                                constituentData.S = valueS;
                                                break;
                                            // A blank name is replaced by "Unknown N" so that the
                                            // display map always gets a name for that number.
                                            case "name":
                                                constituentData.Name = row[columnIndex];
                                                if (string.IsNullOrWhiteSpace(constituentData.Name))
                                                {
                                                    Logger.WarnFormatted("Failed to determine property name on row {0}, property {1}", rowNumber, constituentNumber );
                                                    constituentData.Name = "Unknown " + constituentNumber;
                                                }
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        Logger.ErrorFormatted("Unexpected data in PSSresults. Header: {0} value: {1}",
                                            headerItem, row[columnIndex]);
                                    }
                                    break;
                            }
                            columnIndex++;
                        }
                    }
                    foreach (var constituentData in constituentDataDictionary.Values)
                    {
                        constituentData.TimeStamp = baseData.TimeStamp;
                        constituentData.IdRec = baseData.IdRec;
                        constituentData.IdSeries = baseData.IdSeries;
                        constituentData.CalName = baseData.CalName;
                        constituentData.ApplicationName = baseData.ApplicationName;
                        constituentData.NumSpec = baseData.NumSpec;
                        constituentData.NumSpecOk = baseData.NumSpecOk;
                        constituentData.NumSpecOkPercent = baseData.NumSpecOkPercent;
                    }
                }
                // Only a surplus is reported. All parsed constituents are still added, but
                // RegisterDataSources exposes only the first ConstituentsCount.
                if (constituentDataDictionary.Count > ConstituentsCount)
                {
                    Logger.WarnFormatted("The number of properties ({0}) in the results file did not match the number of constituents ({1}) configured", constituentDataDictionary.Count, ConstituentsCount );
                    RaiseWarningOccurred(new WarningEventArgs(String.Format("The calibration file used in the HOP program appears to produce {0} constituents. Currently Mirus is only configured to accept {1} constituents." , constituentDataDictionary.Count, ConstituentsCount )));
                }
                foreach (var constituentData in constituentDataDictionary.Values)
                {
                    ConstituentData.Add(constituentData);
                }
            }
            // The file is deleted after parsing so that the next wait detects a new file. A failed
            // delete raises a warning, and the same file would be read again next time.
            try
            {
                File.Delete(filepath);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete results file");
                Logger.Error(ex.Message, ex);
                RaiseWarningOccurred(new WarningEventArgs("Failed to delete Polytec Results file after parsing data"));
            }
        }

        /// <summary>
        /// Reads the last data line of the CSV result table using a fixed column layout. There are
        /// six shared columns, then five per constituent (name, value, U, H, S), and the last three
        /// columns are the spectrum counts. One record per constituent is appended. Parse failures
        /// are gathered into a single error event and false is returned.
        /// </summary>
        public bool ParsePolytecResultTable(string dataFilePath)
        {
            if (!File.Exists(dataFilePath))
            {
                throw new FileNotFoundException("Data file does not exist.", Path.GetFileName(dataFilePath));
            }

            bool parsedSuccessfully = true;

            string[] lines;

            try
            {
                lines = File.ReadAllLines(dataFilePath);
                if (lines.Length == 0)
                {
                    var errorMsg =
                        $"Polytec data file exists but no data is in file. DataPath:{dataFilePath}";
                    Logger.Error(errorMsg);
                    var e = new ErrorEventArgs(errorMsg) { CanRetry = false, CanAbort = false };
                    RaiseErrorOccurred(e);
                    return false;
                }
            }
            catch (Exception ex)
            {
                var e = new ErrorEventArgs("Unable to read Polytec data file.", ex) { CanRetry = false, CanAbort = false };
                RaiseErrorOccurred(e);
                return false;
            }

            // The number of Property_N_Name headers in the first line sets how many constituents
            // are read. Both a higher and a lower configured count raise a warning.
            var rgx = new Regex(@"Property_\d*_Name", RegexOptions.Compiled);
            var propertyValueColumns = rgx.Matches(lines[0]); //one for each property constituent row value

            if (propertyValueColumns.Count <= 0)
            {
                var e = new ErrorEventArgs("Polytec data file is not in expected format. No Property Values. \nEnsure Polytec PSS-S-HOP software is running and is configured properly.") { CanRetry = false, CanAbort = false };
                RaiseErrorOccurred(e);
                return false;
            }

            if (propertyValueColumns.Count < ConstituentsCount)
            {
                RaiseWarningOccurred(new WarningEventArgs("Consitutents count is set higher than actual constituents in Polytec data file. Check settings."));
            }
            if (propertyValueColumns.Count > ConstituentsCount)
            {
                RaiseWarningOccurred(new WarningEventArgs("Consitutents count is set lower than actual constituents in polytec data file. Check settings."));
            }

            // The configured separator is used unless the character at index 9 of the header line
            // differs from it. In that case the file's character is used and a warning is raised.
            var separator = PolytecListSeparator;
            char listSeparator = lines[0][9]; //hardcoding this for updated polytec data format. No delimiters before column 9
            if (!PolytecListSeparator.Contains(listSeparator)) ////use the one specified in file
            {
                Logger.Info("Polytec data file list seperator different than specified in File. Using File list seperator.");
                RaiseWarningOccurred(new WarningEventArgs(String.Format("Polytec data file list seperator is of type '{0}'. validate settings in PSS-S-HOP software.", listSeparator)));
                separator = listSeparator.ToString(CultureInfo.InvariantCulture);
            }

            // Only the last non-blank line is read. It is passed through CsvImporter as a one-line
            // input, and its header row becomes the field array.
            var csvFieldData = new CsvImporter(new StringReader(lines.Last(s => !string.IsNullOrWhiteSpace(s))), separator).ExtractCsvPayload().CsvPayload.Header.ToArray();
            if (lines.Length > 2)
            {
                Logger.DebugFormatted("CSV file currently has {0} lines of data", lines.Length);
            }

            // At least the six shared columns are needed for the indexes below.
            if (csvFieldData.Length < 6)
            {
                var e = new ErrorEventArgs("Polytec data file is not in expected format. Not enough data columns.\nEnsure Polytec PSS-S-HOP software is running and is configured properly.") { CanRetry = false, CanAbort = false };
                RaiseErrorOccurred(e);
                return false;
            }

            var basicData = new PolytechData
            {
                TimeStamp = csvFieldData[0],
                IdRec = csvFieldData[1],
                IdSeries = csvFieldData[2],
                CalName = csvFieldData[3],
                ApplicationName = csvFieldData[4],
                CpfName = csvFieldData[5]
            };

            Logger.DebugFormatted("Found csv data with timestamp: {0}", basicData.TimeStamp);

            var parseFailedOn = new List<string>();

            int tempInteger;
            // The spectrum counts are read from the end of the line, independent of the number of
            // constituents. For example, with 21 fields they are fields 18, 19 and 20.
            if (int.TryParse(csvFieldData[csvFieldData.Length - 3], out tempInteger ))
            {
                basicData.NumSpec = tempInteger;
            }
            else
            {
                Logger.Error(String.Format("numSpec -try int parse failed on:'{0}'", csvFieldData[csvFieldData.Length - 3]));
                parseFailedOn.Add("NumSpec");
                parsedSuccessfully = false;
            }

            if (int.TryParse(csvFieldData[csvFieldData.Length - 2], out tempInteger))
            {
                basicData.NumSpecOk = tempInteger;
            }
            else
            {
                Logger.Error(String.Format("numSpecOk -try int parse failed on:'{0}'", csvFieldData[csvFieldData.Length - 2]));
                parseFailedOn.Add("NumSpecOk");
                parsedSuccessfully = false;
            }

            // An empty percent is skipped without an error. Convert.ToInt32 rounds half to even,
            // so 97.5 becomes 98 and 96.5 becomes 96.
            var percent = csvFieldData[csvFieldData.Length - 1];
            if (!String.IsNullOrEmpty(percent))
            {
                double tempPercent;
                if (double.TryParse(percent, out tempPercent))
                {
                    basicData.NumSpecOkPercent = Convert.ToInt32(tempPercent);
                }
                else
                {
                    Logger.Error(String.Format("numSpecOkPercent -try int parse failed on:'{0}'", csvFieldData[csvFieldData.Length - 1]));
                    parseFailedOn.Add("NumSpecOkPercent");
                    parsedSuccessfully = false;
                }
            }

            // Each constituent starts five columns after the previous one. For example, i = 0 uses
            // columns 6–10 and i = 2 uses columns 16–20.
            for (var i = 0; i < propertyValueColumns.Count; i++)
            {
                var propertyData = new PolytechData(basicData);
                int startIndex = 6 + (5 * i);

                try
                {
                    propertyData.Name = csvFieldData[startIndex];
                }
                catch (Exception ex)
                {
                    Logger.Error(String.Format("Parse property name failed, index was {0}, columns count:{1}", startIndex, csvFieldData.Length), ex);
                    parseFailedOn.Add("PropertyName");
                    parsedSuccessfully = false;
                }

                // Numbers are parsed with en-US rules. The decimal separator is swapped only when
                // the configured DecSep contains a comma.
                var format = new CultureInfo("en-US", false).NumberFormat;
                if (PolytecDecimalSeperator.Contains(","))
                {
                    format.NumberDecimalSeparator = PolytecDecimalSeperator;
                }

                double tempDouble;

                if (double.TryParse(csvFieldData[startIndex + 1], NumberStyles.Number, format, out tempDouble))
                {
                    propertyData.Value = tempDouble;
                }
                else
                {
                    Logger.Error(String.Format("value -try double parse failed on:'{0}'", csvFieldData[startIndex + 1]));
                    parseFailedOn.Add("PropertyValue");
                    parsedSuccessfully = false;
                }

                if (double.TryParse(csvFieldData[startIndex + 2], NumberStyles.Number, format, out tempDouble))
                {
                    propertyData.U = tempDouble;
                }
                else
                {
                    Logger.Error(String.Format("U -try double parse failed on:'{0}'", csvFieldData[startIndex + 2]));
                    parseFailedOn.Add("PropertyU");
                    parsedSuccessfully = false;
                }

                if (double.TryParse(csvFieldData[startIndex + 3], NumberStyles.Number, format, out tempDouble))
                {
                    propertyData.H = tempDouble;
                }
                else
                {
                    Logger.Error(String.Format("H -try double parse failed on:'{0}'", csvFieldData[startIndex + 3]));
                    parseFailedOn.Add("PropertyH");
                    parsedSuccessfully = false;
                }

                if (double.TryParse(csvFieldData[startIndex + 4], NumberStyles.Number, format, out tempDouble))
                {
                    propertyData.S = tempDouble;
                }
                else
                {
                    Logger.Error(String.Format("S -try double parse failed on:'{0}'", csvFieldData[startIndex + 4]));
                    parseFailedOn.Add("PropertyS");
                    parsedSuccessfully = false;
                }

                // A record is added even when some of its fields failed to parse. The failed
                // fields keep their copied or default values.
                ConstituentData.Add(propertyData);
            }

            if (!parsedSuccessfully)
            {
                var propertyNames = new StringBuilder();
                foreach (var name in parseFailedOn)
                {
                    propertyNames.Append(String.Format("{0},", name));
                }

                var e = new ErrorEventArgs(String.Format("Error parsing Polytec data file. Error parsing: {0}", propertyNames)) { CanRetry = false, CanAbort = false };
                RaiseErrorOccurred(e);
                
            }
            return parsedSuccessfully;
        }

        /// <summary>
        /// Starts a plot sample on Enter only when the trigger mode is EnterPress.
        /// TriggerPlotSample allows one sample per plot.
        /// </summary>
        public void HandleEnterPress()
        {
            if (SampleTrigger == SampleTrigger.EnterPress)
            {
                Logger.Info("Trigger sample on enter press");
                TriggerPlotSample();
            }
        }

        public void PostScriptHook(int observer, CycleScriptType scriptType, DeviceScriptStatus scriptStatus, int errorCode, Exception exception)
        {
            
        }

        /// <summary>
        /// Counts consecutive flush cycles and marks the final cycle. For example, with two flushes
        /// per strip the second flush cycle sets the count to 2 and the final flag. In PreMature
        /// mode every cycle is treated as final.
        /// </summary>
        public void PreCycleHook(int observer, int cycle, int completedCycles, bool flush)
        {
            if (flush)
            {
                _flushesStarted++;
                Logger.DebugFormatted("Started flush {0} upon cycle {1} start", _flushesStarted, cycle);
            }
            else
            {
                _flushesStarted = 0;
            }
            if (_flushesStarted == GrainGage.FlushesDuringStrip || GrainGage.CollectionMode == CollectionMode.PreMature )
            {
                Logger.DebugFormatted("Final cycle after {0} flushes", _flushesStarted);
                _finalCycle = true;
            }

            // In FlushStart mode the sample starts as soon as the final cycle begins. PlotEvac
            // mode waits for the weight or moisture value instead.
            if (_finalCycle && SampleTrigger == SampleTrigger.FlushStart)
            {
                Logger.Info("Triggering sample on flush start");
                TriggerPlotSample();

            }
        }

        /// <summary>
        /// Starts a plot sample on the thread pool so that the collector hook is not blocked by the
        /// start delay and the actuator cycle. Exceptions there become an error event. The flag
        /// limits this to one sample until PostPlotHook.
        /// </summary>
        private void TriggerPlotSample()
        {
            if (_nirPlotTriggered)
            {
                Logger.WarnFormatted("Plot sample was already triggered previously");
                return;
            }
            _nirPlotTriggered = true;
            Logger.InfoFormatted("Triggering plot sample measurement");

            Task.Run(() =>
            {
                try
                {
                    TriggerSample();

                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    RaiseErrorOccurred("Error triggering NIR sample", ex);
                }
            });
        }

        /// <summary>
        /// Prepares for a new plot by allowing one results read and resetting the flush count.
        /// </summary>
        public void PrePlotHook(int observer, int currentCycle, int cyclesCompleted)
        {
            _plotDataRetrieved = false;
            _flushesStarted = 0;
            if (_lastLogisticFileWrite.IsRunning)
            {
                // Ensure the logistic file is written out before the polytec PSS-S-HOP software's ascii timeout period
                if (_lastLogisticFileWrite.Elapsed.TotalSeconds > 10)
                {
                    if (DataPosition != null)
                    {
                        // OnDataPositionUpdated rebuilds the same content. Because the file is
                        // gone and the last write was over a second ago, WriteLogisticsFile
                        // rewrites it and waits for it to be consumed.
                        OnDataPositionUpdated(DataPosition);
                    }
                }
            }
        }

        public void PreScriptHook(int observer, CycleScriptType scriptType)
        {
            
        }

        public void SetDataPath(string path) {
        }

        /// <summary>
        /// F3 takes a manual sample using SampleTime as an explicit time, so there is no start
        /// delay and no results read. F5 asks for a reference without waiting, still subject to the
        /// 60 s throttle. Errors are logged and raised as events.
        /// </summary>
        public void HandleKeyPress(Key key, ModifierKeys modifierKeys)
        {
            if (key == Key.F3)
            {
                try
                {
                    RaiseWarningOccurred( new WarningEventArgs("F3 - Manual Sample Trigger"));
                    TriggerSample(false, SampleTime);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    RaiseErrorOccurred(ex.Message, ex);
                }
            } else if (key == Key.F5)
            {
                try
                {
                    Logger.InfoFormatted("Manual reference measurement requested");
                    RaiseWarningOccurred(new WarningEventArgs("F5 - Requesting manual reference measurement"));
                    RequestReferenceMeasurement();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    RaiseErrorOccurred(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Accepts only an IHMGrainGage collector and throws NotSupportedException otherwise.
        /// Handlers on a previously attached gauge are removed first, so attaching twice does not
        /// double them. The value handlers themselves are added only when collection is enabled.
        /// </summary>
        public void AttachToCollector(IPlotCollector collector)
        {
            if (GrainGage != null)
            {
                GrainGage.WeightDataSource.ValueReceived -= WhenWeightReceived;
                GrainGage.MoistureDataSource.ValueReceived -= WhenMoistureReceived;
                GrainGage.CollectionEnabledChanged -= WhenCollectionEnabledChanges;
            }
            GrainGage = collector as IHMGrainGage;
            if (GrainGage == null)
            {
                var e =
                    new ELBELIA.Devices.ErrorEventArgs("attachment requires attachment to GrainGage.")
                    {
                        CanRetry = false,
                        CanAbort = false
                    };
                RaiseErrorOccurred(e);
                throw new NotSupportedException();
            }
            if (GrainGage.AttachedDevices != null)
            {
                Logger.InfoFormatted("Total attached devices {0}", GrainGage.AttachedDevices.Count);
            }
            GrainGage.CollectionEnabledChanged += WhenCollectionEnabledChanges;
            // The actuator is resolved from this gauge's actuator list, so it can only be found
            // after attaching.
            UpdateTriggerActuator();
        }

        /// <summary>
        /// When collection is enabled, one value event is subscribed to mark the end of plot
        /// material: moisture when that data source is enabled, otherwise weight. Both are removed
        /// when collection is disabled.
        /// </summary>
        private void WhenCollectionEnabledChanges(object sender, CollectionEnabledChangedArgs e)
        {
            if (e.NewValue)
            {
                Logger.Debug("Collection enabled");
                if (this.GrainGage.MoistureDataSource.IsEnabled)
                {
                    Logger.Debug("Moisture is enabled. Using this as the plot data received point" );
                    GrainGage.MoistureDataSource.ValueReceived += WhenMoistureReceived;
                }
                else
                {
                    GrainGage.WeightDataSource.ValueReceived += WhenWeightReceived;

                }
            }
            else
            {
                Logger.Debug("Collection disabled");
                GrainGage.WeightDataSource.ValueReceived -= WhenWeightReceived;
                GrainGage.MoistureDataSource.ValueReceived -= WhenMoistureReceived;
            }
        }

        private void WhenMoistureReceived(object sender, DevicePropertyValueReceivedEventArgs e)
        {
            WhenPlotDataRetrieved();
        }

        private void WhenWeightReceived(object sender, DevicePropertyValueReceivedEventArgs e)
        {
            WhenPlotDataRetrieved();
        }

        /// <summary>
        /// Triggers the plot sample only in PlotEvac mode, while the gauge is cycling and the final
        /// cycle has been reached. Earlier cycles only log.
        /// </summary>
        private void WhenPlotDataRetrieved()
        {
            if (SampleTrigger != SampleTrigger.PlotEvac || !GrainGage.IsCycling)
            {
                return;
            }
            if (_finalCycle)
            {
                Logger.InfoFormatted("Triggering polytec plot sample measurement upon final weight retreival");
                TriggerPlotSample();
            }
            else
            {
                Logger.InfoFormatted("Plot data received, but not the final cycle");
            }
        }

        public void CompleteCycle(int observer, int cycle, int completedCycles, bool flush)
        {
           
        }

        public void CompletePlot(int observer, int currentCycle, int completedCycles)
        {
           
        }


        /// <summary>
        /// Removes the gauge handlers and forgets the gauge. UpdateTriggerActuator then returns
        /// early until a new gauge is attached.
        /// </summary>
        public void DetachFromCollector(IPlotCollector collector)
        {
            if (GrainGage != null)
            {
                GrainGage.WeightDataSource.ValueReceived -= WhenWeightReceived;
                GrainGage.MoistureDataSource.ValueReceived -= WhenMoistureReceived;
                GrainGage.CollectionEnabledChanged -= WhenCollectionEnabledChanges;
            }
            GrainGage = null;

        }

        public void PostCycleHook(int observer, int cycle, int completedCycles, bool flush)
        {
           
        }

        /// <summary>
        /// Resets the per-plot flags so that the next plot can trigger a sample and detect its own
        /// final cycle.
        /// </summary>
        public void PostPlotHook(int observer, int currentCycle, int completedCycles)
        {
            _nirPlotTriggered = false;
            _finalCycle = false;
        }

        /// <summary>
        /// The first value request of a plot reads the results before the base lookup. Later
        /// requests in the same plot only use the base lookup on the values already published.
        /// </summary>
        public override PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row)
        {
            if (!_plotDataRetrieved)
            {
                _plotDataRetrieved = true;
                RetrieveNIRPlotData(range, row);
            }
            return base.GetPlotValue(dataSource, observer, completedCycles, range, row);
        }

        /// <summary>
        /// Returns null for every cycle before the final one. On the final cycle the first request
        /// reads the results, and a failed read returns null.
        /// </summary>
        public override CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row)
        {
            if (!_finalCycle)
            {
                return null;
            }
            if (_finalCycle && !_plotDataRetrieved)
            {
                Logger.InfoFormatted("Retreiving NIR data upon cycle data request for {0}, {1} on cycle number {2}",range,row,currentCycle);
                _plotDataRetrieved = true;
                if (!RetrieveNIRPlotData(range, row))
                {
                    Logger.Error("Failed to retreive NIR data on final cycle completion");
                    return null;
                }
            }
            return base.GetCycleValue(dataSource, observer, currentCycle, range, row);
        }

        /// <summary>
        /// Waits for any running sample, reads and publishes the results, and checks that their
        /// ID_REC matches the plot. Returns false when no results file could be read.
        /// ConstituentData is cleared on both paths.
        /// </summary>
        private bool RetrieveNIRPlotData(int range, int row)
        {
            Logger.DebugFormatted("Retreiving NIR data");
            int maxWaitTime;
            // The limit covers a full actuator cycle, the processing delay and 500 ms. For
            // example, 100 + 500 + 100 + 1000 + 500 gives 2200 ms. Without an actuator it is the
            // delay plus SampleTime.
            if (_triggerActuator != null)
            {
                maxWaitTime = _triggerActuator.GetOpenStateTime() + _triggerActuator.GetOpenTransitionTime() +
                              _triggerActuator.GetCloseTransitionTime() +
                              PolytecProcessDataDelay + 500 ;
            }
            else
            {
                maxWaitTime = PolytecProcessDataDelay + SampleTime;
            }

            // A timeout only logs. The results read below goes ahead regardless.
            if (!_sampleEvent.WaitOne(maxWaitTime))
            {
                Logger.Warn("Timeout waiting for sample trigger to complete to receive Polytec data");
            }

            if (!ReadPolytecDataFile())
            {
                Logger.WarnFormatted("Failed to read polytec data file when plot {0}, {1} completed", range, row);

                // Data left in the list is published and cleared so that it does not carry over
                // into the next plot's read.
                if (ConstituentData.Count > 0)
                {
                    Logger.ErrorFormatted("The last constituent data may not have been correctly processed");
                    UpdateDataSourceValues();
                    ConstituentData.Clear();
                }
                return false;
            }

            // The expected ID uses the display range and row of the current position when one is
            // set, and the numeric range and row otherwise.
            var rowPosition = DataPosition != null ? new Tuple<string,string>( DataPosition.DisplayRange, DataPosition.DisplayRow) : new Tuple<string,string>(range.ToString(), row.ToString());
            var idRecValue = CreateRecIdForPlot(rowPosition.Item1, rowPosition.Item2);
            string recIdProperty = (string) _idRecProperty.Value;
            // The rebuilt ID keeps its CSV quotes, for example "3,7" with the quotes. It is
            // compared again without quotes, so a stored value of 3,7 also matches. Only a
            // mismatch in both forms raises the warning.
            if (idRecValue != recIdProperty)
            {
                idRecValue = idRecValue.Replace("\"", String.Empty);
                if (idRecValue != recIdProperty)
                {
                    Logger.WarnFormatted("The last received rec ID: {0} did not match the expected rec ID: {1} when plot {2}, {3} data was retrieved", recIdProperty, idRecValue, range, row  );
                    RaiseWarningOccurred(new WarningEventArgs(string.Format("Polytec results data '{0}' did not match the expected plot number '{1}'.  The NIR data stored in Mirus for this plot may not be correct." , recIdProperty, idRecValue)));
                }
            }
          
            Logger.DebugFormatted("Finished reading {0} constituent data",ConstituentData.Count );
            
            ConstituentData.Clear();

            return true;
        }

        #endregion

        /// <summary>
        /// Marks the first ConstituentsCount value properties as data sources. Callers unregister
        /// all of them first when the count may have changed.
        /// </summary>
        private void RegisterDataSources()
        {
            Logger.DebugFormatted("Registering {0} constituent data sources", ConstituentsCount);
            for (int i = 0; i < ConstituentsCount; i ++)
            {
                _constituentDataSourceProperties[i].AsDataSource();
            }
        }

        /// <summary>
        /// Copies SampleTime into the trigger actuator's open-state time. An actuator that rejects
        /// this with InvalidOperationException has the Sample Time setting removed from the NIR
        /// group. Callers assign _triggerActuator before calling.
        /// </summary>
        private void ValidateActuatorSettings()
        {
	        try
	        {
		        if (SampleTime != _triggerActuator.GetOpenStateTime())
		        {
			        _triggerActuator.SetOpenStateTime(SampleTime);
		        }
	        }
	        catch (InvalidOperationException)
	        {
		        Logger.InfoFormatted("Unable to set Open State time on trigger actuator. Removing Sample time from settings.");
				var sampleTimeProperty = GetProperty(NirPolytecSampleTimePropertyName);
		        if (sampleTimeProperty == null)
		        {
			        Logger.Error("Sample Time property was null.");
				}

		        if (_nirGrouping == null)
		        {
			        Logger.Error("_nir grouping was null.");
				}
				UnregisterSetting(sampleTimeProperty, _nirGrouping );
	        }
        }

        /// <summary>
        /// Resolves TriggerActuatorPort to one of the gauge's actuators, in this order: name or
        /// absolute number in one pass, then the pick list's absolute number, then relative module
        /// number or display name. With no gauge it returns without changes. With None it clears
        /// the actuator. With no match it raises a warning.
        /// </summary>
        private void UpdateTriggerActuator()
        {
            if (GrainGage == null)
            {
                return;
            }
            // Cleared first, so a failed lookup leaves no actuator rather than the previous one.
            _triggerActuator = null;

            if (TriggerActuatorPort == ActuatorPickList.None)
            {
                Logger.DebugFormatted("Trigger actuator not configured");
                return;
            }

            // Each actuator is tested by name and then by absolute number. With the port set to
            // "5", an earlier actuator named "5" wins over a later actuator whose absolute number
            // is 5.
            foreach (var actuator in GrainGage.Actuators)
            {
                if (actuator.Name == TriggerActuatorPort)
                {
                    _triggerActuator = actuator;
                    ValidateActuatorSettings();
                    return ;
                }
                int portAsInt;
                if (int.TryParse(TriggerActuatorPort, out portAsInt ) && portAsInt == actuator.GetAbsoluteActuatorNumber())
                {
                    _triggerActuator = actuator;
                    ValidateActuatorSettings();
                    return;
                }
            }
            Logger.WarnFormatted("Could not find trigger actuator '{0}' based on actuator name or absolute actuator number", TriggerActuatorPort);
            int? absActNum = _actuatorPortsPickList.GetValueAsInt(TriggerActuatorPort);
            if (absActNum.HasValue)
            {
                foreach (var actuator in GrainGage.Actuators)
                {
                    if (actuator.GetAbsoluteActuatorNumber() == absActNum.Value)
                    {
                        _triggerActuator = actuator;
                        ValidateActuatorSettings();
                        return;
                    }
                }
            }
            // The relative module number is tried last, because the same relative number can occur
            // on several modules, and the first actuator in list order is taken. That is why a
            // warning is logged.
            foreach (var actuator in GrainGage.Actuators)
            {
                int portAsInt;
                if (int.TryParse(TriggerActuatorPort, out portAsInt) && actuator.RelativeModuleActuatorNumber() == portAsInt)
                {
                    _triggerActuator = actuator;
                    Logger.WarnFormatted("Setting trigger actuator to {0} based on relative actuator number", _triggerActuator.Name);
                    ValidateActuatorSettings();
                    return;
                }
                if (TriggerActuatorPort == actuator.GetDisplayName())
                {
                    _triggerActuator = actuator;
                    ValidateActuatorSettings();
                    return;
                }
            }
            Logger.WarnFormatted("Failed to find trigger actuator '{0}' with absolute number '{1}'", TriggerActuatorPort, absActNum);
            RaiseWarningOccurred(new WarningEventArgs($"Failed to find trigger actuator '{TriggerActuatorPort}' on the {GrainGage.Name} GrainGage.  Update your trigger actuator for the Polytec plugin in setup."));
        }

        /// <summary>
        /// Registers the six user settings in the NIR group with their ranges: 1–20 constituents,
        /// and 0–20000 ms for the start delay, sample time and processing timeout.
        /// </summary>
        private void RegisterSettings()
        {
            _nirGrouping = new DevicePropertyGrouping("NIR", "Settings")
            {
                CategoryDisplayName = "NIR",
                GroupDisplayName = "Settings"
            };

            RegisterProperty<int>(
                    NirNumConstituentsPropertyName,
                    new DevicePropertyMetadata("Constituents",
                                                "The number of Constituents the NIR device is configured to capture.")
                    , new DevicePropertyValueMetadata(new NumericPropertyValueValidator(1, 20),
                            DevicePropertyUnits.None))
                    .AsSetting(_nirGrouping );

            RegisterProperty<int>(
                    NirStartDelayTimePropertyName,
                    new DevicePropertyMetadata("Start Delay Time",
                                                "The time in milliseconds to delay before triggering NIR scan."),
                                                new DevicePropertyValueMetadata(
                                                new NumericPropertyValueValidator(0, 20000),
                                                new DevicePropertyUnits(Unit.Milliseconds, Unit.Milliseconds, Unit.Milliseconds)))
                    .AsSetting(_nirGrouping );

            // The pick list shows labels from ConvertSampleTriggerToString. The help text explains
            // that External stops this device from starting plot samples itself.
            RegisterProperty<SampleTrigger>(() => SampleTrigger, new DevicePropertyMetadata("Sample Trigger",
                "The event used to trigger an NIR plot measurement. 'External' will disable the Polytec plugin from triggering plot measurements so that an external event (i.e. Conditional Action Plugin) can initiate the sample reading")
                 ,new DevicePropertyValueMetadata(new EnumPickListValueFormatter<SampleTrigger>(ConvertSampleTriggerToString)))
                .AsSetting(_nirGrouping );

            RegisterProperty<String>(
                NirPolytecActuatorPortPropertyName,
                    new DevicePropertyMetadata("Trigger Port", "This is the actuator port in which the triggering cable is connected. This cable is what is used to trigger the sample.")
                    , new DevicePropertyValueMetadata(_actuatorPortsPickList))
                    .AsSetting(_nirGrouping );

            RegisterProperty<int>(
                NirPolytecSampleTimePropertyName,
                    new DevicePropertyMetadata("Sample Time", "The length of time to capture sample in milliseconds.")
                    , new DevicePropertyValueMetadata(
                            new NumericPropertyValueValidator(0, 20000),
                            new DevicePropertyUnits(Unit.Milliseconds, Unit.Milliseconds, Unit.Milliseconds)))
                    .AsSetting(_nirGrouping );

            RegisterProperty<int>(
                NirPolytecProcessDataTimePropertyName,
                    new DevicePropertyMetadata("Process data timeout", "The max time in milliseconds to wait for the Polytec software to process the data and deliver the data file. Default: 1000")
                    , new DevicePropertyValueMetadata(new NumericPropertyValueValidator(0, 20000),
                            new DevicePropertyUnits(Unit.Milliseconds, Unit.Milliseconds, Unit.Milliseconds)))
                    .AsSetting(_nirGrouping );

        }

        /// <summary>
        /// Display labels for the trigger modes. An undefined enum value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string ConvertSampleTriggerToString(SampleTrigger arg)
        {
            switch (arg)
            {
                case SampleTrigger.External:
                    return "External (Conditional Action)";
                case SampleTrigger.FlushStart:
                    return "Flush Start";
                case SampleTrigger.EnterPress:
                    return "Enter Press";
                case SampleTrigger.PlotEvac:
                    return "Plot Evac";
                default:
                    throw new ArgumentOutOfRangeException(nameof(arg), arg, null);
            }
        }

        /// <summary>
        /// Registers the shared detail properties once: timestamp, record and series IDs,
        /// calibration, application and CPF names, and the spectrum counts. The count properties
        /// accept any int. They must exist before CreateDatasourceConsitituents attaches them to
        /// every value property.
        /// </summary>
        private void RegisterIdenticalConstituentProperties()
        {
            var defaultUnit = new DevicePropertyUnits(Unit.None, Unit.None, Unit.None);
            var validatorNum = new NumericPropertyValueValidator(int.MinValue, int.MaxValue);

            _timeStampProperty = RegisterDetachedProperty<string>(NirDependancyTimestampPropertyName, new DevicePropertyMetadata(NirDependancyTimestampPropertyName));
            _idRecProperty = RegisterDetachedProperty<string>(NirDependancyIdRecPropertyName, new DevicePropertyMetadata(NirDependancyIdRecPropertyName));
            _idSeriesProperty = RegisterDetachedProperty<string>(NirDependancyIdSeriesPropertyName, new DevicePropertyMetadata(NirDependancyIdSeriesPropertyName));
            _calNameProperty = RegisterDetachedProperty<string>(NirDependancyCalNamePropertyName, new DevicePropertyMetadata(NirDependancyCalNamePropertyName));
            _applicationProperty = RegisterDetachedProperty<string>(NirDependancyApplicationNamePropertyName, new DevicePropertyMetadata(NirDependancyApplicationNamePropertyName));
            _cpfNameProperty = RegisterDetachedProperty<string>(NirDependancyCpfNamePropertyName, new DevicePropertyMetadata(NirDependancyCpfNamePropertyName));
            _numSpecProperty = RegisterDetachedProperty<int>(NirDependancyNumSpecPropertyName, new DevicePropertyMetadata(NirDependancyNumSpecPropertyName), new DevicePropertyValueMetadata(validatorNum, defaultUnit));
            _numSpecOkProperty = RegisterDetachedProperty<int>(NirDependancyNumSpecOkPropertyName, new DevicePropertyMetadata(NirDependancyNumSpecOkPropertyName), new DevicePropertyValueMetadata(validatorNum, defaultUnit));
            _numSpecOkPercentProperty = RegisterDetachedProperty<int>(NirDependancyNumSpecOkPercentPropertyName, new DevicePropertyMetadata(NirDependancyNumSpecOkPercentPropertyName), new DevicePropertyValueMetadata(validatorNum, defaultUnit));
           
        }

        /// <summary>
        /// Creates count value properties numbered from 1, each with name, U, H and S dependents
        /// and all the shared properties as further dependents. Values are limited to the
        /// single-precision range, with 4 decimals checked and formatted. Each value property is
        /// added to _constituentDataSourceProperties in order.
        /// </summary>
        private void CreateDatasourceConsitituents(int count)
        {
            var decimalValidator = new DecimalPropertyValueValidator(Single.MinValue, Single.MaxValue, 4);
            var decimalFormatter = new DecimalValueFormatter(5, 4);
            var defaultUnits = new DevicePropertyUnits(Unit.None, Unit.None, Unit.None);
            

            for (int i = 1; i <= count; i++)
            {
                var dataSourceKey = String.Format("{0}{1}", NirDataSourceValuePropertyName, i);
                var dataSourceProperty = RegisterDetachedProperty<double>(dataSourceKey, new DevicePropertyMetadata(dataSourceKey),
                    new DevicePropertyValueMetadata(decimalValidator, decimalFormatter,defaultUnits ));

                var constituentName = string.Format("{0}{1}", NirDependancyNamePropertyName, i);
                RegisterDetachedProperty<string>(constituentName, new DevicePropertyMetadata(constituentName))
                    .AsDependency(dataSourceProperty);
                
                var uKey = String.Format("{0}{1}", NirDependancyUPropertyName, i);
                RegisterDetachedProperty<double>(uKey, new DevicePropertyMetadata(uKey),
                    new DevicePropertyValueMetadata(decimalValidator, decimalFormatter, defaultUnits))
                    .AsDependency(dataSourceProperty);
                
                var hKey = String.Format("{0}{1}", NirDependancyHPropertyName, i);
                RegisterDetachedProperty<double>(hKey, new DevicePropertyMetadata(hKey),
                    new DevicePropertyValueMetadata(decimalValidator, decimalFormatter, defaultUnits))
                    .AsDependency(dataSourceProperty);

                var sKey = String.Format("{0}{1}", NirDependancySPropertyName, i);
                RegisterDetachedProperty<double>(sKey, new DevicePropertyMetadata(sKey),
                new DevicePropertyValueMetadata(decimalValidator, decimalFormatter, defaultUnits))
                .AsDependency(dataSourceProperty);

                // The same shared property objects are attached as dependencies of every value
                // property, so one write in UpdateDataSourceValues applies to all constituents.
                _timeStampProperty.AsDependency(dataSourceProperty);

                _idRecProperty.AsDependency(dataSourceProperty);
                
                _idSeriesProperty.AsDependency(dataSourceProperty);
                
                _calNameProperty.AsDependency(dataSourceProperty);
                
                _applicationProperty.AsDependency(dataSourceProperty);
                
                _cpfNameProperty.AsDependency(dataSourceProperty);
                
                _numSpecProperty.AsDependency(dataSourceProperty);
                
                _numSpecOkProperty.AsDependency(dataSourceProperty);
                
                _numSpecOkPercentProperty.AsDependency(dataSourceProperty);
                
                _constituentDataSourceProperties.Add(dataSourceProperty);
            }
        }

        /// <summary>
        /// Unregisters every created value property, not just the first ConstituentsCount, so a
        /// reduced count leaves none registered before RegisterDataSources runs again.
        /// </summary>
        private void UnRegisterDataSources()
        {
            foreach (var constituent in _constituentDataSourceProperties)
            {
                UnregisterDataSource(constituent);
            }
        }
    }
}
