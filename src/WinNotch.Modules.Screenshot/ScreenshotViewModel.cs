/*
 * Capture, text recognition and color picking are forwarded to the ScreenshotModule given at
 * construction, while this class holds the bindable state for the last capture: image, path, info
 * text, status, OCR text and color swatches. The copy and open commands act on that state, and
 * clipboard writes go through the module's TrySetClipboard helper.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;

namespace WinNotch.Modules.Screenshot;

public sealed partial class ScreenshotViewModel : ObservableObject
{
    private readonly ScreenshotModule _module;

    [ObservableProperty] private ImageSource? _lastImage;
    [ObservableProperty] private string _lastInfo = "Noch keine Aufnahme";
    [ObservableProperty] private string? _lastPath;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _ocrText = "";

    public ObservableCollection<ColorSwatch> Colors { get; } = new();

    public ScreenshotViewModel(ScreenshotModule module) => _module = module;

    [RelayCommand]
    private void Region() => _module.CaptureRegion();

    [RelayCommand]
    private Task Fullscreen() => _module.CaptureFullscreenAsync();

    [RelayCommand]
    private Task Ocr() => _module.RecognizeTextAsync();

    [RelayCommand]
    private void Pipette() => _module.PickColor();

    [RelayCommand]
    private void CopyImage()
    {
        // Only a BitmapSource can go on the clipboard, so other image kinds are skipped.
        if (LastImage is System.Windows.Media.Imaging.BitmapSource bs)
            ScreenshotModule.TrySetClipboard(() => System.Windows.Clipboard.SetImage(bs));
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // With a saved file, Explorer opens with that file selected; otherwise it opens the
        // pictures folder. The quotes keep paths with spaces intact.
        Process.Start(new ProcessStartInfo("explorer.exe",
            LastPath is not null ? $"/select,\"{LastPath}\"" : $"\"{AppPaths.PicturesDir}\"")
            { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenImage()
    {
        // Shell execute opens the file in its default associated program.
        if (LastPath is not null)
            Process.Start(new ProcessStartInfo(LastPath) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyColor(ColorSwatch? c)
    {
        // The swatch comes from the command parameter and may be null.
        if (c is not null)
            ScreenshotModule.TrySetClipboard(() => System.Windows.Clipboard.SetText(c.Hex));
    }
}
