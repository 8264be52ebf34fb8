/*
 * AppConfig holds every persisted setting of the station program and round-trips them through an
 * indented JSON file in which enums are written as names. Load deserializes the file and then
 * repairs it in place: it fills missing lists and objects, clamps numbers into working ranges,
 * resets unknown mode variants, migrates the older per-mode macro banks into one unified list, and
 * rebuilds the three logging destinations. Any exception during that pass discards the file's
 * contents and returns a fresh default instance. Properties marked JsonIgnore are computed from
 * stored fields on every read and are never written back. Save writes the whole object back to the
 * same path, and ToMacroContext and ToRttySettings copy selected fields into the objects used for
 * macro expansion and RTTY decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RttyStation.Core.Dominoex;
using RttyStation.Core.Ftx;
using RttyStation.Core.Hell;
using RttyStation.Core.Log;
using RttyStation.Core.Mfsk;
using RttyStation.Core.Olivia;
using RttyStation.Core.Psk;
using RttyStation.Core.Thor;
using RttyStation.Core.Tx;

namespace RttyStation.Core.Config;

public sealed class AppConfig
{
    /// <summary>
    /// Defaults and bounds for the waterfall span and the panel sizes; the defaults seed the
    /// matching properties further down.
    /// </summary>
    public const double DefaultWaterfallMinHz = 100;
    public const double DefaultWaterfallMaxHz = 3500;
    public const double WaterfallMinLimitHz = 0;
    public const double WaterfallMinTopHz = 1000;
    public const double WaterfallMaxLowHz = 2000;
    public const double WaterfallMaxLimitHz = 5000;
    public const double DefaultWaterfallHeight = 262;
    public const double DefaultScopeWidth = 230;
    public const double DefaultTxPanelHeight = 170;
    public const double DefaultFtxActivityShare = 0.6;

    /// <summary>
    /// Properties without an initializer start as null, false, zero or the zero-valued enum member
    /// when they are absent from the file; Load repairs only some of them.
    /// </summary>
    public string AudioInputDevice { get; set; }

    public bool Reverse { get; set; }
    public string RecordingFolder { get; set; }
    public DigitalMode Mode { get; set; }

    public bool FtxTxEven { get; set; }
    public bool FtxHoldTxFrequency { get; set; }
    public bool FtxReportInComments { get; set; }
    public bool FtxHound { get; set; }
    public FtxCqResponse FtxCqResponse { get; set; }
    public FtxLogMode FtxLogMode { get; set; }

    public PskMode PskSpeed { get; set; }
    public HellMode HellSpeed { get; set; }

    /// <summary>
    /// Parsed from the stored variant name on every read, so only OliviaVariant is persisted; an
    /// unparseable name yields OliviaMode.Default, and Load also rewrites such a name to the
    /// default's name so the two stay consistent.
    /// </summary>
    [JsonIgnore]
    public OliviaMode OliviaMode => OliviaMode.Parse(OliviaVariant) ?? OliviaMode.Default;
    [JsonIgnore]
    public MfskMode MfskMode => MfskMode.Parse(MfskVariant) ?? MfskMode.Default;
    [JsonIgnore]
    public DominoexMode DominoexMode => DominoexMode.Parse(DominoexVariant) ?? DominoexMode.Default;
    [JsonIgnore]
    public ThorMode ThorMode => ThorMode.Parse(ThorVariant) ?? ThorMode.Default;

    public CwKeyMethod CwKeying { get; set; }
    public string CwPort { get; set; }
    public bool CwRxFixed { get; set; }
    public bool CwAutoZeroBeat { get; set; }
    public bool CwSideVerified { get; set; }

    public string Language { get; set; }
    public TxMode TxMode { get; set; }
    public string AudioOutputDevice { get; set; }

    public PttMethod PttMethod { get; set; }
    public string PttPort { get; set; }
    public string CivPort { get; set; }
    public string RigType { get; set; }

    /// <summary>The configured rig type, or "IcomCiv" when none is set.</summary>
    [JsonIgnore]
    public string EffectiveRigType => !string.IsNullOrWhiteSpace(RigType) ? RigType : "IcomCiv";

    public SplitMode SplitMode { get; set; }

    /// <summary>The serial port used for frequency control; null when the rig type uses none.</summary>
    [JsonIgnore]
    public string FrequencyPort => EffectiveRigType is "None" or "HamlibNet"
        ? null
        : !string.IsNullOrWhiteSpace(CivPort)
            ? CivPort
            : PttMethod == Config.PttMethod.CiV ? PttPort : null;

    /// <summary>
    /// True when a rig connection can be attempted: never for "None", a non-blank server for
    /// "HamlibNet", otherwise a non-blank FrequencyPort. Example: RigType null becomes "IcomCiv",
    /// and with CivPort blank, PttMethod CiV and PttPort "COM3", FrequencyPort is "COM3", so the
    /// result is true.
    /// </summary>
    [JsonIgnore]
    public bool CatConfigured => EffectiveRigType switch
    {
        "None" => false,
        "HamlibNet" => !string.IsNullOrWhiteSpace(HamlibServer),
        _ => !string.IsNullOrWhiteSpace(FrequencyPort)
    };

    public int HamlibModel { get; set; }
    public string HamlibModelName { get; set; }
    public string HamlibPath { get; set; }
    public SerialDataBits CatDataBits { get; set; }
    public SerialStopBits CatStopBits { get; set; }
    public SerialHandshake CatHandshake { get; set; }
    public ControlLineState CatDtr { get; set; }
    public ControlLineState CatRts { get; set; }

    public string FskPort { get; set; }
    public SerialLine FskLine { get; set; }
    public bool FskInvert { get; set; }

    /// <summary>
    /// The unified macro list; null in an older file until Load seeds it by merging the per-mode
    /// banks.
    /// </summary>
    public List<MacroDefinition> MacroList { get; set; }

    /// <summary>
    /// Reading AllMacros on a null MacroList stores the unified defaults in MacroList, so the first
    /// read changes the object and the next Save persists that list.
    /// </summary>
    [JsonIgnore]
    public List<MacroDefinition> AllMacros => MacroList ??= Tx.Macros.UnifiedDefaults();

    public int MacroLayout { get; set; }
    public double? ServiceFrequencyKHz { get; set; }
    public int Q65Submode { get; set; }
    public int Jt65Submode { get; set; }
    public string WorkedAdifPath { get; set; }

    public bool Log4OmDbEnabled { get; set; }
    public string Log4OmDbPasswordProtected { get; set; }
    public string Log4OmSqlitePath { get; set; }

    public double? LastFrequencyMHz { get; set; }
    public RttyType RttyType { get; set; }
    public bool ContestMode { get; set; }

    public bool CwCutNumbers { get; set; }

    public string SstvTxImage { get; set; }
    public double FaxPpm { get; set; }
    public string FaxStation { get; set; }

    public bool RecentQsosFloating { get; set; }
    public double? RecentWindowLeft { get; set; }
    public double? RecentWindowTop { get; set; }

    public bool ShowMap { get; set; }
    public double? MapWindowLeft { get; set; }
    public double? MapWindowTop { get; set; }
    public bool MapBandOnly { get; set; }
    public bool MapCqOnly { get; set; }
    public bool MapColorBySnr { get; set; }

    public DateTime? CtyLastCheckUtc { get; set; }
    public string CtyLastModified { get; set; }
    public string ContestFolder { get; set; }
    public DateTime? ContestStartedUtc { get; set; }
    public bool SMeterBar { get; set; }
    public double FtxTxPanelHeight { get; set; }
    public bool ContestEnabled { get; set; }

    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// Initializers apply both to a new AppConfig and to any property missing from a loaded file,
    /// because the deserializer constructs the object first and sets only the properties present in
    /// the JSON.
    /// </summary>
    public int SampleRate { get; set; } = 48000;
    public double MarkFrequency { get; set; } = 2125;
    public double Shift { get; set; } = 170;
    public double BaudRate { get; set; } = 45.45;
    public bool Atc { get; set; } = true;
    public bool Afc { get; set; } = true;
    public bool UnshiftOnSpace { get; set; } = true;

    public double SquelchDb { get; set; } = 3;
    public double WaterfallRangeDb { get; set; } = 40;
    public double WaterfallMinHz { get; set; } = DefaultWaterfallMinHz;
    public bool AutoStartListening { get; set; } = true;
    public bool RotorAutoTurn { get; set; } = true;
    public int RotorUdpPort { get; set; } = 12000;
    public double WaterfallMaxHz { get; set; } = DefaultWaterfallMaxHz;

    public double FtxRxFrequency { get; set; } = 1500;
    public double FtxTxFrequency { get; set; } = 1500;
    public int FtxReport { get; set; } = -10;
    public bool FtxAutoSeq { get; set; } = true;
    public int FtxWatchdogMinutes { get; set; } = 6;

    public double PskFrequency { get; set; } = 1000;
    public double PskSquelch { get; set; } = 40;
    public List<MacroDefinition> PskMacros { get; set; } = Tx.Macros.Defaults();

    public double HellFrequency { get; set; } = 1000;
    public double HellGain { get; set; } = 1;
    public List<MacroDefinition> HellMacros { get; set; } = Tx.Macros.Defaults();

    public string OliviaVariant { get; set; } = OliviaMode.Default.Name;
    public double OliviaFrequency { get; set; } = 1500;
    public double OliviaSquelch { get; set; } = 22;
    public List<MacroDefinition> OliviaMacros { get; set; } = Tx.Macros.Defaults();

    public string MfskVariant { get; set; } = MfskMode.Default.Name;
    public double MfskFrequency { get; set; } = 1500;
    public double MfskSquelch { get; set; } = 25;
    public List<MacroDefinition> MfskMacros { get; set; } = Tx.Macros.Defaults();

    public string DominoexVariant { get; set; } = DominoexMode.Default.Name;
    public double DominoexFrequency { get; set; } = 1500;
    public double DominoexSquelch { get; set; } = 25;
    public List<MacroDefinition> DominoexMacros { get; set; } = Tx.Macros.Defaults();

    public string ThorVariant { get; set; } = ThorMode.Default.Name;
    public double ThorFrequency { get; set; } = 1500;
    public double ThorSquelch { get; set; } = 15;
    public List<MacroDefinition> ThorMacros { get; set; } = Tx.Macros.Defaults();

    public double WsprTxFrequency { get; set; } = 1500;
    public int WsprPowerDbm { get; set; } = 37;
    public int WsprTxPercent { get; set; } = 20;

    public double CwFrequency { get; set; } = 700;
    public double CwSquelch { get; set; } = 8;
    public int CwWpm { get; set; } = 22;
    public List<MacroDefinition> CwMacros { get; set; } = Tx.Macros.CwDefaults();
    public int CwRxWpm { get; set; } = 20;
    /// <summary>
    /// Load forces this to -1 or 1; any other saved value becomes -1.
    /// </summary>
    public int CwSideSign { get; set; } = -1;

    public RttyStation.Core.Time.TimeSyncSettings TimeSync { get; set; } = new RttyStation.Core.Time.TimeSyncSettings();
    public bool DarkTheme { get; set; } = true;
    public double AfskLevel { get; set; } = 0.3;
    public int TxTimeoutSeconds { get; set; } = 600;

    public string CivAddress { get; set; } = "94";
    public int CivBaudRate { get; set; } = 19200;
    public int RigPollSeconds { get; set; } = 1;
    public string HamlibServer { get; set; } = "127.0.0.1:4532";

    /// <summary>
    /// Identification strings default to empty rather than null; Load coalesces the later-added
    /// ones back to empty when a file stores null.
    /// </summary>
    public string MyCall { get; set; } = "";
    public string MyName { get; set; } = "";
    public string MyQth { get; set; } = "";
    public string MyLocator { get; set; } = "";
    public string MyExchange { get; set; } = "15";
    public string MyRig { get; set; } = "";
    public string MyAntenna { get; set; } = "";
    public string MyPower { get; set; } = "";
    public string MyInfo1 { get; set; } = "";
    public string MyInfo2 { get; set; } = "";
    public string MyInfo3 { get; set; } = "";

    public List<MacroDefinition> Macros { get; set; } = Tx.Macros.Defaults();
    /// <summary>
    /// Load rebuilds this list through NormalizeLogDestinations, so after loading it always has
    /// exactly three entries.
    /// </summary>
    public List<LogDestination> LogDestinations { get; set; } = LogDestination.Defaults("127.0.0.1", 2240);

    public bool WeatherOnMap { get; set; } = true;
    public bool ShowSynopPanel { get; set; } = true;
    public double SynopPanelHeight { get; set; } = 220;
    public bool ShowNavtexPanel { get; set; } = true;
    public double NavtexPanelHeight { get; set; } = 260;
    public int NavtexArea { get; set; } = 3;

    public int Q65Period { get; set; } = 30;
    public int Msk144Period { get; set; } = 15;

    /// <summary>
    /// Mirrors of the first log destination's host and port; NormalizeLogDestinations overwrites
    /// them at its end and also reads them to rebuild a list missing from the file.
    /// </summary>
    public string LogHost { get; set; } = "127.0.0.1";
    public int LogPort { get; set; } = 2240;
    public bool SaveAdifCopy { get; set; } = true;

    public string Log4OmDbType { get; set; } = "MySql";
    public string Log4OmDbHost { get; set; } = "127.0.0.1";
    public int Log4OmDbPort { get; set; } = 3306;
    public string Log4OmDbName { get; set; } = "";
    public string Log4OmDbUser { get; set; } = "";
    public int Log4OmRefreshMinutes { get; set; } = 5;

    /// <summary>
    /// NextSerial feeds macros outside contest mode, and ContestSerial feeds them inside it (see
    /// ToMacroContext).
    /// </summary>
    public int NextSerial { get; set; } = 1;
    public string ContestName { get; set; } = "";
    public int ContestSerial { get; set; } = 1;
    /// <summary>
    /// Contest QSOs are stored inside the configuration file itself, so each Save rewrites them
    /// with everything else.
    /// </summary>
    public List<ContestQso> ContestLog { get; set; } = new List<ContestQso>();
    public Dictionary<string, double> BandMemory { get; set; } = new Dictionary<string, double>();
    public bool AutoBandPlan { get; set; } = true;
    public bool AutoRigMode { get; set; } = true;

    public string SstvTxMode { get; set; } = "Martin 1";
    public string SstvOverlay { get; set; } = "<MYCALL>";
    public int FaxLpm { get; set; } = 120;
    public int FaxIoc { get; set; } = 576;
    public bool FaxAutomatic { get; set; } = true;
    public bool AutoSaveImages { get; set; } = true;
    public bool SstvAutoDetect { get; set; } = true;

    public bool ShowRadioControls { get; set; } = true;
    public bool ShowRecentQsos { get; set; } = true;
    public double RecentWindowWidth { get; set; } = 900;
    public double RecentWindowHeight { get; set; } = 260;

    public bool MapFloating { get; set; } = true;
    public double MapDockWidth { get; set; } = 460;
    public string MapDockSide { get; set; } = "Right";
    public double MapDockHeight { get; set; } = 340;
    public double MapWindowWidth { get; set; } = 900;
    public double MapWindowHeight { get; set; } = 560;
    public int MapMinutes { get; set; } = 30;
    public bool MapGreyline { get; set; } = true;

    public bool CtyAutoUpdate { get; set; } = true;
    public bool ContestAdifFile { get; set; } = true;
    public bool ContestCabrilloFile { get; set; } = true;
    public CabrilloHeader Cabrillo { get; set; } = new CabrilloHeader();

    /// <summary>Waterfall panel height in pixels.</summary>
    public double WaterfallHeight { get; set; } = DefaultWaterfallHeight;
    public double ScopeWidth { get; set; } = DefaultScopeWidth;
    public double TxPanelHeight { get; set; } = DefaultTxPanelHeight;
    /// <summary>FT8/FT4 activity-list share of the right-hand column; bounded 15–85% on load.</summary>
    public double FtxActivityShare { get; set; } = DefaultFtxActivityShare;

    public double WindowWidth { get; set; } = 1250;
    public double WindowHeight { get; set; } = 880;

    /// <summary>
    /// With JsonStringEnumConverter, an enum name in the file that matches no member makes
    /// deserialization throw, and Load then falls back to a complete default config rather than
    /// repairing just that field.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The file sits in the shared data folder under the fixed name config.json.
    /// </summary>
    public static string DefaultPath => Path.Combine(DataPaths.DataFolder, "config.json");

    /// <summary>
    /// With no file at the path this returns new defaults without writing anything; the defaults
    /// reach disk only on a later Save.
    /// </summary>
    public static AppConfig Load(string path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
            {
                // A file holding just the JSON literal null deserializes to null; it is replaced
                // by a default instance, which still passes through all the repairs below.
                var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions)
                             ?? new AppConfig();
                // Missing time-sync settings or server lists get the bundled defaults.
                config.TimeSync ??= new RttyStation.Core.Time.TimeSyncSettings();
                // Both the settings object and its server list may be missing; each one is filled
                // separately, so a settings object saved without servers keeps its other values.
                config.TimeSync.Servers ??= RttyStation.Core.Time.TimeSyncSettings.DefaultServers();
                // Out-of-range audio offsets are pulled to the nearest edge, e.g. 3000 Hz becomes
                // 2900 and 150 Hz becomes 200.
                config.FtxRxFrequency = Math.Clamp(config.FtxRxFrequency, 200, 2900);
                config.FtxTxFrequency = Math.Clamp(config.FtxTxFrequency, 200, 2900);
                config.FtxReport = Math.Clamp(config.FtxReport, -30, 30);
                // Missing macro banks: start from the program defaults.
                config.PskMacros ??= Tx.Macros.Defaults();
                config.HellMacros ??= Tx.Macros.Defaults();
                config.OliviaMacros ??= Tx.Macros.Defaults();
                // Parse returning null means the stored name matches no variant; the name is reset
                // so the derived OliviaMode property and the saved name agree.
                if (OliviaMode.Parse(config.OliviaVariant) is null)
                    config.OliviaVariant = OliviaMode.Default.Name;
                config.OliviaFrequency = Math.Clamp(config.OliviaFrequency, 300, 2700);
                config.OliviaSquelch = Math.Clamp(config.OliviaSquelch, 0, 100);
                config.MfskMacros ??= Tx.Macros.Defaults();
                if (MfskMode.Parse(config.MfskVariant) is null)
                    config.MfskVariant = MfskMode.Default.Name;
                config.MfskFrequency = Math.Clamp(config.MfskFrequency, 300, 2700);
                config.MfskSquelch = Math.Clamp(config.MfskSquelch, 0, 100);
                config.DominoexMacros ??= Tx.Macros.Defaults();
                if (DominoexMode.Parse(config.DominoexVariant) is null)
                    config.DominoexVariant = DominoexMode.Default.Name;
                config.DominoexFrequency = Math.Clamp(config.DominoexFrequency, 300, 2700);
                config.DominoexSquelch = Math.Clamp(config.DominoexSquelch, 0, 100);
                config.ThorMacros ??= Tx.Macros.Defaults();
                if (ThorMode.Parse(config.ThorVariant) is null)
                    config.ThorVariant = ThorMode.Default.Name;
                config.ThorFrequency = Math.Clamp(config.ThorFrequency, 300, 2700);
                config.ThorSquelch = Math.Clamp(config.ThorSquelch, 0, 100);
                // WSPR transmit audio is held between 1400 and 1600 Hz; a saved 1700 becomes 1600.
                config.WsprTxFrequency = Math.Clamp(config.WsprTxFrequency, 1400, 1600);
                // A power the WSPR codec rejects is reset to 37 dBm, the same value the property
                // starts with.
                if (!Wspr.WsprCodec.IsValidPower(config.WsprPowerDbm))
                    config.WsprPowerDbm = 37;
                config.WsprTxPercent = Math.Clamp(config.WsprTxPercent, 0, 100);
                config.CwMacros ??= Tx.Macros.CwDefaults();
                config.Macros ??= Tx.Macros.Defaults();
                // Bank-layout migration: banks of the wrong size are reset, missing
                // entries are appended, and entries still holding a previous default
                // text take the current default.
                if (config.MacroLayout < 1)
                {
                    // MacroLayout is 0 when the file predates it, so this block runs once; setting
                    // it to 1 below keeps the migration from running again after the next Save.
                    // PSK and CW banks of any size other than 12 are replaced outright.
                    if (config.PskMacros.Count != 12) config.PskMacros = Tx.Macros.Defaults();
                    if (config.CwMacros.Count != 12) config.CwMacros = Tx.Macros.CwDefaults();
                    var defaults = Tx.Macros.Defaults();
                    // Pads the RTTY bank up to the default count from the default list's own tail,
                    // e.g. 10 saved entries with 12 defaults gets defaults[10] and defaults[11]; a
                    // longer bank gets nothing added.
                    for (var i = config.Macros.Count; i < defaults.Count; i++)
                        config.Macros.Add(defaults[i]);
                    // Each pair is an index and an earlier default text; only entries whose text
                    // still matches exactly are replaced, so user-edited macros survive, and the
                    // bounds check skips indexes past the end of the bank.
                    foreach (var (i, text) in Tx.Macros.PreviousDefaults)
                        if (i < config.Macros.Count && config.Macros[i].Text == text)
                            config.Macros[i] = defaults[i];
                    config.MacroLayout = 1;
                }
                // All eight banks were coalesced above, so none is null here; anything past entry
                // 24 is dropped before the merge below sees the banks.
                foreach (var bank in new[] { config.Macros, config.PskMacros, config.CwMacros, config.HellMacros, config.OliviaMacros, config.MfskMacros,
                    config.DominoexMacros, config.ThorMacros })
                    // Bound each bank to 24 entries.
                    if (bank.Count > 24)
                        bank.RemoveRange(24, bank.Count - 24);
                // The unified bank: seeded from the split banks when absent.
                config.MacroList ??= Tx.Macros.Merge(
                    (DigitalMode.Rtty, config.Macros), (DigitalMode.Psk, config.PskMacros),
                    (DigitalMode.Cw, config.CwMacros), (DigitalMode.Hell, config.HellMacros),
                    (DigitalMode.Olivia, config.OliviaMacros), (DigitalMode.Mfsk, config.MfskMacros),
                    (DigitalMode.Dominoex, config.DominoexMacros), (DigitalMode.Thor, config.ThorMacros));
                // Merge runs only when MacroList was absent, so an existing unified list is never
                // rebuilt from the split banks. Null array entries are then removed and null
                // labels or texts become empty strings, so later code can read both without null
                // checks.
                config.MacroList.RemoveAll(m => m is null);
                foreach (var m in config.MacroList)
                {
                    m.Label ??= "";
                    m.Text ??= "";
                }
                // Any dock side other than the three layout names, including null, falls back to
                // "Right".
                if (config.MapDockSide is not ("Right" or "Left" or "Bottom")) config.MapDockSide = "Right";
                // A config saved before a field existed loads it as null; coalesce the
                // string identification fields so the File menu and macros never NRE.
                config.MyRig ??= "";
                config.MyAntenna ??= "";
                config.MyPower ??= "";
                config.MyInfo1 ??= "";
                config.MyInfo2 ??= "";
                config.MyInfo3 ??= "";
                // PSK and Hell carrier offsets use their own ranges: 100–2900 Hz and 200–2800 Hz.
                config.PskFrequency = Math.Clamp(config.PskFrequency, 100, 2900);
                config.HellFrequency = Math.Clamp(config.HellFrequency, 200, 2800);
                // Share of the right-hand column kept between 15% and 85%; a saved 0.9 becomes
                // 0.85.
                config.FtxActivityShare = Math.Clamp(config.FtxActivityShare, 0.15, 0.85);
                // ContestMode switches ContestEnabled on, but ContestEnabled true does not turn
                // ContestMode on.
                if (config.ContestMode) config.ContestEnabled = true;
                // Hell gain is held between 0.5 and 4.
                config.HellGain = Math.Clamp(config.HellGain, 0.5, 4);
                config.CwFrequency = Math.Clamp(config.CwFrequency, 100, 2900);
                // Transmit speed is held at 5–50 WPM and receive speed at 5–60 WPM.
                config.CwWpm = Math.Clamp(config.CwWpm, 5, 50);
                if (config.CwSideSign is not (-1 or 1)) config.CwSideSign = -1;
                config.CwRxWpm = Math.Clamp(config.CwRxWpm, 5, 60);
                config.ContestLog ??= new List<ContestQso>();
                config.Cabrillo ??= new CabrilloHeader();
                config.BandMemory ??= new Dictionary<string, double>();
                // The RTTY preset is recomputed from the stored baud rate and shift, with the
                // saved type also passed in, and the result replaces the saved value.
                config.RttyType = RttyPresets.Match(config.BaudRate, config.Shift, config.RttyType);
                config.ContestName ??= "";
                // Contest serials start at 1; zero or a negative value is raised to 1.
                if (config.ContestSerial < 1) config.ContestSerial = 1;
                // A config without a rig type is treated as an Icom CI-V rig; when the
                // CI-V port is empty but PTT runs over CI-V, the PTT port is used.
                if (config.RigType is null)
                {
                    // Only a null RigType triggers this, so an explicit empty string is kept and
                    // handled by EffectiveRigType instead. Copying PttPort into CivPort stores the
                    // same fallback that FrequencyPort computes, so it survives a later change of
                    // PttMethod.
                    config.RigType = "IcomCiv";
                    if (string.IsNullOrWhiteSpace(config.CivPort)
                        && config.PttMethod == Config.PttMethod.CiV)
                        config.CivPort = config.PttPort;
                }
                // Rig polling runs every 1 to 10 seconds.
                config.RigPollSeconds = Math.Clamp(config.RigPollSeconds, 1, 10);
                // A Q65 period not in the codec's list of periods becomes 30 seconds; submodes are
                // then clamped to 0–4 for Q65 and 0–2 for JT65.
                if (Array.IndexOf(Q65.Q65Mode.Periods, config.Q65Period) < 0) config.Q65Period = 30;
                config.Q65Submode = Math.Clamp(config.Q65Submode, 0, 4);
                config.Jt65Submode = Math.Clamp(config.Jt65Submode, 0, 2);
                // MSK144 accepts only 15 or 30 second periods.
                if (config.Msk144Period is not (15 or 30)) config.Msk144Period = 15;
                if (string.IsNullOrWhiteSpace(config.HamlibServer))
                    config.HamlibServer = "127.0.0.1:4532";
                // The raw text is read again and searched for the quoted key names, because after
                // deserialization a missing LogDestinations list looks the same as the
                // initializer's default list, and a missing Program key looks the same as an empty
                // one.
                var savedJson = File.ReadAllText(path);
                config.NormalizeLogDestinations(
                    savedJson.Contains("\"LogDestinations\"", StringComparison.Ordinal),
                    savedJson.Contains("\"Program\"", StringComparison.Ordinal));
                // A repaired config is returned without being saved; the file changes only when
                // Save is called.
                return config;
            }
        }
        catch
        {
            // Corrupt file: fall back to defaults rather than refusing to start.
        }
        // Reached both when the file is missing and when any step above throws, including a
        // failure inside the repair pass.
        return new AppConfig();
    }

    /// <summary>Keep the logging destinations valid; the first destination shares its
    /// host/port with the legacy <see cref="LogHost"/>/<see cref="LogPort"/> fields.</summary>
    public void NormalizeLogDestinations(bool listInFile, bool programInFile = true)
    {
        if (!listInFile || LogDestinations is null || LogDestinations.Count == 0)
            LogDestinations = LogDestination.Defaults(string.IsNullOrWhiteSpace(LogHost)
                    ? "127.0.0.1" : LogHost.Trim(),
                LogPort is > 0 and <= 65535 ? LogPort : 2240);
        // A separate default list is used to pad missing slots and to repair null or invalid
        // entries by slot index.
        var defaults = LogDestination.Defaults("127.0.0.1", 2240);
        // Padding to three and then trimming to three leaves exactly three destinations, which the
        // indexed loop and the LogDestinations[0] reads below rely on.
        for (var i = LogDestinations.Count; i < 3; i++)
            LogDestinations.Add(defaults[i]);
        if (LogDestinations.Count > 3)
            LogDestinations.RemoveRange(3, LogDestinations.Count - 3);
        for (var i = 0; i < LogDestinations.Count; i++)
        {
            // A null entry is replaced by the default object for the same slot, and the ??= also
            // stores it back into the list.
            var destination = LogDestinations[i] ??= defaults[i];
            if (string.IsNullOrWhiteSpace(destination.Host)) destination.Host = "127.0.0.1";
            // An out-of-range port takes that slot's default port rather than one shared value.
            if (destination.Port is < 1 or > 65535) destination.Port = defaults[i].Port;
            // Catches numeric format values in the file that match no LogFormat member.
            if (!Enum.IsDefined(destination.Format))
                destination.Format = LogFormat.Adif;
            if (string.IsNullOrWhiteSpace(destination.Program))
                destination.Program = "Custom";
            // Runs only for files with no "Program" key anywhere, which Load reports as false;
            // direct callers that omit the argument skip it. An ADIF destination on port 2240 and
            // a Wsjtx destination on port 2237 get the matching program names, and the rest stay
            // "Custom".
            if (!programInFile && destination.Program == "Custom")
            {
                if (destination.Format == LogFormat.Adif
                    && destination.Port == 2240)
                    destination.Program = "Log4OM";
                else if (destination.Format == LogFormat.Wsjtx
                         && destination.Port == 2237)
                    destination.Program = "WSJTX";
            }
        }
        // The legacy fields are copied from the first slot last, so they reflect the repaired host
        // and port.
        LogHost = LogDestinations[0].Host;
        LogPort = LogDestinations[0].Port;
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the whole file with every property not marked
    /// JsonIgnore. Unlike Load, it catches no exceptions, so I/O errors reach the caller.
    /// </summary>
    public void Save(string path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>Build the macro substitution context from the station identification fields.</summary>
    public MacroContext ToMacroContext(string call, string rst, string name = "") => new()
    {
        Name = name,
        Serial = ContestMode ? ContestSerial : NextSerial,
        // Cut numbers only apply to CW while contest mode is on.
        CutNumbers = ContestMode && Mode == DigitalMode.Cw && CwCutNumbers,
        MyCall = MyCall,
        MyName = MyName,
        MyQth = MyQth,
        MyLocator = MyLocator,
        MyExchange = MyExchange,
        MyRig = MyRig,
        MyAntenna = MyAntenna,
        MyPower = MyPower,
        MyInfo1 = MyInfo1,
        MyInfo2 = MyInfo2,
        MyInfo3 = MyInfo3,
        Call = call,
        Rst = string.IsNullOrWhiteSpace(rst) ? "599" : rst
    };

    /// <summary>
    /// The boolean Atc maps to AtcMode Optimal or Off. No other AtcMode value is produced here.
    /// </summary>
    public RttySettings ToRttySettings() => new()
    {
        MarkFrequency = MarkFrequency,
        Shift = Shift,
        BaudRate = BaudRate,
        Reverse = Reverse,
        Atc = Atc ? AtcMode.Optimal : AtcMode.Off,
        Afc = Afc,
        UnshiftOnSpace = UnshiftOnSpace,
        SquelchDb = SquelchDb
    };
}
