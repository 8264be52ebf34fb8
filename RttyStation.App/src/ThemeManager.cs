/*
 * Restyles the running WPF app between a dark and a light palette by overwriting application-level
 * brush resources, and sets each window's title bar colour mode through DWM. Apply is the entry
 * point: it records the mode, rebuilds a brush for every Palette entry, installs a one-time Loaded
 * handler for all windows, then updates title bars of windows already open. ApplyTitleBar reads
 * IsDark rather than taking the mode as an argument, so windows loaded later follow whichever mode
 * was last applied. Get looks up a current brush by key, with a gray fallback.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace RttyStation.App;

/// <summary>
/// Switches the application between the dark theme (default) and a
/// light theme at runtime by replacing every semantic brush resource.
/// Because all window/controls consume DynamicResource brushes, a single swap restyles
/// the whole live UI. Also flips the Windows title bar between dark and light.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Starts true, so it reports dark before any Apply call; ApplyTitleBar uses it to choose the
    /// DWM value.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// Each key maps to an ARGB hex pair parsed by ColorConverter; a key must match the resource
    /// name the XAML refers to, and any entry added here is written by Apply in both modes.
    /// </summary>
    static readonly Dictionary<string, (string Dark, string Light)> Palette = new()
    {
        ["WindowBackgroundBrush"] = ("#FF14161B", "#FFE9EDF2"),
        ["PanelBackgroundBrush"] = ("#FF1D2028", "#FFFFFFFF"),
        ["PanelBorderBrush"] = ("#FF313644", "#FFD0D7E1"),
        ["CardBorderBrush"] = ("#FF3A4152", "#FFC9D2DD"),
        ["HeaderBackgroundBrush"] = ("#FF252933", "#FFF2F4F8"),
        ["TextPrimaryBrush"] = ("#FFE6E8EE", "#FF1D2330"),
        ["TextSecondaryBrush"] = ("#FF98A0B1", "#FF5F6879"),
        ["InputBackgroundBrush"] = ("#FF111318", "#FFFFFFFF"),
        ["InputForegroundBrush"] = ("#FFE6E8EE", "#FF1D2330"),
        ["InputBorderBrush"] = ("#FF3A4050", "#FFC3CCD8"),
        ["ButtonBackgroundBrush"] = ("#FF2A2F3B", "#FFF3F5F8"),
        ["ButtonHoverBrush"] = ("#FF363C4B", "#FFE3E9F1"),
        ["ButtonPressedBrush"] = ("#FF1E222B", "#FFD3DBE6"),
        ["ButtonBorderBrush"] = ("#FF3C4353", "#FFC5CEDA"),
        ["ButtonForegroundBrush"] = ("#FFE6E8EE", "#FF1D2330"),
        ["AccentBrush"] = ("#FF4FB8F0", "#FF0A6ED1"),
        ["RxBackgroundBrush"] = ("#FF0E1015", "#FFFFFFFF"),
        ["RxForegroundBrush"] = ("#FFCDEFD5", "#FF17351F"),
        ["TxBackgroundBrush"] = ("#FF0E1015", "#FFFFFFFF"),
        ["TxPendingBrush"] = ("#FFFFD6CC", "#FF7A2E1F"),
        ["TxSentForegroundBrush"] = ("#FFFFE040", "#FF3A2E00"),
        ["TxSentBackgroundBrush"] = ("#00000000", "#FFFFE45C"),
        ["CallsignBrush"] = ("#FFFFC940", "#FFB05A00"),
        ["TxEchoBrush"] = ("#FFFF7A66", "#FFC0392B"),
        ["RxBadgeBrush"] = ("#FF2E9E4F", "#FF2E9E4F"),
        ["TxBadgeBrush"] = ("#FFD0352A", "#FFD0352A"),
        ["TxButtonBrush"] = ("#FFB3261E", "#FFC62828"),
        ["TxButtonHoverBrush"] = ("#FFD23B31", "#FFE04040"),
        ["StatusBackgroundBrush"] = ("#FF191C23", "#FFE1E6ED"),
        ["MacroKeyBrush"] = ("#FF3A4254", "#FFDDE4EE"),
        ["MacroKeyForegroundBrush"] = ("#FF9FD6FF", "#FF0A5BAD"),
        ["FtxCqBackgroundBrush"] = ("#FF173A22", "#FFD7F2DD"),
        ["FtxToMeBackgroundBrush"] = ("#FFC62828", "#FFFF6B6B"),
        ["FtxToMeForegroundBrush"] = ("#FFFFFFFF", "#FF1A0000"),
        ["FtxNewDxccBrush"] = ("#FF9C27B0", "#FFE7A6F2"),
        ["FtxNewDxccBandBrush"] = ("#FF6A3D8F", "#FFF3D9F8"),
        ["FtxNewGridBrush"] = ("#FFC77700", "#FFFFCC80"),
        ["FtxNewGridBandBrush"] = ("#FF7F5418", "#FFFFE8C2"),
        ["FtxNewCallBrush"] = ("#FF1E6FD0", "#FFA9D1FB"),
        ["FtxNewCallBandBrush"] = ("#FF22497A", "#FFDCEBFB"),
        ["FtxFromMeBackgroundBrush"] = ("#FF433A10", "#FFFFF0B3"),
        ["FtxSeparatorBrush"] = ("#FF6B7485", "#FF8A93A3"),
        ["ModeSelectedBrush"] = ("#FF2F7DBF", "#FF0A6ED1"),
        ["LcdBackgroundBrush"] = ("#FF0A0D12", "#FFF4F7FA"),
        ["LcdBorderBrush"] = ("#FF26303D", "#FFB4C1CF"),
        ["LcdLabelBrush"] = ("#FF5F7A90", "#FF4B5D70"),
        ["LcdBrightBrush"] = ("#FF4FB8F0", "#FF0B4A86"),
        ["LcdDimBrush"] = ("#FF3E5566", "#FF6F8296"),
        ["LcdOffBrush"] = ("#FF2A3440", "#FFCBD4DE"),
        ["LcdSplitBrush"] = ("#FFFFA030", "#FFC25E00"),
        ["ClockGoodBrush"] = ("#FF3DDC84", "#FF187A40"),
        ["ClockWarnBrush"] = ("#FFFFC940", "#FF9A6400"),
        ["ClockBadBrush"] = ("#FFFF5A4F", "#FFC62828"),
        ["GaugeScaleBrush"] = ("#FFE6E8EE", "#FF1D2330"),
        ["GaugeOverBrush"] = ("#FFFF5A4A", "#FFD0281C"),
        ["GaugeNeedleBrush"] = ("#FFFFA22E", "#FFE06A00"),
        ["GaugeBarOffBrush"] = ("#FF1E2833", "#FFDCE3EA"),
    };

    public static void Apply(bool dark)
    {
        // Set before the title bar calls below, because ApplyTitleBar reads this property rather
        // than the argument.
        IsDark = dark;
        var res = Application.Current.Resources;
        foreach (var kv in Palette)
        {
            var hex = dark ? kv.Value.Dark : kv.Value.Light;
            // ConvertFromString throws on a malformed hex string, which would end the loop with
            // only the earlier brushes replaced.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A new frozen brush is stored instead of changing the existing one, so consumers see
            // a replaced resource entry rather than a mutated object.
            brush.Freeze();
            // The indexer adds the key if absent or replaces it; a resource with the same key
            // defined closer to a control would still take precedence over this application-level
            // one.
            res[kv.Key] = brush;
        }

        // Safe to call on every Apply because _hooked limits registration to the first call.
        HookTitleBars();
        // The Loaded handler only reaches windows loaded from now on, so windows already open are
        // repainted here directly.
        foreach (Window w in Application.Current.Windows) ApplyTitleBar(w);
    }

    const int DwmUseImmersiveDarkMode = 20;        // Windows 11 / recent Win10
    const int DwmUseImmersiveDarkModeOld = 19;     // older Win10 builds
    const uint SwpFlags = 0x0002 /*NOMOVE*/ | 0x0001 /*NOSIZE*/ | 0x0004 /*NOZORDER*/
                        | 0x0010 /*NOACTIVATE*/ | 0x0020 /*FRAMECHANGED*/;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Set on the first HookTitleBars call and never cleared.
    /// </summary>
    static bool _hooked;

    /// <summary>Paint every window's title bar: the WM attr is read at each window's
    /// creation (so new windows follow the current mode), then a frame-changed reposition
    /// re-reads it for live windows.</summary>
    static void HookTitleBars()
    {
        if (_hooked) return;
        _hooked = true;
        // A class handler runs for the Loaded event of every Window instance, including windows
        // created after this call.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window w) ApplyTitleBar(w);
            }));
    }

    static void ApplyTitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A window with no native handle yet is skipped; it is painted when its Loaded event
            // fires.
            if (hwnd == IntPtr.Zero) return;
            int on = IsDark ? 1 : 0;
            // A nonzero HRESULT means attribute 20 was not accepted, so the older id is tried; the
            // result of that second call is not checked.
            if (DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref on, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkModeOld, ref on, sizeof(int));
            // The zero coordinates and the zero insert-after handle have no effect because of the
            // NOMOVE, NOSIZE and NOZORDER flags.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SwpFlags);
        }
        catch { /* OS without DWM attr support keeps the default title bar */ }
    }

    /// <summary>
    /// Falls back to Brushes.Gray when the key is missing or its value is not a Brush, so callers
    /// never receive null.
    /// </summary>
    public static Brush Get(string key)
        => Application.Current.Resources[key] as Brush ?? Brushes.Gray;
}
