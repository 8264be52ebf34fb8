/*
 * Backs up and restores the station's settings from the main window. Export writes the current
 * configuration, and optionally the QSO log, to an archive file the user picks. Restore inspects
 * an archive, confirms it with the user, writes it back and then relaunches the program. Before
 * exporting, the window layout is captured and the configuration saved so the archive matches what
 * is on screen. After a restore, a new process is started and this window closes with a flag set
 * so that closing does not save the in-memory configuration over the restored files. Failures
 * before that point are shown in message boxes and leave the program running.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RttyStation.App.Radio;
using RttyStation.Core.Audio;
using RttyStation.Core.Config;
using RttyStation.Core.Sitor;
using RttyStation.Core.Dsp;
using RttyStation.Core.Engine;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Olivia;
using RttyStation.Core.Psk;
using RttyStation.Core.Cw;
using RttyStation.Core.Fax;
using RttyStation.Core.Hell;
using RttyStation.Core.Dominoex;
using RttyStation.Core.Thor;
using RttyStation.Core.Sstv;
using RttyStation.Core.Log;
using RttyStation.Core.Map;
using RttyStation.Core.Rotator;
using RttyStation.Core.Time;
using RttyStation.Core.Tx;
using RttyStation.Core.Ftx;
using RttyStation.Core.Weather;
using RttyStation.Core.Wspr;
using RttyStation.Core.Display;
using Button = System.Windows.Controls.Button;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace RttyStation.App;

public partial class MainWindow : Window
{
    // Reinício sem salvar a configuração.
    private bool _skipConfigSaveOnClose;
    /// <summary>
    /// A DispatcherTimer raises its Tick on the UI thread, so its handler can touch controls
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _ctyTimer;
    private bool _ctyChecking;

    private const int MaxActivityItems = 1500;
    private const int MaxRxItems = 500;
    private TimeSyncService _time;
    private IFtxLiveEngine _ftx;
    private bool _ftxFromFile = false;
    /// <summary>
    /// ConcurrentQueue lets one thread enqueue results while another dequeues them, without an
    /// extra lock around the queue.
    /// </summary>
    private readonly ConcurrentQueue<FtxSlotResult> _ftxResults = new ConcurrentQueue<FtxSlotResult>();
    private FtxSlotResult _lastSlot;
    private DateTime? _lastSeparatorSlot;
    private DateTime? _lastRxSeparatorSlot;

    private readonly Rectangle _rxBand;
    private readonly Rectangle _txBand;
    private bool _suppressBandEvent;
    private readonly WorkedIndex _worked;
    private int _workedLoadGeneration;
    private string _shownBand;

    private double _rttyTxHeight;
    private double _rttyScopeWidth;
    private bool _rttyLayoutSaved;
    private bool _syncingModeCombo;
    private const double FtxTxMinHeight = 300;
    private const double FtxTxMaxHeight = 460;

    private readonly DispatcherTimer _log4OmTimer;
    private string _log4OmInfo;
    private bool _log4OmError;

    private const int HoundMinTxHz = 1000;
    private const double RxBandShare = 0.55;
    private const double TxBandShare = 0.25;

    private DragBand _dragBand;
    private double _dragOffsetHz;
    private const double GrabMarginPx = 5.0;
    private readonly Polyline _rxPost;
    private readonly Polyline _txPost;
    private readonly List<RadioButton> _bandButtons;
    private bool _ftxTuning;
    private bool _syncingDx;
    private const int TuneSeconds = 60;
    private bool _syncingQ65;
    private FtxQso _qso;
    private bool _ftxTxEnabled;
    private bool _ftxTransmitting;
    private long _lastTxSlot = -1;
    private string _ftxTxText = "";
    /// <summary>
    /// Set once, in UTC, when the window object is constructed.
    /// </summary>
    private DateTime _watchdogStart = DateTime.UtcNow;
    private readonly TextBox[] _msgBoxes;
    private readonly RadioButton[] _nextRadios;
    private bool _refreshingMessages;
    private readonly TxSplit _txSplit;
    private double _ftxTxShiftHz;

    private const int FaxGrowRows = 600;
    private readonly object _imageLock = new object();
    private readonly ConcurrentQueue<ImageEvent> _imageEvents = new ConcurrentQueue<ImageEvent>();
    private SstvDecoder _sstvRx;
    private FaxDecoder _faxRx;
    private bool _imageUiReady;
    private WriteableBitmap _sstvBitmap;
    private SstvMode _sstvRxMode;
    private int _sstvRxLines;
    private bool _sstvSaved;
    private readonly List<byte[]> _faxRows = new List<byte[]>();
    private WriteableBitmap _faxBitmap;
    private int _faxShownRows;
    private bool _faxSaved;
    private bool _imageTransmitting;
    private DateTime _imageTxStart;
    private double _imageTxSeconds;
    private string _imageStatus;

    private DispatcherTimer _liveTimer;
    private string _liveLastSent;
    private string _liveLastCall;
    private string _liveLoggedCall;

    private readonly HeardStations _heard;
    private readonly MapView _mapView;
    private DockPanel _mapContent;
    private Window _mapWindow;
    private Border _mapWindowHost;
    private bool _closingMapWindow;
    private int _mapShownVersion;
    private DateTime _mapNextRefresh;
    private TextBlock _mapCount;
    private Button _mapDockButton;

    private const int MaxNavtexRows = 500;
    private readonly NavtexScanner _navtex;
    private readonly ObservableCollection<NavtexRow> _navtexRows;
    private bool _syncingNavArea;

    private bool _radioSync;
    private readonly DispatcherTimer _powerDebounce;
    private DateTime _radioUiNext;
    private DateTime _bandMemoryNext;
    private RadioCapabilities _shownCapabilities;
    private string _outOfBandItem;

    private const int RecentMax = 200;
    private const double RecentDockedGridHeight = 138;
    private readonly ObservableCollection<LogRow> _recentRows;
    private Window _recentWindow;
    private Border _recentHost;
    private bool _closingRecentWindow;

    /// <summary>
    /// Volatile makes a reference written on one thread visible to reads on another without
    /// caching, which matters when the recorder is replaced or cleared while audio is running.
    /// </summary>
    private volatile WavRecorder _recorder;
    private DispatcherTimer _recordTimer;

    private readonly DispatcherTimer _rotorTimer;
    private RotoStationLink _rotor;
    private string _rotorExe;
    private double? _rotorHeading;
    private bool _rotorOnline;
    private bool _rotorPolling;
    private bool _rotorStarting;
    private double? _rotorTarget;
    private double? _rotorPending;
    private string _rotorPendingWhat;
    private AntennaBearing _rotorBearing;

    private SitorBDecoder _sitorRx;
    private bool _rttyTypeSync;
    private bool _syncingServiceFreq;
    private RttyType? _serviceListType;

    private PskDemodulator _pskRx;
    private CwDecoder _cwRx;
    private HellReceiver _hellRx;
    private OliviaReceiver _oliviaRx;
    private MfskReceiver _mfskRx;
    private DominoexReceiver _dominoRx;
    private ThorReceiver _thorRx;
    private HellTape _hellTape;
    private int _textRate;
    private bool _pskTransmitting;
    private bool _updatingTextControls;
    private bool _zeroBeatBusy;
    private string _cwNotice;
    private DateTime _cwNoticeUntil;
    private bool _displaysStacked;
    private bool _displayLayoutQueued;

    private const int MaxWeatherRows = 2000;
    private readonly SynopScanner _synop;
    private readonly ObservableCollection<WeatherRow> _weatherRows;
    private WeatherWindow _weatherWindow;
    private WsprLiveEngine _wspr;
    private readonly ConcurrentQueue<WsprPeriodResult> _wsprResults = new ConcurrentQueue<WsprPeriodResult>();
    private WsprPeriodResult _lastWsprPeriod;
    private bool _wsprTxEnabled;
    private bool _wsprTxNext;
    private bool _wsprTransmitting;
    private long _wsprLastDecidedPeriod = -1;
    private long _wsprLastTxPeriod = -1;
    /// <summary>
    /// HashSet ignores an Add of a period that is already present, so each period is held at most
    /// once.
    /// </summary>
    private readonly HashSet<long> _wsprTxPeriods = new();
    private bool _wsprInit;
    private const int WaterfallWidth = 600;
    private const int WaterfallHeight = 300;
    private const int ScopeSize = 200;
    private AppConfig _config;
    private ReceiverEngine _engine;
    private readonly AudioInput _audio;
    private readonly WavFilePlayer _player;
    private readonly WaterfallImage _waterfall;
    private readonly TuningScopeImage _scope;
    private readonly ScopePoint[] _scopePoints;
    private readonly WriteableBitmap _waterfallBitmap;
    private readonly WriteableBitmap _scopeBitmap;
    private readonly DispatcherTimer _timer;
    private RxTextView _rx;
    private readonly Transmitter _tx;
    private readonly ConcurrentQueue<char> _sentChars = new ConcurrentQueue<char>();
    private readonly List<Button> _macroButtons;
    private bool _endRequested;
    private bool _logAfterTx;
    private TxTextView _txView;
    private readonly List<int> _queuedIndexes = new List<int>();
    private bool _endQueued;
    private TxMonitor? _txMonitor;
    private DateTime? _qsoStartUtc;
    private readonly Line _markLine;
    private readonly Line _spaceLine;
    private readonly Line _hoverLine;
    private double _maxFrequency;
    private double _minFrequency;
    private int _minBin;
    private int _maxBin;
    private double _hoverHz = -1;
    private bool _running;
    private bool _loaded;
    private string _lastMacroText = "";

    private LogWindow _logWindow;

    private void MenuSaveConfig_Click(object sender, RoutedEventArgs e)
    {
        // Asks before choosing a file: Yes puts the log in the backup, No exports settings only,
        // and Cancel (also what a YesNoCancel box returns when closed) stops with nothing written.
        var includeLog = MessageBox.Show(
            this,
            RttyStation.Core.Localization.Strings.T("BackupIncludeLog"),
            RttyStation.Core.Localization.Strings.T("BackupTitle"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        if (includeLog == MessageBoxResult.Cancel) return;

        // The default name joins the cleaned callsign and the local date in yyyy-MM-dd form. For
        // example, a call of PY2/AB becomes a name starting RttyStation-PY2_AB- and ending .zip.
        // The dialog opens in the user's Documents folder.
        var dialog = new SaveFileDialog
        {
            Title = RttyStation.Core.Localization.Strings.T("BackupTitle"),
            Filter = RttyStation.Core.Localization.Strings.T("BackupFilter"),
            FileName = $"RttyStation-{SafeName(_config.MyCall)}-{DateTime.Now:yyyy-MM-dd}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool, so a false result and a null result both abort, and
        // only true goes on.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Layout is copied into the config and the config written before Export runs, so the
            // saved settings are current when the archive is built.
            CaptureWindowLayout();
            _config.Save(null);
            // The log flag is true only for a Yes answer. The app version and callsign are passed
            // along with the target path.
            ConfigBackup.Export(dialog.FileName, includeLog == MessageBoxResult.Yes, AboutWindow.AppVersion, _config.MyCall);
            MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("BackupSaved", dialog.FileName),
                RttyStation.Core.Localization.Strings.T("BackupTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access-denied errors get an extra hint after a blank line. This catch must stay
            // ahead of the general Exception catch, because C# uses the first catch that matches.
            MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("BackupFailed", ex.Message)
                    + "\n\n" + RttyStation.Core.Localization.Strings.T("BackupDenied"),
                RttyStation.Core.Localization.Strings.T("BackupTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Any other failure shows only its message and is swallowed, so the window stays open
            // and usable.
            MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("BackupFailed", ex.Message),
                RttyStation.Core.Localization.Strings.T("BackupTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces each character that is not a letter or digit with an underscore, keeping the
    /// length, so PY2/AB gives PY2_AB. Unicode letters pass IsLetterOrDigit and are kept. An empty
    /// callsign yields "config" so the file name never has an empty middle part.
    /// </summary>
    private static string SafeName(string call)
    {
        var chars = call.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
        return chars.Length != 0 ? new string(chars) : "config";
    }

    private void MenuRestoreConfig_Click(object sender, RoutedEventArgs e)
    {
        // Refused while transmitting, because a successful restore ends by closing this window and
        // starting a new process.
        if (_tx.IsTransmitting)
        {
            MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("StopTxFirstSettings"),
                RttyStation.Core.Localization.Strings.T("RestoreTitle"));
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = RttyStation.Core.Localization.Strings.T("RestoreTitle"),
            Filter = RttyStation.Core.Localization.Strings.T("BackupFilter"),
        };
        // As with export, only a true dialog result continues.
        if (dialog.ShowDialog(this) != true) return;

        BackupInfo info;
        try
        {
            // Only reads the archive's details, and nothing on disk is changed yet. Any exception
            // here is reported as an invalid backup and ends the restore.
            info = ConfigBackup.Inspect(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("RestoreInvalid", ex.Message),
                RttyStation.Core.Localization.Strings.T("RestoreTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Shown in local time with a fixed dd/MM/yyyy HH:mm pattern under the invariant culture,
        // so the text does not follow the system's date format. A missing timestamp shows "?".
        var created = info.CreatedUtc is DateTime createdUtc
            ? createdUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
            : "?";
        // No is the default button, so pressing Enter does not confirm; only an explicit Yes
        // continues. Missing version or callsign values appear as "?".
        if (MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("RestoreConfirm", created, info.AppVersion ?? "?", info.Callsign ?? "?"),
                RttyStation.Core.Localization.Strings.T("RestoreTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The log is replaced only when the archive has one and the user answers Yes. The prompt
        // compares the archive's QSO count with the current log's count. No restores settings
        // alone, while Cancel abandons the whole restore.
        var restoreLog = false;
        if (info.HasLog)
        {
            var answer = MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("RestoreLogConfirm", info.LogQsos, ConfigBackup.CurrentLogQsos()),
                RttyStation.Core.Localization.Strings.T("RestoreTitle"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (answer == MessageBoxResult.Cancel) return;
            restoreLog = answer == MessageBoxResult.Yes;
        }

        try
        {
            // This is the first step that writes anything. If it throws, the error is shown and
            // the method returns without restarting.
            ConfigBackup.Restore(dialog.FileName, restoreLog);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                RttyStation.Core.Localization.Strings.T("BackupFailed", ex.Message),
                RttyStation.Core.Localization.Strings.T("RestoreTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The restored settings are not reloaded into this running window; they take effect
        // through the restart that follows.
        MessageBox.Show(
            this,
            RttyStation.Core.Localization.Strings.T("RestoreDone"),
            RttyStation.Core.Localization.Strings.T("RestoreTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        RestartApplication();
    }

    private void RestartApplication()
    {
        // Set before Close so that the closing path can skip saving; writing the in-memory config
        // then could replace the files Restore just wrote.
        _skipConfigSaveOnClose = true;
        try
        {
            // ProcessPath can be null, in which case the executable is looked up by name in the
            // application's base directory.
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RttyStation.exe");
            // The new instance receives the current process ID after --wait-pid. UseShellExecute
            // false starts the executable directly rather than through the shell.
            Process.Start(new ProcessStartInfo(exe, $"--wait-pid {Environment.ProcessId}")
            {
                UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            // A launch failure is only reported, and execution still reaches Close below.
            MessageBox.Show(
                this,
                ex.Message,
                RttyStation.Core.Localization.Strings.T("RestoreTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        // Runs whether or not the new process started, so a failed launch leaves the program
        // closed without a relaunch.
        Close();
    }
}
