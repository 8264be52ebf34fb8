/*
 * Handles SSTV transmit choices: mode, source image and overlay text are written to config, and
 * the preview is re-rendered after each change.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using RttyStation.Core;
using RttyStation.Core.Localization;
using RttyStation.Core.Sstv;

namespace RttyStation.App;

public partial class MainWindow
{
    /// <summary>
    /// No selection (-1) falls back to the first mode.
    /// </summary>
    private SstvMode CurrentSstvTxMode => SstvMode.All[Math.Max(0, SstvTxModeCombo.SelectedIndex)];

    private void SstvTxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_imageUiReady) return;
        _config.SstvTxMode = CurrentSstvTxMode.Name;
        RefreshSstvTxPreview();
    }

    private void SstvChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Strings.T("SstvImageFilter") };
        if (dialog.ShowDialog(this) != true) return;
        _config.SstvTxImage = dialog.FileName;
        RefreshSstvTxPreview();
    }

    private void SstvTestCard_Click(object sender, RoutedEventArgs e)
    {
        // Setting the path to null and re-rendering leaves the picture to whatever
        // RenderSstvTxImage draws without a file.
        _config.SstvTxImage = null;
        RefreshSstvTxPreview();
    }

    private void SstvOverlay_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_imageUiReady) return;
        _config.SstvOverlay = SstvOverlayBox.Text;
        RefreshSstvTxPreview();
    }

    private void RefreshSstvTxPreview()
    {
        // Skipped while the ready flag is off; the image handlers do not check it, so their config
        // change still stands and the preview waits.
        if (!_imageUiReady) return;
        SstvTxPreview.Source = RenderSstvTxImage(CurrentSstvTxMode).Image;
    }
}
