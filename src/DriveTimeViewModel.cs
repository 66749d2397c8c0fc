/*
 * Backs the drive-time dialog. It holds the user's choices: the input table, the unique and
 * optional fields, the zone costs and units, the routing service, the output table and mode, and
 * the colour theme. It validates them, and when Process runs it turns them into a
 * DriveTimeTaskInput that a background CreateDriveTimeTask receives. The view model subscribes to
 * its own PropertyChanged and to every Zone and OptionalField it creates, so one change cascades
 * through the reconcile methods that reset field lists, output names, validation flags and command
 * states. A hidden sample table is restyled and exported to a bitmap to preview zone colours, and
 * _suspend silences those redraws during bulk updates. Task callbacks marshal to the UI dispatcher
 * to lock, release, map, commit or revert the tables involved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DriveTime.Controls;
using DriveTime.Dialog;
using DriveTime.Model;
using DriveTime.Properties;
using DriveTime.Styles;
using DriveTimeApi;
using DriveTimeApi.Model;
using DriveTimeApi.Service;
using MapInfo.AddIns.Common;
using MapInfo.Data;
using MapInfo.Engine;
using MapInfo.Styles;
using MapInfo.Types;
using MapInfo.Types.Controls;
using MapInfo.Types.Data;
using MapInfo.Types.MapBasic;
using ApiAuth = DriveTimeApi.Service.ApiAuth;
using BandingStyle = DriveTimeApi.Model.BandingStyle;
using Brush = DriveTime.Styles.Brush;
using Color = System.Drawing.Color;
using Column = MapInfo.Data.Column;
using ColorPaletteColor = MapInfo.Types.ColorPaletteUtilities.ColorPaletteColor;
using ColorGroup = MapInfo.Types.ColorPaletteUtilities.ColorGroup;
using ColorGroupType = MapInfo.Types.ColorPaletteUtilities.ColorGroupType;
using CompositeStyle = MapInfo.Styles.CompositeStyle;
using DataFormat = MapInfo.Types.Data.DataFormat;
using DelegateCommand = MapInfo.AddIns.Common.DelegateCommand;
using Enum = System.Enum;
using IColumn = MapInfo.Types.Data.IColumn;
using ITable = MapInfo.Types.Data.ITable;
using ITask = MapInfo.Types.ITask;
using IWindowInfo = MapInfo.Types.IWindowInfo;
using Key = MapInfo.Data.Key;
using LiApiSubscriptionInfo = MapInfo.Types.LiApiSubscriptionInfo;
using MIDbType = MapInfo.Data.MIDbType;
using Pen = DriveTime.Styles.Pen;
using PreferencePath = MapInfo.Types.MapBasic.PreferencePath;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Size = System.Drawing.Size;
using Table = DriveTime.Model.Table;
using TableType = MapInfo.Types.Data.TableType;
using Task = System.Threading.Tasks.Task;
using WhichCollection = MapInfo.Types.Controls.DualColorScheme.WhichCollection;

namespace DriveTime.ViewModel
{
    /// <summary>
    /// IDataErrorInfo is served through the indexer for OutputFileName only. Zone costs reach the
    /// Validate method through the callback registered with Validator in the constructor.
    /// </summary>
    public sealed class DriveTimeViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Constants

        /// <summary>
        /// Starting pen for preview styles. GetSelectedTheme hands out this same instance and
        /// overwrites its pattern, width and colour whenever the chosen colour group carries style
        /// attributes, so later themes start from whatever values the last one left.
        /// </summary>
        private static readonly Pen DefaultSamplePen = new Pen
        {
            Width = 1,
            Pattern = 2,
            Color = Color.FromArgb(0, 0, 0, 0)
        };

        /// <summary>
        /// Fallback group used when the saved theme id matches nothing and whenever
        /// GetSelectedTheme cannot find exactly one matching group. Its seven colours cover the
        /// highest index ApplyStyles reads, which is index 6 for six zones. Its Id is what
        /// OnSaveAsDefaultCommand_Executed stores when no group is selected.
        /// </summary>
        private static readonly ColorGroup DefaultColorGroup = new ColorGroup
        {
            GroupName = "Blues",
            NumOfColors = 7,
            Id = "SSH5",
            Colors = new ObservableCollection<ColorPaletteColor>
            {
                new ColorPaletteColor
                {
                    ColorLetter = "B",
                    ColorNum = 1,
                    R = 239,
                    G = 243,
                    B = 255
                },
                new ColorPaletteColor
                {
                    ColorLetter = "D",
                    ColorNum = 2,
                    R = 198,
                    G = 219,
                    B = 239
                },
                new ColorPaletteColor
                {
                    ColorLetter = "F",
                    ColorNum = 3,
                    R = 158,
                    G = 202,
                    B = 225
                },
                new ColorPaletteColor
                {
                    ColorLetter = "G",
                    ColorNum = 4,
                    R = 107,
                    G = 174,
                    B = 214
                },
                new ColorPaletteColor
                {
                    ColorLetter = "H",
                    ColorNum = 5,
                    R = 66,
                    G = 146,
                    B = 198
                },
                new ColorPaletteColor
                {
                    ColorLetter = "J",
                    ColorNum = 6,
                    R = 33,
                    G = 113,
                    B = 181
                },
                new ColorPaletteColor
                {
                    ColorLetter = "L",
                    ColorNum = 7,
                    R = 8,
                    G = 69,
                    B = 148
                }
            }
        };

        /// <summary>
        /// MapBasic "Pen (...) Brush (...)" clauses, one slot per zone for up to six zones.
        /// ApplyStyles fills them, UpdateSampleImage applies them to the sample table, and
        /// CreateDriveTimeApiParam sends the first N of them with the request. Being static, the
        /// array is shared by every instance. ApplyStyles compares new strings against the old
        /// contents to decide whether the preview table needs restyling.
        /// </summary>
        private static readonly string[] Styles = new string[6];

        #endregion

        #region Private Fields

        /// <summary>
        /// Count of non-empty zones at the last successful preview. Styles depend only on that
        /// count, so DriveTimeViewModel_PropertyChanged skips a redraw when a cost edit leaves the
        /// count unchanged. It is null until the first preview completes.
        /// </summary>
        private int? _prevZoneCount;

        private readonly IMapInfoPro _pro;
        private Table _selectedInputTable = null;
        private TravelBoundaryMethodType _travelBoundaryMethodType;
        private CommuteMode _commuteMode;
        /// <summary>
        /// Holds a DistanceUnit or a TimeUnit boxed as Enum, depending on TravelBoundaryMethodType.
        /// ValidateCost and CreateDriveTimeApiParam cast it back to the matching type, so the two
        /// fields must stay in step; the TravelBoundaryMethodType setter reassigns it for that
        /// reason.
        /// </summary>
        private Enum _selectedCostUnit;
        private bool _isAdvancedOptionsVisible;
        private string _outputFileName;
        /// <summary>
        /// Output name without folder or extension, for display only. It is set only through the
        /// DisplayFileName setter.
        /// </summary>
        private string _displayFileName;
        /// <summary>
        /// Wraps the application's main window handle so the WinForms SaveFileDialog opened in
        /// OnSelectOutputTableCommand_Executed is owned by it.
        /// </summary>
        private readonly WindowWrapper _proWindow;
        private FieldsCollection _fieldNames1;
        private TablesCollection _tabCollection;
        private DataFormat _outputTableFormat;

        private readonly ICommand _processOutputCommand;
        /// <summary>
        /// Both unique-id fields hold the EmptyField_Text placeholder instead of null when no field
        /// is chosen. Validation checks compare against that placeholder, and
        /// CreateDriveTimeTaskInput turns it back into null.
        /// </summary>
        private string _uniqueId2 = Resources.EmptyField_Text;
        private string _uniqueId1 = Resources.EmptyField_Text;
        /// <summary>
        /// Cached LiApi access token. GetLiApiAuthenticationInformation fills it, and
        /// InvalidateLiApiCredentials clears it so the next request fetches a fresh one.
        /// </summary>
        private string _accessToken;
        private BitmapImage _sampleBitmapImage;
        private string _sampleTablePath = null;
        private ColorGroup _selectedColorGroup;
        /// <summary>
        /// Aliases of the hidden per-zone query tables. The alias at index i selects zone i + 1 of
        /// the sample table. SetupSampleImageTables appends to this list, and CleanUpSampleImage
        /// closes the tables and empties it.
        /// </summary>
        private readonly List<string> _sampleTables = new List<string>();
        /// <summary>
        /// Handle on the sample table opened through the MapInfo.Data session. It is kept across
        /// previews and is closed only when CleanUpSampleImage runs with closeMdalTable true. While
        /// it is null, UpdateSampleImage does nothing.
        /// </summary>
        private MapInfo.Data.Table _sampleTable = null;

        private readonly ICommand _revertOutputCommand;
        private readonly ICommand _commitOutputCommand;
        private DriveTimeService _selectedService;
        private string _selectedServiceUserId;
        private double _smoothing;
        private double _layerTranslucency;
        /// <summary>
        /// While true, UpdateSampleImage returns immediately, Validated raises no
        /// CanExecuteChanged, and cost notifications are not turned into redraws. It is set around
        /// zone creation and around the bulk re-notification of zone costs.
        /// </summary>
        private bool _suspend = false;
        private long _numPointsToProcess = 0;
        private string _liApiCreditBalance;
        private double _liApiProcessingCost;
        private bool _loggedIntoLiApi;
        private string _processButtonDisabledToolTip;

        private SwitchEnum _overlappingRegions;
        private SwitchEnum _returnHoles;
        private SwitchEnum _returnIslands;

        private double _offRoadTravelLimit;
        private DistanceUnit _offRoadTravelUnit;
        private double _offRoadTravelSpeed;
        private SpeedUnit _offRoadTravelSpeedUnit;
        private HistoricTrafficTimeBucketOption _historicTrafficTimeBucket;
        private bool _autoMapResults;
        /// <summary>
        /// Server description last chosen. It is passed to ServerListDialog so the dialog opens on
        /// the current server.
        /// </summary>
        private ServerInfo _info;
        /// <summary>
        /// Remembers which palette collection the chosen group came from. It selects the single-hue
        /// or multi-hue scheme list in GetSelectedTheme and decides the saved DT_COLORSCHEME.
        /// </summary>
        private WhichCollection _whichCollection = WhichCollection.Sequential;
        private OutputMode _outputMode = OutputMode.None;
        /// <summary>
        /// Cached non-graphic columns of the input table. ResetFieldComboBoxes refreshes it, and
        /// PreProcessing sets it to null after closing a selection table, which makes
        /// ValidateOutputTableStructure reload it on next use.
        /// </summary>
        private IColumn[] _selectedInputTableCols = null;
        /// <summary>
        /// Result of the last ValidateOutputTableStructure run. HasValidationError refuses to
        /// process while it is false.
        /// </summary>
        private bool _outputTableStructureValidationPassed;
        /// <summary>
        /// Serialises token fetches in GetLiApiAuthenticationInformation, which the service may
        /// call from worker threads.
        /// </summary>
        private readonly object _syncLock = new object();

        #endregion

        #region Events

        /// <summary>
        /// The constructor also subscribes the view model's own handler here, so every
        /// OnPropertyChanged call additionally runs DriveTimeViewModel_PropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Construction

        /// <summary>
        /// Order matters here. The service must exist before zones are sized, and zones must exist
        /// before SetDefaultsFromSettings copies saved costs into them. The commands are created
        /// afterwards, so the null-conditional RaiseCanExecuteChanged calls reached from the
        /// setters during defaults do nothing yet.
        /// </summary>
        public DriveTimeViewModel(IMapInfoPro pro)
        {
            _pro = pro;
            // NativePlus is the output format until GetOutputFileNameAndPath derives one from the
            // input table or the save dialog picks NativeX.
            _outputTableFormat = DataFormat.NativePlus;
            _proWindow = new WindowWrapper(pro.MainHwnd);

            // Each enum's values are boxed as Enum so one list type serves every combo box in the
            // view.
            Switches = Enum.GetValues(typeof(SwitchEnum)).Cast<Enum>();
            DistanceUnits = Enum.GetValues(typeof(DistanceUnit)).Cast<Enum>();
            TimeUnits = Enum.GetValues(typeof(TimeUnit)).Cast<Enum>();
            SpeedUnits = Enum.GetValues(typeof(SpeedUnit)).Cast<Enum>();
            HistoricTrafficTimeBuckets = Enum.GetValues(typeof(HistoricTrafficTimeBucketOption)).Cast<Enum>();
            OutputModes = Enum.GetValues(typeof(OutputMode)).Cast<Enum>();
            Zones = new ObservableCollection<Zone>();

            // Fourth zone may or may not be available, depends on the selected service.
            _selectedService = CreateService(true);
            // The LitreApi service gets three zones, and any other service, or none, gets six. The
            // field assignment above skips the SelectedService setter, so ReconcileZonesCollection
            // does not run here and the count is set inline to the same rule.
            var totalNumberOfZones = _selectedService?.ServiceType == ServiceType.LitreApi ? 3 : 6;

            // Suspended so that UpdateSampleImage stays quiet while the zones are being created.
            _suspend = true;
            for (var i = Zones.Count; i < totalNumberOfZones; i++)
            {
                Zones.Add(new Zone());
                // Each zone's Cost and ImageSource notifications feed
                // DriveTimeViewModel_PropertyChanged, which may redraw the preview.
                Zones[i].PropertyChanged += DriveTimeViewModel_PropertyChanged;
            }
            _suspend = false;

            // Defaults go through the public setters so their side effects run. ResetDriveTimeType
            // is called explicitly because the method and mode setters only call it on a change,
            // and DriveTimeType would stay null if the saved values equalled the field defaults.
            SetDefaultsFromSettings();
            ResetDriveTimeType();

            // Process is enabled by OnProcessCommand_CanExecute, which also refreshes the tooltip
            // that explains why the button is disabled.
            ProcessCommand = new DelegateCommand(OnProcessCommand_Executed, OnProcessCommand_CanExecute);
            // These three commands travel with every task in DriveTimeTaskInput. Revert and commit
            // are enabled only when the output table named by their parameter has pending edits.
            _processOutputCommand = new DelegateCommand(ProcessOutputCommand_Executed);
            _revertOutputCommand = new DelegateCommand(RevertOutputCommand_Executed, TaskCommand_CanExecute);
            _commitOutputCommand = new DelegateCommand(CommitOutputCommand_Executed, TaskCommand_CanExecute);

            // Closes the window passed as the parameter when it is an IWindowInfo; any other
            // parameter is ignored.
            CloseCommand = new DelegateCommand(o => (o as IWindowInfo)?.Close(false));
            // Parses the parameter as a URI and opens it through the shell. Any failure, including
            // a parameter that yields no usable URI, is swallowed, so the button then does
            // nothing.
            UpgradePlanCommand = new DelegateCommand(parameter =>
            {
                try
                {
                    Uri.TryCreate(parameter as string, UriKind.RelativeOrAbsolute, out var uri);
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri));
                }
                catch (Exception)
                {
                }
            });
            ToggleMoreOptionsCommand = new DelegateCommand(o => IsAdvancedOptionsVisible = !IsAdvancedOptionsVisible);
            SelectOutputTableCommand = new DelegateCommand(OnSelectOutputTableCommand_Executed);
            HelpCommand = new DelegateCommand(o => _pro.OpenHelp(10004));
            OpenSettingsCommand = new DelegateCommand(OnOpenSettingCommand_Executed);

            // Save-as-default needs only valid zones, unlike Process, which also needs a table, an
            // output name, a mode and the service checks of HasValidationError.
            SaveAsDefaultCommand = new DelegateCommand(OnSaveAsDefaultCommand_Executed, o =>
            {
                string errMsg;
                return !HasZonesValidationError(out errMsg);
            });

            ResetDefaultCommand = new DelegateCommand(OnResetDefaultCommand_Executed);
            ColorPaletteColorChangedCommand = new DelegateCommand(OnColorPaletteColorChangedCommand_Executed);
            OptionalFields = new ObservableCollection<OptionalField>();
            // The view model listens to itself, so its own property changes drive the cascade in
            // DriveTimeViewModel_PropertyChanged.
            PropertyChanged += DriveTimeViewModel_PropertyChanged;
            // Registers Validate as the validation callback and Validated as the callback that
            // refreshes command states.
            Validator.Init(Validate, Validated);
            // Loads the credit balance for the initial service. For LitreApi this happens on a
            // worker thread; otherwise the balance is set to "not available".
            RefreshLiApiCredits();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// There is no equality check, so assigning the same group still notifies and redraws the
        /// preview.
        /// </summary>
        public ColorGroup SelectedColorGroup
        {
            get => _selectedColorGroup;
            set
            {
                _selectedColorGroup = value;
                OnPropertyChanged("SelectedColorGroup");
                UpdateSampleImage();
            }
        }

        public long NumPointsToProcess
        {
            get => _numPointsToProcess;
            set
            {
                if (value != _numPointsToProcess)
                {
                    _numPointsToProcess = value;
                    OnPropertyChanged(nameof(NumPointsToProcess));
                }
            }
        }

        public string LiApiCreditBalance
        {
            get => _liApiCreditBalance;
            set
            {
                if (value != _liApiCreditBalance)
                {
                    _liApiCreditBalance = value;
                    OnPropertyChanged(nameof(LiApiCreditBalance));
                }
            }
        }

        /// <summary>
        /// Formats the balance with the "N" format under DefaultThreadCurrentUICulture; 1234.5
        /// becomes "1,234.50" under an English culture. A null value shows the not-available text.
        /// This is called from the worker task in RefreshLiApiCredits, so LiApiCreditBalance is
        /// raised off the UI thread.
        /// </summary>
        private void SetLiApiCreditBalance(double? value)
        {
            if (value.HasValue)
            {
                try
                {
                    LiApiCreditBalance = string.Format(CultureInfo.DefaultThreadCurrentUICulture, "{0:N}", value);
                }
                catch (FormatException)
                {
                    LiApiCreditBalance = Resources.Credit_Information_Not_Available;
                }
            }
            else
            {
                LiApiCreditBalance = Resources.Credit_Information_Not_Available;
            }
        }

        /// <summary>
        /// Estimated credits for the run, computed in RefreshLiApiProcessingCost as three per input
        /// point.
        /// </summary>
        public double LiApiProcessingCost
        {
            get => _liApiProcessingCost;
            set
            {
                if (value != _liApiProcessingCost)
                {
                    _liApiProcessingCost = value;
                    OnPropertyChanged(nameof(LiApiProcessingCost));
                }
            }
        }

        public string ProcessButtonDisabledToolTip
        {
            get => _processButtonDisabledToolTip;
            set
            {
                if (value != _processButtonDisabledToolTip)
                {
                    _processButtonDisabledToolTip = value;
                    OnPropertyChanged(nameof(ProcessButtonDisabledToolTip));
                }
            }
        }

        public ICommand ProcessCommand { get; }

        public ICommand HelpCommand { get; }

        public ICommand CloseCommand { get; }

        public ICommand OpenSettingsCommand { get; }

        public ICommand UpgradePlanCommand { get; }

        public ICommand ToggleMoreOptionsCommand { get; }

        public ICommand SelectOutputTableCommand { get; }

        public ICommand SaveAsDefaultCommand { get; }

        public ICommand ResetDefaultCommand { get; }

        public ICommand ColorPaletteColorChangedCommand { get; }

        public ObservableCollection<Zone> Zones { get; }

        public ObservableCollection<OptionalField> OptionalFields { get; }

        /// <summary>
        /// The comparison is by reference, so re-selecting the same entry object resets nothing.
        /// Reconciliation runs before the notification, so bindings already see the new output name
        /// and field lists when they react.
        /// </summary>
        public Table SelectedInputTable
        {
            get => _selectedInputTable;
            set
            {
                if (!ReferenceEquals(value, _selectedInputTable))
                {
                    _selectedInputTable = value;
                    ReconcileWithSelectedInputTable();
                    OnPropertyChanged("SelectedInputTable");
                }
            }
        }

        /// <summary>
        /// Created lazily from the application's catalog on first access and then reused. Refresh
        /// updates it in place rather than replacing it.
        /// </summary>
        public TablesCollection TableCollection => _tabCollection ?? (_tabCollection = new TablesCollection(_pro.Catalog));

        /// <summary>
        /// Null or empty input is normalised to the placeholder, so UniqueId1 is never null or
        /// empty after a set. A change re-runs the optional-field reconciliation, and through the
        /// self-subscribed handler it also re-runs ValidateOutputTableStructure.
        /// </summary>
        public string UniqueId1
        {
            get => _uniqueId1;
            set
            {
                if (value != _uniqueId1)
                {
                    _uniqueId1 = string.IsNullOrEmpty(value) ? Resources.EmptyField_Text : value;
                    OnPropertyChanged(nameof(UniqueId1));
                    ReconcileUniqueFieldNamesCollection();
                }
            }
        }

        /// <summary>
        /// Same normalisation as UniqueId1. Its value is excluded from every optional field list by
        /// ReconcileOptionalFieldNamesCollection.
        /// </summary>
        public string UniqueId2
        {
            get => _uniqueId2;
            set
            {
                if (value != _uniqueId2)
                {
                    _uniqueId2 = string.IsNullOrEmpty(value) ? Resources.EmptyField_Text : value;
                    OnPropertyChanged(nameof(UniqueId2));
                    ReconcileOptionalFieldNamesCollection();
                }
            }
        }

        /// <summary>
        /// A new field list clears UniqueId1 back to the placeholder, which in turn clears and
        /// disables the optional fields via ReconcileUniqueFieldNamesCollection.
        /// </summary>
        public FieldsCollection FieldNames1
        {
            get => _fieldNames1;
            set
            {
                _fieldNames1 = value;
                OnPropertyChanged("FieldNames1");
                UniqueId1 = null;
            }
        }

        /// <summary>
        /// Switching method swaps the CostUnit list and picks a default unit: the application's
        /// preferred distance unit for Distance, minutes otherwise. The self-subscribed handler
        /// then re-raises Cost on every zone so entered values are checked against the new unit.
        /// </summary>
        public TravelBoundaryMethodType TravelBoundaryMethodType
        {
            get => _travelBoundaryMethodType;
            set
            {
                if (_travelBoundaryMethodType != value)
                {
                    _travelBoundaryMethodType = value;
                    OnPropertyChanged("TravelBoundaryMethodType");
                    OnPropertyChanged("CostUnit");
                    // The cast to Enum lets the two branches, which yield different enum types,
                    // share one conditional expression.
                    SelectedCostUnit = _travelBoundaryMethodType == TravelBoundaryMethodType.Distance ? (Enum)DriveTimeAddIn.GetProPrefDistanceUnit() : TimeUnit.Minute;
                    ResetDriveTimeType();
                }
            }
        }

        /// <summary>
        /// Changing mode renames the output, since DriveTimeType and the derived file name depend
        /// on it.
        /// </summary>
        public CommuteMode CommuteMode
        {
            get => _commuteMode;
            set
            {
                if (_commuteMode != value)
                {
                    _commuteMode = value;
                    OnPropertyChanged("CommuteMode");
                    ResetDriveTimeType();
                }
            }
        }

        public SwitchEnum OverlappingRegions
        {
            get => _overlappingRegions;
            set
            {
                if (value != _overlappingRegions)
                {
                    _overlappingRegions = value;
                    OnPropertyChanged("OverlappingRegions");
                }
            }
        }

        /// <summary>
        /// Switched On means holes are left out of the result; CreateDriveTimeApiParam sends
        /// ReturnHoles = false in that case.
        /// </summary>
        public SwitchEnum ReturnHoles
        {
            get => _returnHoles;
            set
            {
                if (_returnHoles != value)
                {
                    _returnHoles = value;
                    OnPropertyChanged("ReturnHoles");
                }
            }
        }

        /// <summary>
        /// Switched On means islands are left out of the result, mirroring ReturnHoles.
        /// </summary>
        public SwitchEnum ReturnIslands
        {
            get => _returnIslands;
            set
            {
                if (_returnIslands != value)
                {
                    _returnIslands = value;
                    OnPropertyChanged("ReturnIslands");
                }
            }
        }

        /// <summary>
        /// double.Equals treats NaN as equal to NaN, so assigning NaN twice raises no second
        /// notification.
        /// </summary>
        public double OffRoadTravelLimit
        {
            get => _offRoadTravelLimit;
            set
            {
                if (!_offRoadTravelLimit.Equals(value))
                {
                    _offRoadTravelLimit = value;
                    OnPropertyChanged("OffRoadTravelLimit");
                }
            }
        }

        public DistanceUnit OffRoadTravelUnit
        {
            get => _offRoadTravelUnit;
            set
            {
                if (_offRoadTravelUnit != value)
                {
                    _offRoadTravelUnit = value;
                    OnPropertyChanged("OffRoadTravelUnit");
                }
            }
        }

        public double OffRoadTravelSpeed
        {
            get => _offRoadTravelSpeed;
            set
            {
                if (!_offRoadTravelSpeed.Equals(value))
                {
                    _offRoadTravelSpeed = value;
                    OnPropertyChanged("OffRoadTravelSpeed");
                }
            }
        }

        public SpeedUnit OffRoadTravelSpeedUnit
        {
            get => _offRoadTravelSpeedUnit;
            set
            {
                if (_offRoadTravelSpeedUnit != value)
                {
                    _offRoadTravelSpeedUnit = value;
                    OnPropertyChanged("OffRoadTravelSpeedUnit");
                }
            }
        }

        public HistoricTrafficTimeBucketOption HistoricTrafficTimeBucket
        {
            get => _historicTrafficTimeBucket;
            set
            {
                if (_historicTrafficTimeBucket != value)
                {
                    _historicTrafficTimeBucket = value;
                    OnPropertyChanged("HistoricTrafficTimeBucket");
                }
            }
        }
        
        /// <summary>
        /// Rounded to one decimal before storing, so 2.46 becomes 2.5. It notifies on every set,
        /// even when the rounded value is unchanged.
        /// </summary>
        public double Smoothing
        {
            get => _smoothing;
            set
            {
                _smoothing = Math.Round(value, 1);
                OnPropertyChanged("Smoothing");
            }
        }

        /// <summary>
        /// The preview bitmap is exported with this translucency, so a change redraws it.
        /// </summary>
        public double LayerTranslucency
        {
            get => _layerTranslucency;
            set
            {
                if (!_layerTranslucency.Equals(value))
                {
                    _layerTranslucency = value;
                    OnPropertyChanged("LayerTranslucency");
                    UpdateSampleImage();
                }
            }
        }

        /// <summary>
        /// Any method other than Distance offers the time units.
        /// </summary>
        public IEnumerable<Enum> CostUnit => _travelBoundaryMethodType != TravelBoundaryMethodType.Distance ? TimeUnits : DistanceUnits;

        public IEnumerable<Enum> DistanceUnits { get; }

        public IEnumerable<Enum> TimeUnits { get; }

        public IEnumerable<Enum> Switches { get; }

        public IEnumerable<Enum> SpeedUnits { get; }
        public IEnumerable<Enum> HistoricTrafficTimeBuckets { get; }
        public IEnumerable<Enum> OutputModes { get; }

        /// <summary>
        /// The new mode is stored before CheckOk2Overwrite runs, because that method reads
        /// OutputMode to decide whether to check at all.
        /// </summary>
        public OutputMode OutputMode
        {
            get => _outputMode;
            set
            {
                if (!Equals(_outputMode, value))
                {
                    _outputMode = value;
                    var bOk2Overwrite = CheckOk2Overwrite();
                    // Re-evaluated for every mode change, since Append has its own structure rules
                    // and every other mode passes.
                    ValidateOutputTableStructure();
                    if (_outputMode == OutputMode.Overwrite && !bOk2Overwrite)
                    {
                        // When an overwrite was declined, the revert to None is posted at
                        // ApplicationIdle so it arrives after the current set has finished, and no
                        // notification for Overwrite is raised.
                        MapInfoProAddInBase.Ui.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _outputMode = OutputMode.None;
                            OnPropertyChanged(nameof(OutputMode));
                        }), DispatcherPriority.ApplicationIdle);
                        return;
                    }
                    OnPropertyChanged(nameof(OutputMode));
                }
            }
        }

        /// <summary>
        /// Equals compares boxed enums by type and value, so DistanceUnit and TimeUnit members
        /// never count as equal. The label is re-raised with the unit.
        /// </summary>
        public Enum SelectedCostUnit
        {
            get => _selectedCostUnit;
            set
            {
                if (!Equals(_selectedCostUnit, value))
                {
                    _selectedCostUnit = value;
                    OnPropertyChanged("SelectedCostUnit");
                    OnPropertyChanged("SelectedCostUnitLabel");
                }
            }
        }

        /// <summary>
        /// Uses the unit's LocalizedDescription text, falling back to the enum name, then
        /// title-cases it in the current culture; "minute" becomes "Minute".
        /// </summary>
        public string SelectedCostUnitLabel
        {
            get
            {
                var descr = _selectedCostUnit?.GetAttribute<LocalizedDescriptionAttribute>()?.Description;
                if (string.IsNullOrEmpty(descr))
                {
                    descr = _selectedCostUnit.ToString();
                }
                return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(descr);
            }
        }

        public bool IsAdvancedOptionsVisible
        {
            get => _isAdvancedOptionsVisible;
            set
            {
                if (_isAdvancedOptionsVisible != value)
                {
                    _isAdvancedOptionsVisible = value;
                    OnPropertyChanged("IsAdvancedOptionsVisible");
                }
            }
        }

        public string ServerName => SelectedService?.Description;

        /// <summary>
        /// Requires more than one entry in TableCollection. Otherwise HasValidationError reports
        /// Error_Open_Table and Validate skips the output-name check.
        /// </summary>
        public bool IsViewEnabled => TableCollection.Count > 1;

        /// <summary>
        /// Every new name drops OutputMode back to None through its setter, so an existing file
        /// needs a fresh choice of overwrite or append. OutputFileExist and the structure flag are
        /// then refreshed for the new path.
        /// </summary>
        public string OutputFileName
        {
            get => _outputFileName;
            set
            {
                if (value != _outputFileName)
                {
                    _outputFileName = value;
                    OnPropertyChanged("OutputFileName");
                    DisplayFileName = _outputFileName;
                    OutputMode = OutputMode.None;
                    OnPropertyChanged("OutputFileExist");
                    ValidateOutputTableStructure();
                }
            }
        }

        /// <summary>
        /// Checked against the disk on every read, so it reflects files created by a finished task
        /// once it is re-raised.
        /// </summary>
        public bool OutputFileExist => !string.IsNullOrWhiteSpace(OutputFileName) && File.Exists(OutputFileName);

        /// <summary>
        /// Short abbreviation for method and mode, set by ResetDriveTimeType. It is used as the
        /// output file-name suffix and passed to the task.
        /// </summary>
        public string DriveTimeType { get; private set; }

        /// <summary>
        /// Keeps only the file name without folder and extension: C:\data\Stores_dt.tab shows as
        /// Stores_dt. Null or whitespace input stores null.
        /// </summary>
        public string DisplayFileName
        {
            get => _displayFileName;
            private set
            {
                _displayFileName = !string.IsNullOrWhiteSpace(value) ? Path.GetFileNameWithoutExtension(value) : null;
                OnPropertyChanged("DisplayFileName");
            }
        }

        public BitmapImage SampleImage
        {
            get => _sampleBitmapImage;
            set
            {
                if (!Equals(_sampleBitmapImage, value))
                {
                    _sampleBitmapImage = value;
                    OnPropertyChanged("SampleImage");
                }
            }
        }

        /// <summary>
        /// A null value is stored but raises no notifications and triggers no refreshes. A non-null
        /// service refreshes credits, cost estimate and zone count before the process command is
        /// re-evaluated.
        /// </summary>
        public DriveTimeService SelectedService
        {
            get => _selectedService;
            set
            {
                if (_selectedService != value)
                {
                    // The previous type is captured before overwriting, so the preview is redrawn
                    // only when the type changes.
                    var prevServType = _selectedService?.ServiceType;
                    _selectedService = value;
                    if (_selectedService != null)
                    {
                        OnPropertyChanged(nameof(SelectedService));
                        OnPropertyChanged(nameof(ServerName));
                        RefreshLiApiCredits();
                        RefreshLiApiProcessingCost();
                        // Zones are resized before the preview so the redraw sees the new zone
                        // count.
                        ReconcileZonesCollection();
                        // A service lacking one mode forces the other; a service supporting
                        // neither ends on Walking.
                        if (!_selectedService.SupportsDrivingMode || !_selectedService.SupportsWalkingMode)
                        {
                            CommuteMode = _selectedService.SupportsDrivingMode ? CommuteMode.Driving : CommuteMode.Walking;
                        }
                        (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                        if (prevServType != _selectedService.ServiceType)
                        {
                            UpdateSampleImage();
                        }
                    }
                }
            }
        }

        public string SelectedServiceUserId
        {
            get => _selectedServiceUserId;
            set
            {
                _selectedServiceUserId = value;
                OnPropertyChanged(nameof(SelectedServiceUserId));
            }
        }

        public bool AutoMapResults
        {
            get => _autoMapResults;
            set
            {
                if (_autoMapResults != value)
                {
                    _autoMapResults = value;
                    OnPropertyChanged(nameof(AutoMapResults));
                }
            }
        }

        #endregion

        #region IDataError Handler

        /// <summary>
        /// Only OutputFileName is validated here; any other name, or any exception, yields an empty
        /// message, so the binding always gets a string.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var msg = string.Empty;

                try
                {
                    if (columnName.Equals("OutputFileName"))
                    {
                        msg = Validate(columnName, _outputFileName);
                    }
                }
                catch
                {
                    // ignored
                }

                return msg;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Both branches drop the cached token, so the next GetLiApiAuthenticationInformation call
        /// fetches a new one.
        /// </summary>
        public void InvalidateLiApiCredentials(LiApiCredentialsEventArgs.LiApiEventType eventType, string email)
        {
            // Invalidate credential and refetch
            if (eventType == LiApiCredentialsEventArgs.LiApiEventType.Revoked)
            {
                _accessToken = null;
                _loggedIntoLiApi = false;
                RefreshLiApiCredits();
            }
            else // Switch Login - refetch the token to validate
            {
                _accessToken = null;
                // After a switched login, the flag is true only under the LitreApi service.
                // AuthenticationValidator then passes bNewToken false, while a revoked login
                // passes true and forces a new token.
                _loggedIntoLiApi = SelectedService != null && SelectedService.ServiceType == ServiceType.LitreApi;
                RefreshLiApiCredits();

            }
        }

        /// <summary>
        /// Refreshes the table list and the input selection after catalog changes.
        /// bNeedSelectionRefresh rebuilds field lists for a selection input, and bCloseAll forgets
        /// the sample query aliases.
        /// </summary>
        public void Refresh(bool bNeedSelectionRefresh = false, bool bCloseAll = false)
        {
            // If simple table selection changed we need to wipe out the sample tables list.
            if (bCloseAll)
            {
                // Only the alias list is cleared; the tables themselves are not closed here.
                _sampleTables?.Clear();
            }

            TableCollection.Refresh(bNeedSelectionRefresh);

            // A missing or placeholder input is replaced. With exactly two entries the second is
            // chosen, and otherwise the first, or null when the list is empty.
            if (SelectedInputTable == null || (SelectedInputTable != null && SelectedInputTable.IsFake))
            {
                if (TableCollection.Count > 0)
                {
                    SelectedInputTable = TableCollection.Count == 2 ? TableCollection[1] : TableCollection[0];
                }
                else
                {
                    SelectedInputTable = null;
                }
            }
            else if (SelectedInputTable.IsSelectionTable && bNeedSelectionRefresh)
            {
                ResetFieldComboBoxes();
            }

            OnPropertyChanged("IsViewEnabled");
            // Re-raising OutputFileName makes the binding query the indexer again, refreshing its
            // error display.
            OnPropertyChanged("OutputFileName");
            (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Returns true without checks unless the mode is Overwrite with a name set. An existing
        /// file whose columns carry all four aliases (regionid, unit, value, type) is taken as
        /// earlier output and overwritten without asking. Any other existing file, or one that
        /// fails to open, prompts the user, and only an explicit true result allows the overwrite.
        /// </summary>
        private bool CheckOk2Overwrite()
        {
            if (string.IsNullOrEmpty(OutputFileName) || OutputMode != OutputMode.Overwrite)
            {
                return true;
            }
            var bOk2Overwrite = true;
            if (OutputFileExist)
            {
                MapInfo.Data.IColumn regionIdCol = null;
                MapInfo.Data.IColumn unitCol = null;
                MapInfo.Data.IColumn valueCol = null;
                MapInfo.Data.IColumn typeCol = null;
                MapInfo.Data.Table outputTable = null;
                try
                {
                    // Check if the output table is compatible with the output mode
                    outputTable = Session.Current.Catalog.OpenTable(OutputFileName);
                    foreach (Column col in outputTable.TableInfo.Columns)
                    {
                        switch (col.Alias)
                        {
                            case "regionid":
                                regionIdCol = col;
                                break;
                            case "unit":
                                unitCol = col;
                                break;
                            case "value":
                                valueCol = col;
                                break;
                            case "type":
                                typeCol = col;
                                break;
                        }
                    }

                    // All four generated columns must be present for the silent overwrite.
                    bOk2Overwrite = regionIdCol != null && unitCol != null && valueCol != null && typeCol != null;
                }
                catch (Exception)
                {
                    // A file that cannot be opened or read counts as incompatible and falls
                    // through to the prompt.
                    bOk2Overwrite = false;
                }
                finally
                {
                    outputTable?.Close();
                }

                if (!bOk2Overwrite)
                {
                    // The owner is set through WindowInteropHelper so the modal prompt sits over
                    // the main application window.
                    OverwritePromptDialog promptDlg = new OverwritePromptDialog(
                        string.Format(Resources.Message_Table_Confirm_Overwrite, OutputFileName));
                    WindowInteropHelper helper = new WindowInteropHelper(promptDlg);
                    helper.Owner = _pro.MainHwnd;
                    var result = promptDlg.ShowDialog();
                    bOk2Overwrite = result.HasValue && result.Value;
                }
            }
            return bOk2Overwrite;
        }

        /// <summary>
        /// A new input table renames the output, rebuilds the field lists when it is a real table,
        /// and re-estimates the LiApi cost.
        /// </summary>
        private void ReconcileWithSelectedInputTable()
        {
            ResetOutputFileName();
            if (SelectedInputTable != null)
            {
                ResetFieldComboBoxes();
            }
            RefreshLiApiProcessingCost();
        }

        /// <summary>
        /// Sets _outputTableStructureValidationPassed. Every mode other than Append passes. Append
        /// passes only when the existing output has a matching column for the unique field and for
        /// each chosen optional field, plus the four generated columns with suitable types and
        /// widths. Append with no existing file or no unique field leaves the flag false, and any
        /// exception also leaves it false.
        /// </summary>
        private void ValidateOutputTableStructure()
        {
            _outputTableStructureValidationPassed = false;
            try
            {
                if (OutputMode == OutputMode.Append)
                {
                    // Generated table will have four columns.
                    if (_selectedInputTableCols == null)
                    {
                        // Columns are reloaded only after the cache was cleared, for example by
                        // PreProcessing closing a selection table.
                        _selectedInputTableCols = SelectedInputTable?.Source?.Columns?.Where(c => c.Type != ColumnType.Graphic)
                            .ToArray();
                    }

                    if (_selectedInputTableCols != null && OutputFileExist && UniqueId1 != Resources.EmptyField_Text)
                    {
                        var toBeValidated = new List<IColumn>();
                        // Placeholder and blank entries are dropped, so only optional fields
                        // actually chosen are required in the output.
                        var optionalFieldNames = OptionalFields.Select(x => x.SelectedField?.Name)
                            .Where(f => !string.IsNullOrWhiteSpace(f) && f != Resources.EmptyField_Text).ToArray();
                        IColumn sourceUniqueIdCol = null;
                        // Only input columns named as the unique field or as a chosen optional
                        // field are required in the output.
                        foreach (var col in _selectedInputTableCols)
                        {
                            if (col.Name == UniqueId1)
                            {
                                sourceUniqueIdCol = col;
                                toBeValidated.Add(col);
                            }
                            else if (!string.IsNullOrWhiteSpace(optionalFieldNames.FirstOrDefault(x => col.Name == x)))
                            {
                                toBeValidated.Add(col);
                            }
                        }
                        if (sourceUniqueIdCol != null)
                        {
                            MapInfo.Data.IColumn regionIdCol = null;
                            MapInfo.Data.IColumn unitCol = null;
                            MapInfo.Data.IColumn valueCol = null;
                            MapInfo.Data.IColumn typeCol = null;
                            MapInfo.Data.Table outputTable = null;
                            try
                            {
                                // Look through the target(currently selected output) table
                                outputTable = Session.Current.Catalog.OpenTable(OutputFileName);
                                // Each output column either consumes one required input column or
                                // is checked as one of the four generated columns; a matched
                                // column is not looked at again.
                                foreach (Column col in outputTable.TableInfo.Columns)
                                {
                                    var found = false;
                                    var i = 0;
                                    for (; i < toBeValidated.Count; i++)
                                    {
                                        if (CompareColumn(col, toBeValidated[i]))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }

                                    if (found)
                                    {
                                        // Removing the match means the list is empty at the end
                                        // only if every required input column found its own output
                                        // column.
                                        toBeValidated.RemoveAt(i);
                                        continue;
                                    }

                                    switch (col.Alias)
                                    {
                                        case "regionid":
                                            regionIdCol = col;
                                            break;
                                        case "unit":
                                            unitCol = col;
                                            break;
                                        case "value":
                                            valueCol = col;
                                            break;
                                        case "type":
                                            typeCol = col;
                                            break;
                                    }
                                }

                                // Example: a unique field of Char(10) needs a Char regionid of at
                                // least width 30. unit must be Char of width 50 or more, value a
                                // Float, and type Char of width 2 or more.
                                if (toBeValidated.Count == 0
                                    && regionIdCol != null
                                    && unitCol != null
                                    && valueCol != null
                                    && typeCol != null
                                    && regionIdCol.DataType == MIDbType.Char
                                    && regionIdCol.Width >= sourceUniqueIdCol.Width + 20 // space for "_Cost" and some peace of mind
                                    && unitCol.DataType == MIDbType.Char
                                    && unitCol.Width >= 50
                                    && valueCol.DataType == MIDbType.Float
                                    && typeCol.DataType == MIDbType.Char
                                    && typeCol.Width >= 2)
                                {
                                    _outputTableStructureValidationPassed = true;
                                }
                            }
                            finally
                            {
                                outputTable.Close();
                            }
                        }
                    }
                }
                else
                {
                    _outputTableStructureValidationPassed = true;
                }
            }
            catch
            {
                _outputTableStructureValidationPassed = false;
            }

            (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// An output column matches an input column when its alias equals the input name, the types
        /// agree after mapping with ToMdalType, and for String, Char and Decimal the output is at
        /// least as wide. For example, an input Char(20) does not fit an output Char(15).
        /// </summary>
        private bool CompareColumn(Column toCol, IColumn fromCol)
        {
            if (toCol.Alias != fromCol.Name)
            {
                return false;
            }

            if (toCol.DataType != fromCol.Type.ToMdalType())
            {
                return false;
            }

            if ((toCol.DataType == MIDbType.String || toCol.DataType == MIDbType.Char ||
                    toCol.DataType == MIDbType.Decimal) && toCol.Width < fromCol.Width)
            {
                return false;
            }
            
            return true;
        }
        /// <summary>
        /// Handles a palette pick from the view. The collection falls back to Sequential unless the
        /// event source is a DriveTimeColorBrewer that reports its own collection; the group is
        /// taken from the original source when it is a ColorGroup.
        /// </summary>
        private void OnColorPaletteColorChangedCommand_Executed(object param)
        {
            if (param is RoutedEventArgs args)
            {
                _whichCollection = WhichCollection.Sequential;
                if (args.Source is DriveTimeColorBrewer brewer)
                {
                    _whichCollection = brewer.ColorList.SelectedFromCollection;
                }

                if (args.OriginalSource is ColorGroup group)
                {
                    SelectedColorGroup = group;
                }
            }
        }


        /// <summary>
        /// Packs RGB into a MapBasic colour integer as R*65536 + G*256 + B, ignoring alpha; (1, 2,
        /// 3) gives 65536 + 512 + 3 = 66051.
        /// </summary>
        private static int ColorToMapBasicColor(Color color)
        {
            var r = color.R * 65536;
            var g = color.G * 256;
            var b = color.B;
            return r + g + b;
        }

        /// <summary>
        /// The default pen and a brush with a white background give a string such as "Pen (1, 2, 0)
        /// Brush (2, 66051, 16777215)". StyleFactory.FromMBString parses these strings back in
        /// UpdateSampleImage.
        /// </summary>
        private static string MakeMapBasicPenBrush(Pen pen, Brush brush)
        {
            return $"Pen ({pen.Width}, {pen.Pattern}, {ColorToMapBasicColor(pen.Color)}) Brush ({brush.Pattern}, {ColorToMapBasicColor(brush.ForegroundColor)}, {ColorToMapBasicColor(brush.BackgroundColor)})";
        }

        /// <summary>
        /// Applies saved defaults through the public setters, so validation, renaming and preview
        /// side effects all run.
        /// </summary>
        private void SetDefaultsFromSettings()
        {
            TravelBoundaryMethodType = Settings.Default.DT_TRAVELBOUNDARY_METHOD;
            CommuteMode = Settings.Default.DT_COMMUTEMODE;
            OverlappingRegions = Settings.Default.DT_OVERLAPPING_REGIONS;
            ReturnHoles = Settings.Default.DT_EXCLUDE_HOLES;
            ReturnIslands = Settings.Default.DT_EXCLUDE_ISLANDS;
            OffRoadTravelLimit = Settings.Default.DT_OFFROAD_TRAVEL_LIMIT;
            OffRoadTravelUnit = Settings.Default.DT_OFFROAD_TRAVEL_UNIT;
            OffRoadTravelSpeed = Settings.Default.DT_OFFROAD_TRAVEL_SPEED;
            OffRoadTravelSpeedUnit = Settings.Default.DT_OFFROAD_TRAVEL_SPEED_UNIT;
            Smoothing = Settings.Default.DT_SMOOTHING;
            LayerTranslucency = Settings.Default.DT_LAYER_TRANSLUCENCY;
            // The unit is set after the method because the method setter overwrites the unit with
            // its own default.
            SelectedCostUnit = Settings.Default.DT_TRAVELBOUNDARY_UNIT;
            AutoMapResults = Settings.Default.DT_MAP_OUTPUT;
            HistoricTrafficTimeBucket = Settings.Default.DT_HISTORIC_TRAFFIC_TIMEBUCKET;
            // In the constructor the output name is still null at this point, so CheckOk2Overwrite
            // returns true without prompting even for a saved Overwrite.
            OutputMode = Settings.Default.DT_OUTPUTMODE;
            var costs = Settings.Default.DT_COSTS;
            // Copies as many saved costs as both lists allow. With six saved costs and three
            // LitreApi zones, the last three are ignored.
            for (var i = 0; i < Math.Min(Zones.Count, costs.Count); i++)
            {
                Zones[i].Cost = costs[i];
            }
            // A Sequential scheme looks in the single-hue list; any other scheme uses the
            // multi-hue list and the Diverging collection.
            var themes = Settings.Default.DT_COLORSCHEME == ColorGroupType.Sequential ? DriveTimeColorBrewer.SequentialSingleHueScheme : DriveTimeColorBrewer.SequentialMultiHueScheme;
            _whichCollection = Settings.Default.DT_COLORSCHEME == ColorGroupType.Sequential ? WhichCollection.Sequential : WhichCollection.Diverging;
            if (themes != null)
            {
                // A saved id not found in the list yields null, which the next check replaces with
                // DefaultColorGroup.
                SelectedColorGroup = themes.FirstOrDefault(x => x.Id == Settings.Default.DT_THEME);
            }

            if (SelectedColorGroup == null)
            {
                SelectedColorGroup = DefaultColorGroup;
            }
        }

        /// <summary>
        /// For LitreApi, fetches subscription info on a worker thread and publishes the balance and
        /// user email from there. For any other service, the balance shows as not available and the
        /// user id is left untouched.
        /// </summary>
        private void RefreshLiApiCredits()
        {
            if (_selectedService?.ServiceType == ServiceType.LitreApi)
            {
                Task.Run(() =>
                {
                    try
                    {
                        var info = _pro?.GetLiApiSubscriptionInfo();
                        if (info != null)
                        {
                            // No email means no signed-in user: the balance shows as not
                            // available, yet the user id is still set from the blank email.
                            if (string.IsNullOrWhiteSpace(info.Email))
                            {
                                SetLiApiCreditBalance(null);
                            }
                            else
                            {
                                SetLiApiCreditBalance(info.CreditsRemaining);
                            }
                            SelectedServiceUserId = info.Email;
                        }
                        else
                        {
                            SetLiApiCreditBalance(null);
                            SelectedServiceUserId = null;
                        }
                    }
                    catch (Exception)
                    {
                        SetLiApiCreditBalance(null);
                        SelectedServiceUserId = null;
                    }
                });
            }
            else
            {
                SetLiApiCreditBalance(null);
            }
        }

        /// <summary>
        /// Only the LitreApi service gets an estimate. A selection input counts the catalog's
        /// current selection, and any other real input counts its rows. A missing or placeholder
        /// input counts zero, while a non-selection input without a source keeps the previous
        /// count.
        /// </summary>
        private void RefreshLiApiProcessingCost()
        {
            if (_selectedService?.ServiceType == ServiceType.LitreApi)
            {
                if (SelectedInputTable != null && !SelectedInputTable.IsFake)
                {
                    if (SelectedInputTable.IsSelectionTable)
                    {
                        NumPointsToProcess = _pro.Catalog.SelectionCount();
                    }
                    else if (SelectedInputTable.Source != null)
                    {
                        NumPointsToProcess = SelectedInputTable.Source.RowCount();
                    }
                }
                else
                {
                    NumPointsToProcess = 0;
                }

                // Three credits per point: 120 points give an estimate of 360.
                LiApiProcessingCost = 3 * NumPointsToProcess;
            }
        }

        /// <summary>
        /// Keeps the zone count in line with the service: LitreApi trims to three and other
        /// services pad to six. Removed zones are unsubscribed so they stop feeding the handler.
        /// </summary>
        private void ReconcileZonesCollection()
        {
            if (_selectedService?.ServiceType == ServiceType.LitreApi)
            {
                // Removal works from the end, so the first three zones and their costs survive.
                for (var i = Zones.Count - 1; i >= 3; i--)
                {
                    Zones[i].PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                    Zones.RemoveAt(i);
                }
            }
            else
            {
                // New zones are subscribed like those made in the constructor; their costs start
                // as whatever Zone defaults to.
                for (var i = Zones.Count; i < 6; i++)
                {
                    var tmp = new Zone();
                    tmp.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                    Zones.Insert(i, tmp);
                }
            }
        }

        /// <summary>
        /// Without a unique field, every optional field is cleared and disabled. Otherwise the full
        /// reconciliation runs, and in both cases the process command is re-evaluated.
        /// </summary>
        private void ReconcileUniqueFieldNamesCollection()
        {
            if (string.IsNullOrEmpty(UniqueId1) || UniqueId1 == Resources.EmptyField_Text)
            {
                foreach (var optionalField in OptionalFields)
                {
                    try
                    {
                        // The handler is detached while clearing, because a SelectedField change
                        // would call ReconcileOptionalFieldNamesCollection again; the finally
                        // block reattaches it even if the setter throws.
                        optionalField.PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                        optionalField.SelectedField = null;
                    }
                    finally
                    {
                        optionalField.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                    }
                    optionalField.FieldNames?.SetEnabled(false);
                }
            }
            else
            {
                ReconcileOptionalFieldNamesCollection();
            }
            (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Enforces the rules for the optional fields. They must be filled top to bottom. None may
        /// repeat the unique fields or an earlier optional field, and names already taken are
        /// disabled in each later list. Every selection it clears is made with the handler detached
        /// to avoid re-entry, and any exception ends the pass silently.
        /// </summary>
        private void ReconcileOptionalFieldNamesCollection()
        {
            try
            {
                for (var i = 0; i < OptionalFields.Count; i++)
                {
                    var optField = OptionalFields[i];
                    if (optField.FieldNames != null)
                    {
                        // SetEnabled(true) runs first, so each pass starts from an enabled list
                        // before specific names are disabled again.
                        optField.FieldNames.SetEnabled(true);
                        if (_uniqueId1 != null && _uniqueId1 != Resources.EmptyField_Text)
                        {
                            if (optField.SelectedField?.Name == _uniqueId1)
                            {
                                try
                                {
                                    optField.PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                                    optField.SelectedField = null;
                                }
                                finally
                                {
                                    optField.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                                }
                            }
                            // The unique field's name is disabled in this list so it cannot be
                            // picked as an optional field.
                            optField.FieldNames.ChangeFieldState(_uniqueId1, false);
                        }

                        if (_uniqueId2 != null && _uniqueId2 != Resources.EmptyField_Text)
                        {
                            if (optField.SelectedField?.Name == _uniqueId2)
                            {
                                try
                                {
                                    optField.PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                                    optField.SelectedField = null;
                                }
                                finally
                                {
                                    optField.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                                }
                            }
                            optField.FieldNames.ChangeFieldState(_uniqueId2, false);
                        }

                        // Earlier fields are scanned from nearest to first.
                        for (var j = i - 1; j >= 0; j--)
                        {
                            var optField2 = OptionalFields[j];
                            // An empty earlier field clears and disables this one and stops the
                            // scan. If the first optional field is empty, the second and third are
                            // both cleared and disabled.
                            if (optField2.SelectedField == null ||
                                optField2.SelectedField.Name == Resources.EmptyField_Text)
                            {
                                try
                                {
                                    optField.PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                                    optField.SelectedField = null;
                                }
                                finally
                                {
                                    optField.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                                }
                                optField.FieldNames.SetEnabled(false);
                                break;
                            }
                            // A repeat of an earlier choice is cleared; two fields both set to
                            // "Name" leave only the first.
                            if (optField.SelectedField?.Name == optField2.SelectedField.Name)
                            {
                                try
                                {
                                    optField.PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                                    optField.SelectedField = null;

                                }
                                finally
                                {
                                    optField.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                                }
                            }
                            // The earlier field's name is disabled here so it cannot be picked
                            // again.
                            optField.FieldNames.ChangeFieldState(optField2.SelectedField.Name, false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the unique-field list and the three optional fields from the input's
        /// non-graphic columns, skipping the rebuild when IsSame reports the same columns so
        /// existing choices survive a refresh.
        /// </summary>
        private void ResetFieldComboBoxes()
        {
            if (SelectedInputTable != null && !SelectedInputTable.IsFake)
            {
                // NonGraphic fields of the input table
                _selectedInputTableCols = SelectedInputTable.Source?.Columns?.Where(c => c.Type != ColumnType.Graphic)
                    .ToArray();

                if (!(FieldNames1 != null && FieldNames1.IsSame(_selectedInputTableCols)))
                {
                    FieldNames1 = new FieldsCollection(_selectedInputTableCols, true);
                    // With exactly two entries in the list, the second is chosen automatically.
                    if (FieldNames1.Count == 2)
                    {
                        UniqueId1 = FieldNames1[1].Name;
                    }
                    foreach (var optionalField in OptionalFields)
                    {
                        // Old optional fields are unsubscribed before clearing so discarded
                        // instances stop calling the handler.
                        optionalField.PropertyChanged -= DriveTimeViewModel_PropertyChanged;
                    }
                    OptionalFields.Clear();

                    // There are always three optional fields, each with its own list built with
                    // the second constructor argument false.
                    for (var i = 0; i < 3; i++)
                    {
                        var optField = new OptionalField(new FieldsCollection(_selectedInputTableCols, false));
                        optField.PropertyChanged += DriveTimeViewModel_PropertyChanged;
                        OptionalFields.Add(optField);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the abbreviation from the method and mode pair, then renames the output to carry
        /// it.
        /// </summary>
        private void ResetDriveTimeType()
        {
            if (_travelBoundaryMethodType == TravelBoundaryMethodType.Distance)
            {
                DriveTimeType = CommuteMode == CommuteMode.Driving ? Resources.Driving_Distance_Abbr : Resources.Walking_Distance_Abbr;
            }
            else
            {
                DriveTimeType = CommuteMode == CommuteMode.Driving ? Resources.Driving_Time_Abbr : Resources.Walking_Time_Abbr;
            }
            ResetOutputFileName();
        }

        /// <summary>
        /// For a real input, the output becomes the derived name in the derived folder, for example
        /// Stores_dt.tab beside Stores.tab. Otherwise the output name is cleared.
        /// </summary>
        private void ResetOutputFileName()
        {
            if (SelectedInputTable != null && !SelectedInputTable.IsFake)
            {
                GetOutputFileNameAndPath(out var fileName, out var path);
                OutputFileName = Path.Combine(path, fileName);
            }
            else
            {
                OutputFileName = null;
            }
        }

        /// <summary>
        /// Opens the sample zones table from the Styles folder beside the add-in's MBX and draws
        /// the first preview. It returns early when the application object is missing.
        /// </summary>
        internal void SetupSampleImage()
        {
            // Open the sample table
            try
            {
                if (MapInfoProAddInBase.ThisApplication == null)
                {
                    return;
                }
                var mbxFolder = Path.GetDirectoryName(MapInfoProAddInBase.ThisApplication.MbxPath);
                // When the MBX folder is unknown, the path stays relative to the current
                // directory.
                _sampleTablePath = Path.Combine(mbxFolder ?? "", @"Styles\DriveTimeSampleZones.tab");
                _sampleTable = Session.Current.Catalog.OpenTable(_sampleTablePath);
                UpdateSampleImage();
            }
            catch (Exception)
            {
                // On failure a warning notification is shown, and _sampleTable stays null, so
                // UpdateSampleImage keeps returning early.
                _pro.ShowNotification(new NotificationObject
                {
                    Message = Resources.Warning_Sample_Disabled,
                    Title = Resources.CreateDriveTimeButton_Caption_Text,
                    Type = NotificationType.Warning,
                    TimeToShow = 5000
                });
            }
        }

        /// <summary>
        /// Opens the sample table in the application under its file name, then adds hidden query
        /// tables for the missing zones. With one alias already present and end 3, it adds
        /// "&lt;name&gt;_2" for Zone = 2 and "&lt;name&gt;_3" for Zone = 3.
        /// </summary>
        private void SetupSampleImageTables(int end)
        {
            ProSampleTable = Path.GetFileNameWithoutExtension(_sampleTablePath);
            _pro.Catalog.OpenTable(_sampleTablePath, 1, ProSampleTable);
            for (var i = _sampleTables.Count; i < end; i++)
            {
                var tmpTableAlias = $"{ProSampleTable}_{i + 1}";
                // noselect and hide keep these helper queries out of the selection and the user's
                // window list.
                _pro.RunMapBasicCommand($"select * from {ProSampleTable} where Zone = {i + 1} into {tmpTableAlias} noselect hide");
                _sampleTables.Add(tmpTableAlias);
            }
        }

        /// <summary>
        /// Closes the per-zone queries and the application-side table, and optionally the session
        /// table handle, ignoring each failure individually. The finally block always empties the
        /// alias list and clears ProSampleTable, so a later SetupSampleImageTables starts from
        /// scratch.
        /// </summary>
        internal void CleanUpSampleImage(bool closeMdalTable = true)
        {
            try
            {
                foreach (var tmpTableAlias in _sampleTables)
                {
                    try
                    {
                        _pro.RunMapBasicCommand($"close table {tmpTableAlias} ");
                    }
                    catch
                    {
                        // ignored
                    }
                }

                if (closeMdalTable)
                {
                    // UpdateSampleImage passes false so the session handle survives between
                    // previews.
                    _sampleTable?.Close();
                }

                try
                {
                    if (ProSampleTable != null)
                        _pro.RunMapBasicCommand($"close table {ProSampleTable}");
                }
                catch
                {
                    // ignored
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                _sampleTables?.Clear();
                if (closeMdalTable)
                {
                    _sampleTable = null;
                }
                ProSampleTable = null;
            }
        }

        /// <summary>
        /// Finds the palette whose name matches the selected group and whose colour count equals
        /// count, in the collection chosen by _whichCollection. Exactly one match is required, else
        /// DefaultColorGroup is used. It returns one white-backed brush per colour in the chosen
        /// group, plus the shared pen.
        /// </summary>
        private Tuple<Brush[], Pen> GetSelectedTheme(int count)
        {
            var grp = SelectedColorGroup ?? DefaultColorGroup;
            var hasTheme = false;
            try
            {
                var collection = _whichCollection == WhichCollection.Sequential ? DriveTimeColorBrewer.SequentialSingleHueScheme : DriveTimeColorBrewer.SequentialMultiHueScheme;
                var selectedThemes =
                    collection.Where(x => x.NumOfColors == count && x.GroupName == grp.GroupName).ToArray();
                if (selectedThemes.Length == 1)
                {
                    grp = selectedThemes[0];
                    hasTheme = true;
                }
            }
            catch (Exception)
            {
                hasTheme = false;
            }

            if (!hasTheme)
            {
                grp = DefaultColorGroup;
            }

            // The array length follows the chosen group, so a fallback to the default yields seven
            // brushes whatever count was asked for.
            var brushes = new Brush[grp.NumOfColors];
            var pen = DefaultSamplePen;
            // Border settings of the group override the shared pen; alpha is forced to 0 as in the
            // default.
            if (grp.StyleAttributes != null)
            {
                pen.Pattern = grp.StyleAttributes.BorderStyleNum;
                pen.Width = grp.StyleAttributes.BorderWidth;
                pen.Color = Color.FromArgb(0, grp.StyleAttributes.BorderColor.R, grp.StyleAttributes.BorderColor.G,
                    grp.StyleAttributes.BorderColor.B);
            }
            for (var i = 0; i < grp.NumOfColors; i++)
            {
                var col = grp.Colors[i];
                brushes[i] = new Brush
                {
                    Pattern = 2,
                    ForegroundColor = Color.FromArgb(0, col.R, col.G, col.B),
                    BackgroundColor = Color.FromArgb(0, 255, 255, 255)
                };
            }

            return new Tuple<Brush[], Pen>(brushes, pen);
        }

        /// <summary>
        /// Fills Styles[0..count-1] from a palette sized for the zone count and returns whether any
        /// slot changed. Slots at or beyond count are left untouched.
        /// </summary>
        private bool ApplyStyles(int count)
        {
            var styleChanged = false;

            int maxZoneCountForTheme;
            // One or two zones draw from a five-colour palette; three or more use count + 1
            // colours.
            if (count == 1 || count == 2)
            {
                maxZoneCountForTheme = 5;
            }
            else
            {
                maxZoneCountForTheme = count + 1;
            }
            Tuple<Brush[], Pen> brushPen = GetSelectedTheme(maxZoneCountForTheme);
            if (count == 1)
            {
                // A single zone takes the third colour of the five.
                var style = MakeMapBasicPenBrush(brushPen.Item2, brushPen.Item1[2]);
                if (!string.Equals(Styles[0], style))
                {
                    styleChanged = true;
                    Styles[0] = style;
                }
            }
            else if (count == 2)
            {
                // Two zones take the second and third colours of the five.
                var penBrush1 = MakeMapBasicPenBrush(brushPen.Item2, brushPen.Item1[1]);
                var penBrush2 = MakeMapBasicPenBrush(brushPen.Item2, brushPen.Item1[2]);
                if (!string.Equals(Styles[0], penBrush1))
                {
                    styleChanged = true;
                    Styles[0] = penBrush1;
                }
                if (!string.Equals(Styles[1], penBrush2))
                {
                    styleChanged = true;
                    Styles[1] = penBrush2;
                }
            }
            else
            {
                // The first colour is skipped. For three zones, a four-colour palette supplies
                // colours 1 to 3; for six zones, a seven-colour palette supplies colours 1 to 6.
                for (var i = 0; i < count; i++)
                {
                    var penBrush = MakeMapBasicPenBrush(brushPen.Item2, brushPen.Item1[i + 1]);
                    if (!string.Equals(Styles[i], penBrush))
                    {
                        styleChanged = true;
                        Styles[i] = penBrush;
                    }
                }
            }

            return styleChanged;
        }

        /// <summary>
        /// Redraws the preview. It restyles the sample features when the styles changed, then maps
        /// the first N per-zone queries in an unattached window, exports it as a PNG bitmap, and
        /// closes everything again. It does nothing while suspended or without a sample table, and
        /// all exceptions are swallowed.
        /// </summary>
        private void UpdateSampleImage()
        {
            if (_suspend || _sampleTable == null)
            {
                return;
            }

            try
            {
                // Only zones with a cost count; NaN marks an empty zone.
                var costs = Zones.Where(zone => !double.IsNaN(zone.Cost)).Select(zone => zone.Cost).ToList();
                var tables = new List<string>();

                // Change the style attributes for each object in the sample table. Do this ONLY IF the style really changed.
                if (ApplyStyles(costs.Count))
                {
                    // Reload the sample tables if one or more styles changed. This is a workaround to force the temp window to refresh. 
                    // Closing and adding the temp window though did not work.
                    CleanUpSampleImage(false);

                    // Features are keyed 1 to N, matching the zone numbers the query tables select
                    // on.
                    using (new TableAccessToken(_sampleTable, TableAccessMode.Access))
                    {
                        for (var i = 1; i <= costs.Count; i++)
                        {
                            try
                            {
                                // Each feature gets the area part of its zone's style; a zone that
                                // fails is skipped without stopping the others.
                                var style = new StyleFactory().FromMBString(Styles[i - 1]);
                                var feature = new Feature(_sampleTable, new Key(i.ToString()));
                                feature.Load();
                                feature.Style = ((CompositeStyle) style).AreaStyle;
                                _sampleTable.UpdateFeature(feature);
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                        }
                    }
                }

                // Open the sample tables that will be displayed in the selection window.
                if (_sampleTables.Count < costs.Count)
                {
                    // Query tables are created only for zones not yet covered.
                    SetupSampleImageTables(costs.Count);
                }

                for (var i = 1; i <= costs.Count; i++)
                {
                    tables.Add(_sampleTables[i - 1]);
                }

                if (tables.Count > 0)
                {
                    // The export is 3 × 144 = 432 pixels square at 144 ppi.
                    const int size = 144; // 72ppi x 2 = 144 ppi
                    // Create a layout window that requests the given size.
                    var window = _pro.CreateUnattachedMapWindow(tables, new PointF(-5, -5), new SizeF(3, 3), (int)LayerTranslucency);
                    SampleImage = _pro.ExportMapToBitmap(window, new Size(3 * size, 3 * size), size, "PNG", pixelStyle: true);
                    window.Close(); // Close all temporary objects associated with the window
                    // Query tables are closed after each export, while the session handle is kept
                    // for the next redraw.
                    CleanUpSampleImage(false);
                }

                // Recorded only on success, so a failed preview does not suppress the next
                // attempt.
                _prevZoneCount = costs.Count;
            }
            catch
            {
                // Oops
            }
        }

        /// <summary>
        /// Prepares input and output before a run. Selection and memory inputs are saved to the
        /// temp folder, and file inputs are checked for pending edits and converted when they
        /// cannot be used directly. An overwritten output is rolled back, closed and dropped, and
        /// an appended one is checked for pending edits. It returns false whenever the user cancels
        /// or a copy fails.
        /// </summary>
        private bool PreProcessing(out string inputTablePath, out string inputTableAlias)
        {
            var selectedInputTbl = SelectedInputTable;
            if (selectedInputTbl.IsSelectionTable)
            {
                var table = selectedInputTbl.Source;
                inputTableAlias = table.Alias;
                // After saving, the selection source is closed and forgotten, and the column cache
                // is cleared so later validation reloads columns.
                _pro.SaveQueryTable(table, MapInfoProAddInBase.TempFolderPath, out inputTablePath);
                table.Close(false);
                SelectedInputTable.Source = null;
                _selectedInputTableCols = null;
            }
            else if (selectedInputTbl.Source.TableType == TableType.Memory)
            {
                // A memory table is saved to the temp folder but stays open.
                var table = selectedInputTbl.Source;
                inputTableAlias = table.Alias;
                _pro.SaveQueryTable(table, MapInfoProAddInBase.TempFolderPath, out inputTablePath);
            }
            else
            {
                // A file-based table is used in place unless its pending edits are cancelled or it
                // needs converting.
                inputTablePath = selectedInputTbl.Source.FullPath;
                inputTableAlias = selectedInputTbl.Alias;
                // check if the input table has pending edits
                if (!CheckForPendingEdits(selectedInputTbl.Source))
                {
                    return false;
                }

                // Convert MI Pro Now layers to native format if needed.
                inputTablePath = ConvertToMdalSupportTable(selectedInputTbl.Source);
                // A failed copy has been reported: stop before the output table is touched.
                if (inputTablePath == null)
                {
                    // A failed copy has already been reported to the user, so the run simply
                    // stops.
                    return false;
                }
            }

            // Handle the output table accordingly
            var outputTable = _pro.Catalog.Tables.GetByPath(OutputFileName);
            if (OutputMode == OutputMode.Overwrite)
            {
                // Rolling back first discards pending edits, so closing the table and dropping the
                // file leave nothing behind for the task.
                RevertTable(outputTable);

                outputTable?.Close(false);
                MapInfoDataAccessLibraryHelper.DropTable(OutputFileName);
            }
            else if (OutputMode == OutputMode.Append)
            {
                // check if the output table has any pending edit, if so, ask for commit or revert
                if (!CheckForPendingEdits(outputTable))
                {
                    // The user cancelled the commit-or-revert prompt for the output table.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the table's own path unless its open capabilities cannot be read or it is
        /// read-only, in which case a NativeX copy in the temp folder is used. The result is null
        /// for a null table or a failed copy.
        /// </summary>
        private string ConvertToMdalSupportTable(ITable table)
        {
            string tablePath = null;
            if (table != null)
            {
                tablePath = table.FullPath;
                if (!MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out var operation) ||
                    operation == TableOperations.ReadOnly)
                {
                    tablePath = SaveCopyOfTableAsNativeX(table);
                }
            }
            return tablePath;
        }

        /// <summary>
        /// Saves to a random .tab name in the temp folder. On failure, the error is shown in a
        /// MapBasic note and null is returned.
        /// </summary>
        private string SaveCopyOfTableAsNativeX(ITable table)
        {
            string path = null;
            if (table != null)
            {
                try
                {
                    path = Path.ChangeExtension(Path.Combine(MapInfoProAddInBase.TempFolderPath, Path.GetRandomFileName()), ".tab");
                    _pro.SaveCopyToNativeX(table, path);
                }
                catch (Exception e)
                {
                    path = null;
                    // Quotes are doubled to stay inside the MapBasic string literal: He said "x"
                    // becomes He said ""x"".
                    _pro.RunMapBasicCommand($"note \"{e.Message?.Replace("\"", "\"\"")}\"", true);
                }
            }
            return path;
        }

        /// <summary>
        /// Tables without pending edits pass at once. Otherwise the user picks commit, revert or
        /// cancel, and only cancel returns false.
        /// </summary>
        private bool CheckForPendingEdits(ITable table)
        {
            var ok2Proceed = true;
            if (table != null && table.PendingEdits())
            {
                PendingEditsDialog promptDlg = new PendingEditsDialog(
                    string.Format(Resources.Message_Table_Pending_Edits, table.Alias));
                WindowInteropHelper helper = new WindowInteropHelper(promptDlg);
                helper.Owner = _pro.MainHwnd;
                promptDlg.ShowDialog();
                if (promptDlg.Result == PendingEditsDialog.PendingEditsDialogResult.Commit)
                {
                    CommitTable(table);
                }
                else if (promptDlg.Result == PendingEditsDialog.PendingEditsDialogResult.Revert)
                {
                    RevertTable(table);
                }
                else
                {
                    ok2Proceed = false;
                }
            }
            return ok2Proceed;
        }

        /// <summary>
        /// Builds the request from the current settings. Costs go in their entered unit, and NaN
        /// zones are skipped, so costs 5, 10 and NaN send [5, 10] with two styles.
        /// </summary>
        private DriveTimeApiParamBase CreateDriveTimeApiParam()
        {
            DriveTimeApiParamBase param;

            var costs = Zones.Where(zone => !double.IsNaN(zone.Cost)).Select(zone => zone.Cost).ToList();

            if (_travelBoundaryMethodType == TravelBoundaryMethodType.Distance)
            {
                var paramByDistance = new DriveTimeByDistanceApiParam
                {
                    DistanceUnit = (DistanceUnit)SelectedCostUnit,
                };
                paramByDistance.CommuteMode = CommuteMode;
                paramByDistance.TravelDistance.AddRange(costs);
                param = paramByDistance;
            }
            else
            {
                // Pass the raw cost in the specified unit
                var paramByTime = new DriveTimeByTimeApiParam
                {
                    TimeUnit = (TimeUnit)SelectedCostUnit
                };
                paramByTime.CommuteMode = CommuteMode;
                paramByTime.TravelTime.AddRange(costs);
                param = paramByTime;
            }
            // Overlapping regions off requests no banding; on requests propagated banding.
            param.BandingStyle = OverlappingRegions == SwitchEnum.Off ? BandingStyle.None : BandingStyle.Propagated;
            // The switches are inverted: On means leave holes or islands out of the result.
            param.ReturnHoles = ReturnHoles != SwitchEnum.On;
            param.ReturnIslands = ReturnIslands != SwitchEnum.On;
            param.MaxOffroadDistance = OffRoadTravelLimit;
            param.MaxOffroadDistanceUnit = OffRoadTravelUnit;
            param.AmbientSpeedUnit = OffRoadTravelSpeedUnit;
            param.DefaultAmbientSpeed = OffRoadTravelSpeed;
            param.SimplificationFactor = Smoothing;
            param.HistoricTrafficTimeBucketOption = HistoricTrafficTimeBucket;

            
            //Styles
            param.Styles.AddRange(Styles.Take(costs.Count));

            // Styles.Take(N) pairs each sent cost with the style of its position.
            return param;
        }

        /// <summary>
        /// Gathers everything the background task needs, including the commands it can raise later.
        /// Placeholder unique ids become null, and deleteInputTable marks a temporary input copy.
        /// </summary>
        private DriveTimeTaskInput CreateDriveTimeTaskInput(string inputTablePath, string inputTableAlias, bool deleteInputTable = false)
        {
            var param = new DriveTimeTaskInput
            {
                ApiParam = CreateDriveTimeApiParam(),
                UniqueId1 = UniqueId1 == Resources.EmptyField_Text ? null : UniqueId1,
                UniqueId2 = UniqueId2 == Resources.EmptyField_Text ? null : UniqueId2,
                Service = SelectedService,
                InputTablePath = inputTablePath,
                OriginalInputTableAlias = SelectedInputTable.Alias,
                OriginalInputTablePath = SelectedInputTable.Source?.FullPath,
                OutputTablePath = OutputFileName,
                OutputTableFormat = _outputTableFormat,
                InputTableAlias = inputTableAlias,
                DriveTimeType = DriveTimeType,
                ProcessOutputCommand = _processOutputCommand,
                RevertOutputCommand = _revertOutputCommand,
                CommitOutputCommand = _commitOutputCommand,
                Append = OutputMode == OutputMode.Append,
                DeleteInputTable = deleteInputTable
            };

            // Only optional fields with a real selection are sent.
            var optFields =
                OptionalFields.Select(x => x.SelectedField?.Name)
                    .Where(f => !string.IsNullOrWhiteSpace(f) && f != Resources.EmptyField_Text);
            param.OptionalOutFields.AddRange(optFields);
            return param;
        }
        /// <summary>
        /// Runs a drive-time task for the current settings, provided a service is selected and
        /// pre-processing succeeds. Any exception is shown as a MapBasic note.
        /// </summary>
        private void OnProcessCommand_Executed(object param)
        {
            try
            {
                if (SelectedService != null)
                {
                    // If a data modification operation failed just return without executing the task.
                    if (!PreProcessing(out var inputTablePath, out var inputTableAlias))
                    {
                        return;
                    }

                    // Pass inputs to the new task
                    var taskParams = CreateDriveTimeTaskInput(inputTablePath, inputTableAlias, IsTempTable(inputTablePath));
                    if (taskParams != null)
                    {
                        // The task gets callbacks for start and completion, a logger, and
                        // AuthenticationValidator for the LiApi sign-in check.
                        _pro.BackgroundTasks.AddTask(new CreateDriveTimeTask(taskParams, 
                            TaskStartedCallback, 
                            TaskCompletedCallback,
                            MapInfoProAddInBase.LogEvent,
                            AuthenticationValidator), true);
                    }
                }
            }
            catch (Exception e)
            {
                _pro.RunMapBasicCommand($"note \"{e.Message?.Replace("\"", "\"\"")}\"", true);
            }
        }

        /// <summary>
        /// Sets the tooltip to the first error found, or null when the command can run.
        /// </summary>
        private bool OnProcessCommand_CanExecute(object param)
        {
            var valid = !HasValidationError(out var errMsg);
            ProcessButtonDisabledToolTip = errMsg;
            return valid;
        }

        /// <summary>
        /// Stores the current settings as defaults. Zone costs fill as many saved slots as there
        /// are zones and the rest become NaN, so three zones over six slots leave slots 3 to 5 as
        /// NaN.
        /// </summary>
        private void OnSaveAsDefaultCommand_Executed(object param)
        {
            Settings.Default.DT_COMMUTEMODE = CommuteMode;
            Settings.Default.DT_TRAVELBOUNDARY_METHOD = TravelBoundaryMethodType;
            Settings.Default.DT_TRAVELBOUNDARY_UNIT = SelectedCostUnit;
            Settings.Default.DT_OVERLAPPING_REGIONS = OverlappingRegions;
            Settings.Default.DT_EXCLUDE_HOLES = ReturnHoles;
            Settings.Default.DT_EXCLUDE_ISLANDS = ReturnIslands;
            Settings.Default.DT_OFFROAD_TRAVEL_LIMIT = OffRoadTravelLimit;
            Settings.Default.DT_OFFROAD_TRAVEL_UNIT = OffRoadTravelUnit;
            Settings.Default.DT_OFFROAD_TRAVEL_SPEED = OffRoadTravelSpeed;
            Settings.Default.DT_OFFROAD_TRAVEL_SPEED_UNIT = OffRoadTravelSpeedUnit;
            Settings.Default.DT_SMOOTHING = Smoothing;
            Settings.Default.DT_LAYER_TRANSLUCENCY = LayerTranslucency;
            Settings.Default.DT_MAP_OUTPUT = AutoMapResults;
            Settings.Default.DT_HISTORIC_TRAFFIC_TIMEBUCKET = HistoricTrafficTimeBucket;
            Settings.Default.DT_COLORSCHEME = _whichCollection == WhichCollection.Sequential ? ColorGroupType.Sequential : ColorGroupType.Diverging;
            Settings.Default.DT_THEME = (SelectedColorGroup ?? DefaultColorGroup).Id;
            Settings.Default.DT_OUTPUTMODE = OutputMode;

            var i = 0;
            for (; i < Math.Min(Zones.Count, Settings.Default.DT_COSTS.Count); i++)
            {
                Settings.Default.DT_COSTS[i] = Zones[i].Cost;
            }
            for (var j = i; j < Settings.Default.DT_COSTS.Count; j++)
            {
                Settings.Default.DT_COSTS[j] = Double.NaN;
            }
            
            // The settings file is written on a worker thread.
            Task.Run(Settings.Default.Save);
        }

        /// <summary>
        /// Restores factory defaults, applies them through SetDefaultsFromSettings, and saves them.
        /// </summary>
        private void OnResetDefaultCommand_Executed(object param)
        {
            Settings.Default.ResetDefaults();
            SetDefaultsFromSettings();
            Task.Run(Settings.Default.Save);
        }

        /// <summary>
        /// Lets the user pick another server. A cancelled dialog or an unusable entry keeps the
        /// current service.
        /// </summary>
        private void OnOpenSettingCommand_Executed(object param)
        {
            var service = CreateService(false);
            if (service != null)
            {
                SelectedService = service;
            }
        }

        /// <summary>
        /// Opens the server list on the default or first server, owned by the main application
        /// window. Nothing is returned from it.
        /// </summary>
        public static void ServerListDialog()
        {
            ServerListDialog serverConfigDialog = new ServerListDialog(ServerConfigDialogViewModel.GetDefaultOrFirst());
            var helper = new WindowInteropHelper(serverConfigDialog);
            helper.Owner = MapInfoProAddInBase.MapInfoApplication.MainHwnd;
            serverConfigDialog.ShowDialog();
        }
        /// <summary>
        /// Builds a service from the default server, or from the one picked in the dialog. LitreApi
        /// services fetch tokens through GetLiApiAuthenticationInformation. Other services need a
        /// URL and at least one of the driving and walking databases, else null is returned, and
        /// errors are shown as a note.
        /// </summary>
        private DriveTimeService CreateService(bool bGetDefault)
        {
            DriveTimeService service = null;
            try
            {
                ServerInfo info;
                if (bGetDefault)
                {
                    info = ServerConfigDialogViewModel.GetDefaultOrFirst();
                }
                else
                {
                    ServerListDialog serverConfigDialog = new ServerListDialog(_info);
                    var helper = new WindowInteropHelper(serverConfigDialog);
                    helper.Owner = _pro.MainHwnd;
                    serverConfigDialog.ShowDialog();
                    // Only an OK result yields a server; anything else leaves info null.
                    info = serverConfigDialog.DialogResult.HasValue && serverConfigDialog.DialogResult.Value
                        ? serverConfigDialog.SelectedServer
                        : null;
                }

                if (info != null)
                {
                    // Remembered so the next dialog opens on this server.
                    _info = info;

                    var serviceType = _info.ServiceType;
                    var serviceDescription = _info.Description;
                    if (serviceType == ServiceType.LitreApi)
                    {
                        service = new DriveTimeService(GetLiApiAuthenticationInformation, serviceDescription, ServiceType.LitreApi);
                    }
                    else
                    {
                        var serviceUrl = _info.ServiceUrl;
                        var drivingDb = _info.DrivingDb;
                        var walkingDb = _info.WalkingDb;
                        var userId = _info.UserId;
                        var password = _info.Password;

                        if (!string.IsNullOrWhiteSpace(serviceUrl) &&
                            (!string.IsNullOrWhiteSpace(drivingDb) || !string.IsNullOrWhiteSpace(walkingDb)))
                        {
                            // The credentials are captured in the closure, and the same username
                            // and password are returned whatever bNewToken is.
                            service = new DriveTimeService(
                                bNewToken => new ApiAuth
                                {
                                    Username = userId,
                                    Password = password
                                },
                                serviceDescription,
                                ServiceType.ProServer,
                                serviceUrl,
                                drivingDb,
                                walkingDb);
                            SelectedServiceUserId = userId;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _pro.RunMapBasicCommand($"note \"{e.Message?.Replace("\"", "\"\"")}\"", true);
            }

            return service;
        }
        /// <summary>
        /// Checks run in order: the first zone with its own error wins, then all-empty, then
        /// duplicates. Costs 5, 10, 10 fail on duplicates because 2 distinct values differ from 3
        /// filled zones.
        /// </summary>
        private bool HasZonesValidationError(out string errMsg)
        {
            errMsg = null;
            var hasInputs = false;

            // Validate each zone
            foreach (var zone in Zones)
            {
                // Some data error validation flagged
                if (zone.HasValidationError)
                {
                    errMsg = zone.Error;
                    return true;
                }
                // Some values input
                if (!double.IsNaN(zone.Cost))
                {
                    hasInputs = true;
                }
            }

            // Are all zones empty?
            if (!hasInputs)
            {
                errMsg = Resources.Error_AllEmpty_Regions;
                return true;
            }

            // Check for duplicate zone values
            if (Zones.Where(x => !double.IsNaN(x.Cost)).Select(x => x.Cost).Distinct().Count() != Zones.Count(x => !double.IsNaN(x.Cost)))
            {
                // Comparison uses exact double equality, so 10 and 10.0 count as duplicates.
                errMsg = Resources.Error_Duplicate_Region_Value;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first failing check in the order of the code below, with its message in
        /// errMsg.
        /// </summary>
        private bool HasValidationError(out string errMsg)
        {
            if (!IsViewEnabled)
            {
                errMsg = Resources.Error_Open_Table;
                return true;
            }

            if (SelectedInputTable == null)
            {
                errMsg = Resources.Error_Select_InputTable;
                return true;
            }

            if (SelectedInputTable.IsFake)
            {
                errMsg = Resources.Error_Select_InputTable;
                return true;
            }

            if (string.IsNullOrEmpty(_outputFileName))
            {
                errMsg = Resources.Error_Invalid_Output_File;
                return true;
            }

            if (OutputFileExist && OutputMode == OutputMode.None)
            {
                errMsg = Resources.Error_Invalid_Output_Mode;
                return true;
            }

            if (UniqueId1 == Resources.EmptyField_Text)
            {
                errMsg = Resources.Error_Invalid_Region_Name;
                return true;
            }

            if (!_outputTableStructureValidationPassed)
            {
                errMsg = string.Format(Resources.CreateDriveTimeTask_InvalidOutputStructure_Message, OutputFileName);
                return true;
            }

            // Validate the zones
            if (HasZonesValidationError(out errMsg))
            {
                return true;
            }

            // Do we have a selected service
            if (_selectedService == null)
            {
                errMsg = Resources.Error_NoService_Selected;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called when a task starts, with "inputPath;outputPath;inputGuid;outputGuid". It marks
        /// the input table as in use for reading and the output for writing under those guids,
        /// after any pending edits are resolved. Any other number of parts is ignored.
        /// </summary>
        private void TaskStartedCallback(string param)
        {
            var paths = param?.Split(';');
            if (paths?.Length == 4)
            {
                string inputTablePath = paths[0];
                string outputTablePath = paths[1];
                string inputGuid = paths[2];
                string outputGuid = paths[3];

                string errMsg = null;
                // Invoke blocks until the UI work finishes, so a captured error can be rethrown
                // here on the calling thread.
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ITable table = _pro.Catalog.Tables.GetByPath(inputTablePath);
                        if (table != null && CheckForPendingEdits(table))
                        {
                            // A table whose pending-edit prompt is cancelled is left unlocked.
                            _pro.RunMapBasicCommand($"set table {table.Alias} inuse ReadAccess \"{inputGuid}\"");
                        }

                        table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                        if (table != null && CheckForPendingEdits(table))
                        {
                            _pro.RunMapBasicCommand($"set table {table.Alias} inuse WriteAccess \"{outputGuid}\"");
                        }
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.Message;
                    }
                });
                if (errMsg != null)
                {
                    throw new Exception(errMsg);
                }
            }
        }

        /// <summary>
        /// Forces a new token while not logged in, and reuses the cached one otherwise.
        /// </summary>
        private bool AuthenticationValidator(DriveTimeService service)
        {
            return CheckIfLoggedIntoLiApi(service, !_loggedIntoLiApi);
        }

        /// <summary>
        /// Non-LitreApi services always count as logged in. For LitreApi, a non-blank access token
        /// means logged in, and any exception means not.
        /// </summary>
        private bool CheckIfLoggedIntoLiApi(DriveTimeService service, bool bNewToken)
        {
            bool bLoggedIn;
            if (service?.ServiceType == ServiceType.LitreApi) // Only supported for now
            {
                try
                {
                    var token = service.GetApiAuthentication(bNewToken);
                    bLoggedIn = !string.IsNullOrWhiteSpace(token?.AccessToken);
                }
                catch
                {
                    bLoggedIn = false;
                }
            }
            else
            {
                return true;
            }

            return bLoggedIn;
        }

        /// <summary>
        /// Called on completion with the same four-part string. It releases the input lock and
        /// displays the output, zooming only when not appending. Credits are refreshed, and a UI
        /// error is rethrown to the caller.
        /// </summary>
        private void TaskCompletedCallback(string param)
        {
            var paths = param?.Split(';');
            if (paths?.Length == 4)
            {
                string inputTablePath = paths[0];
                string outputTablePath = paths[1];
                string inputGuid = paths[2];
                string outputGuid = paths[3];

                string errMsg = null;
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        ITable table = _pro.Catalog.Tables.GetByPath(inputTablePath);
                        if (table != null && table.InUse())
                        {
                            _pro.RunMapBasicCommand($"set table {table.Alias} inuse Off \"{inputGuid}\"");
                        }
                        DisplayProcessedOutput(table, outputTablePath, outputGuid, AutoMapResults, (OutputMode != OutputMode.Append));
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.Message;
                    }
                });
                RefreshLiApiCredits();
                if (errMsg != null)
                {
                    throw new Exception(errMsg);
                }
            }
        }

        /// <summary>
        /// True only when the input path lies in the temp folder and the input was not used in
        /// place: a selection or memory table, or a path differing from the original, as after a
        /// read-only conversion.
        /// </summary>
        private bool IsTempTable(string inputTablePath)
        {
            var isTempTable = false;
            if (SelectedInputTable.IsSelectionTable ||
                SelectedInputTable.Source.TableType == TableType.Memory ||
                string.CompareOrdinal(SelectedInputTable.Source.FullPath, inputTablePath) != 0)
            {
                isTempTable = inputTablePath.StartsWith(MapInfoProAddInBase.TempFolderPath);
            }
            return isTempTable;
        }

        /// <summary>
        /// Fetches a token on the UI thread under _syncLock when asked for a new one or when none
        /// is cached. Success marks the user as logged in, failure stores null, and the returned
        /// ApiAuth may carry a null token.
        /// </summary>
        private ApiAuth GetLiApiAuthenticationInformation(bool bNewToken)
        {
            if (bNewToken || _accessToken == null)
            {
                lock (_syncLock)
                {
                    try
                    {
                        _accessToken = MapInfoProAddInBase.Ui.Dispatcher.Invoke(() => _pro.GetLiApiAccessToken());
                        _loggedIntoLiApi = true;
                    }
                    catch (Exception)
                    {
                        _accessToken = null;
                    }
                }
            }

            return new ApiAuth
            {
                AccessToken = _accessToken
            };
        }

        /// <summary>
        /// Lets the user pick the output file, starting from the derived name and folder. Filter 1
        /// means NativePlus and 2 means NativeX. Existing files are accepted without a prompt here,
        /// since overwriting is decided through OutputMode.
        /// </summary>
        private void OnSelectOutputTableCommand_Executed(object param)
        {
            GetOutputFileNameAndPath(out var fileName, out var path);
            var saveFileDlg = new System.Windows.Forms.SaveFileDialog
            {
                InitialDirectory = path,
                FileName = fileName,
                Title = Resources.OutputTable_Dialog_Title_Text,
                DefaultExt = ".tab",
                Filter = Resources.OutputTable_Dialog_Filter_Text,
                FilterIndex = _outputTableFormat == DataFormat.NativeX ? 2 : 1,
                CheckPathExists = true,
                OverwritePrompt = false,
            };
            if (saveFileDlg.ShowDialog(_proWindow) == System.Windows.Forms.DialogResult.OK)
            {
                OutputFileName = saveFileDlg.FileName;
                _outputTableFormat = saveFileDlg.FilterIndex == 1 ? DataFormat.NativePlus : DataFormat.NativeX;
            }
            saveFileDlg.Dispose();
        }

        /// <summary>
        /// Derives a default name and folder. The default is temp_&lt;type&gt;.tab in the working
        /// directory; a selection input uses the selection alias, and a file input uses its alias
        /// and its own folder. It also resets _outputTableFormat to the input's format when that is
        /// NativePlus or NativeX, and to NativePlus otherwise.
        /// </summary>
        private void GetOutputFileNameAndPath(out string fileName, out string path)
        {
            fileName = $"temp_{DriveTimeType}.tab";
            path = _pro.GetPreferencePath(PreferencePath.ProfileDefaultWorkingDirectory);
            if (SelectedInputTable != null && !SelectedInputTable.IsFake)
            {
                if (SelectedInputTable.IsSelectionTable)
                {
                    fileName = $"{Resources.Selection_Table_Alias_String}_{DriveTimeType}.tab";
                    return;
                }

                if (SelectedInputTable.Source != null)
                {
                    var sourceTablePath = SelectedInputTable.Source.FullPath;
                    // If no output table selected try to derive from the input table
                    var sourceTableFormat = SelectedInputTable.Source.DataFormat;
                    _outputTableFormat = sourceTableFormat == DataFormat.NativePlus ||
                                         sourceTableFormat == DataFormat.NativeX
                        ? sourceTableFormat
                        : DataFormat.NativePlus;
                    if (!string.IsNullOrWhiteSpace(sourceTablePath))
                    {
                        try
                        {
                            // An invalid input path keeps the working directory.
                            path = Path.GetDirectoryName(sourceTablePath);
                        }
                        catch (Exception)
                        {
                            // Path to selected input table file name is invalid
                        }
                    }

                    fileName = $"{Path.GetFileNameWithoutExtension(SelectedInputTable.Alias)}_{DriveTimeType}.tab";
                }
            }

            
        }

        /// <summary>
        /// Maps a finished task's output on request, using the same four-part string. It does
        /// nothing unless both files still exist, and errors are shown as a note.
        /// </summary>
        private void ProcessOutputCommand_Executed(object param)
        {
            var paths = param?.ToString();
            if (!string.IsNullOrWhiteSpace(paths))
            {
                var taskOutputInfo = paths.Split(';');
                if (taskOutputInfo.Length == 4)
                {
                    string inputTablePath = taskOutputInfo[0];
                    string outputTablePath = taskOutputInfo[1];
                    string outputGuid = taskOutputInfo[3];
                    if (File.Exists(inputTablePath) && File.Exists(outputTablePath))
                    {
                        MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                // The output is always mapped here, and only when both the input
                                // and output files exist. It is zoomed to as on completion.
                                DisplayProcessedOutput(_pro.Catalog.Tables.GetByPath(inputTablePath),
                                    outputTablePath,
                                    outputGuid,
                                    true,
                                    (OutputMode != OutputMode.Append));
                            }
                            catch (Exception e)
                            {
                                _pro.RunMapBasicCommand($"note \"{e.Message?.Replace("\"", "\"\"")}\"", true);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Rolls back the table's pending edits by alias through MapBasic. A null table is ignored,
        /// and errors appear as a note.
        /// </summary>
        private void RevertTable(ITable table)
        {
            try
            {
                if (table != null)
                {
                    _pro.RunMapBasicCommand($"rollback table {table.Alias}");
                }
            }
            catch (Exception e)
            {
                _pro.RunMapBasicCommand($"note \"{e.Message?.Replace("\"", "\"\"")}\"", true);
            }
        }

        /// <summary>
        /// Reverts the output table named by the parameter, on the UI thread, when the file exists.
        /// </summary>
        private void RevertOutputCommand_Executed(object param)
        {
            var outputTablePath = param.ToString();
            if (!string.IsNullOrWhiteSpace(outputTablePath) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    var table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    RevertTable(table);
                });
            }
        }

        /// <summary>
        /// Enabled only when the named output file exists, is open and has pending edits; the check
        /// runs on the UI thread.
        /// </summary>
        private bool TaskCommand_CanExecute(object param)
        {
            var canExecute = false;
            var outputTablePath = param?.ToString();
            if (!string.IsNullOrWhiteSpace(outputTablePath) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    var table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    canExecute = (table != null && table.PendingEdits());
                });
            }

            return canExecute;
        }

        /// <summary>
        /// Commits the table's pending edits by alias through MapBasic. A null table is ignored,
        /// and errors appear as a note.
        /// </summary>
        private void CommitTable(ITable table)
        {
            try
            {
                if (table != null)
                {
                    _pro.RunMapBasicCommand($"commit table {table.Alias}");
                }
            }
            catch (Exception e)
            {
                _pro.RunMapBasicCommand($"note \"{e.Message?.Replace("\"", "\"\"")}\"", true);
            }
        }

        /// <summary>
        /// Commits the output table named by the parameter, on the UI thread, when the file exists.
        /// </summary>
        private void CommitOutputCommand_Executed(object param)
        {
            var outputTablePath = param.ToString();
            if (!string.IsNullOrWhiteSpace(outputTablePath) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    var table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    CommitTable(table);
                });
            }
        }

        /// <summary>
        /// Releases the output table's in-use lock or opens it, adopts outside transactions, and
        /// optionally maps it. The layer goes into the front map window that holds the input (or a
        /// selection's base table) when there is one, otherwise a new map is created. Zoom,
        /// translucency and enhanced rendering are then set.
        /// </summary>
        private void DisplayProcessedOutput(ITable inputTable, string outputTablePath, string outputGuid, bool mapOutput, bool zoomToExtent)
        {
            bool justOpenedOutputTable = false;            // Determine if we need to open the new table

            var outputTable = _pro.Catalog.Tables.GetByPath(outputTablePath);
            if (outputTable != null)
            {
                if (outputTable.InUse())
                {
                    _pro.RunMapBasicCommand($"set table {outputTable.Alias} inuse Off \"{outputGuid}\"");
                }
            }
            else
            {
                outputTable = _pro.Catalog.OpenTable(outputTablePath);
                justOpenedOutputTable = true;
            }

            if (outputTable != null)
            {
                // Append case: may be some other transaction has been commited, so it may not be in same transaction
                // as the current table has been opened in.
                outputTable.AdoptTransactions();

                if (mapOutput)
                {
                    // Create a new map if necessary
                    var windowId = 0;
                    int layerId;
                    if (inputTable != null)
                    {
                        // Only the front map window is searched, so an input mapped elsewhere
                        // leads to a new map.
                        IsTableOpenInMapper(inputTable.FullPath, out windowId, out layerId);
                    }
                    else if (SelectedInputTable != null)
                    {
                        ITable baseTable = null;
                        if (SelectedInputTable.IsSelectionTable && SelectedInputTable.BaseTable != null)
                        {
                            baseTable = SelectedInputTable.BaseTable;
                        }

                        if (baseTable != null)
                        {
                            IsTableOpenInMapper(baseTable.FullPath, out windowId, out layerId);
                        }
                    }

                    // A table that was just opened, or that is not yet in the front mapper, gets a
                    // layer; one already shown is left as it is.
                    if (justOpenedOutputTable || !IsTableOpenInMapper(outputTable.FullPath, out var windowId2, out layerId))
                    {
                        _pro.RunMapBasicCommand(windowId > 0
                            ? $"add map window {windowId} auto layer {outputTable.Alias}"
                            : $"map from {outputTable.Alias}");

                        if (IsTableOpenInMapper(outputTable.FullPath, out windowId2, out layerId) &&
                            outputTable.RowCount() > 0)
                        {
                            // Zooming is skipped when appending, so the current view is kept.
                            string command = zoomToExtent ? $"Zoom Entire Layer {layerId} " : string.Empty;
                            _pro.RunMapBasicCommand($"Set Map Window {windowId2} {command} Layer {layerId} Translucency {LayerTranslucency} Set Window {windowId2} Enhanced On");
                        }
                    }
                }
                // Re-raised because the task may have created the file.
                OnPropertyChanged(nameof(OutputFileExist));
            }
        }

        /// <summary>
        /// Looks for the table's path among the layers of the front document window only, and only
        /// when it is a standalone map window. On success it returns that window id and the 1-based
        /// layer number, and otherwise zeros.
        /// </summary>
        private bool IsTableOpenInMapper(string tablePath, out int windowId, out int layerId)
        {
            windowId = 0;
            layerId = 0;

            var window = _pro.DockingManager.FrontDocumentWindow;
            if (window != null && !window.IsEmbedded && !window.IsReparented &&
                window.WindowType == WindowType.Mapper)
            {
                // get map windows of the current document
                if (short.TryParse(_pro.EvalMapBasicCommand($"mapperinfo({window.WindowId},9)"), out var mapCount))
                {
                    // The mapperinfo result is parsed as the layer count, and each layer's
                    // layerinfo result is compared to the path ignoring case.
                    for (short i = 1; i <= mapCount; i++)
                    {
                        var value =
                            _pro.EvalMapBasicCommand($"layerinfo({window.WindowId},{i},8)");
                        if (string.Compare(value, tablePath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            windowId = window.WindowId;
                            layerId = i;
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Routes changes from this view model, its zones and its optional fields. Unit or method
        /// changes re-validate every zone cost, field changes re-run reconciliation and structure
        /// checks, and cost or image changes redraw the preview.
        /// </summary>
        private void DriveTimeViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                if (e.PropertyName.Equals("SelectedCostUnit") || e.PropertyName.Equals("TravelBoundaryMethodType"))
                {
                    // Suspended so each zone's re-notification causes no redraw and no command
                    // refresh; Validated then refreshes once at the end.
                    _suspend = true;
                    try
                    {
                        foreach (var zone in Zones)
                        {
                            zone.OnPropertyChanged("Cost");
                        }
                    }
                    finally
                    {
                        _suspend = false;
                        Validated();
                    }
                }
                else if (e.PropertyName.Equals("SelectedField"))
                {
                    ReconcileOptionalFieldNamesCollection();
                    ValidateOutputTableStructure();
                }
                else if (e.PropertyName.Equals("UniqueId1"))
                {
                    ValidateOutputTableStructure();
                }
                else if (!_suspend && (e.PropertyName.Equals("Cost") ||
                                       e.PropertyName.Equals("ImageSource")))
                {
                    // With three filled zones, editing one from 5 to 7 keeps the count at 3 and
                    // skips the redraw, since styles depend only on the count.
                    if (_prevZoneCount != null)
                    {
                        if (Zones.Count(x =>!double.IsNaN(x.Cost)) == _prevZoneCount.Value)
                        {
                            return;
                        }
                    }
                    UpdateSampleImage();
                }
            }
        }

        /// <summary>
        /// Refreshes the process and save-as-default commands unless suspended.
        /// </summary>
        private void Validated()
        {
            if (!_suspend)
            {
                (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                (SaveAsDefaultCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Object-level errors are never reported; only the indexer returns messages.
        /// </summary>
        string IDataErrorInfo.Error => string.Empty;

        /// <summary>
        /// Cost text is parsed with AllowDecimalPoint only in the current culture, so text with a
        /// sign or group separators yields no message here. The output name is checked only when
        /// the view is enabled, and command states are refreshed after that check.
        /// </summary>
        private string Validate(string columnName, object value)
        {
            var msg = string.Empty;

            try
            {
                if (columnName.Equals("Cost"))
                {
                    if (double.TryParse(value.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var cost) && !double.IsNaN(cost))
                    {
                        msg = ValidateCost(cost);
                    }
                }
                else if (IsViewEnabled && columnName.Equals("OutputFileName"))
                {
                    if (string.IsNullOrWhiteSpace(_outputFileName))
                    {
                        msg = Resources.Error_Invalid_Output_File;
                    }
                    Validated();
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return msg;
        }

        /// <summary>
        /// Converts the cost to miles or hours and accepts values above 0 and up to 50 miles or 2
        /// hours. 80 km is 49.7 miles and passes, while 90 km is 55.9 and fails. 120 minutes
        /// passes, and 150 minutes (2.5 hours) fails. Units without a case, such as miles and
        /// hours, are used unchanged.
        /// </summary>
        private string ValidateCost(double value)
        {
            var msg = string.Empty;
            if (TravelBoundaryMethodType == TravelBoundaryMethodType.Distance)
            {
                var unit = (DistanceUnit)SelectedCostUnit;
                var miles = value;
                switch (unit)
                {
                    case DistanceUnit.Foot:
                        miles *= 0.000189394;
                        break;
                    case DistanceUnit.Kilometer:
                        miles *= 0.621371;
                        break;
                    case DistanceUnit.Meter:
                        miles *= 0.000621371;
                        break;
                    case DistanceUnit.Yard:
                        miles *= 0.000568182;
                        break;
                }

                if (miles <= 0 || miles > 50)
                {
                    msg = Resources.Error_Maximum_Distance_Travel_Boundary;
                }
            }
            else
            {
                var unit = (TimeUnit)SelectedCostUnit;
                var hours = value;
                switch (unit)
                {
                    case TimeUnit.Minute:
                        hours /= 60.0;
                        break;
                    case TimeUnit.Second:
                        hours /= 3600.0;
                        break;
                    case TimeUnit.Millisecond:
                        hours /= 3600000.0;
                        break;
                }
                if (hours <= 0 || hours > 2)
                {
                    msg = Resources.Error_Maximum_Time_Travel_Boundary;
                }
            }
            return msg;
        }

        /// <summary>
        /// Raises PropertyChanged on the calling thread, which includes the self-subscribed
        /// handler.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Alias of the sample table as opened in the application. It is null whenever
        /// CleanUpSampleImage has run.
        /// </summary>
        private string ProSampleTable { get; set; }
        #endregion
    }
}
