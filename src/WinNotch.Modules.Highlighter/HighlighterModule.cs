/*
 * Plugs the cursor highlighter into the notch host. InitializeAsync builds the view model, passing
 * it Apply and Toggle as callbacks, and registers Ctrl+Alt+M to call Toggle. Toggle flips IsOn and
 * calls Apply. When on, Apply creates the overlay on first use, pushes the current look, starts it
 * and publishes a live activity whose click toggles again; when off, it stops the overlay and
 * removes the activity. Once preview mode is set, Apply does nothing, so a preview changes only
 * the view model.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WinNotch.Core;
using WinNotch.Core.Interop;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Highlighter;

/// <summary>Maus-Highlighter: Ring, Spotlight oder Lichtkreis am Cursor, Linksklick orange / Rechtsklick blau.
/// Ein- und Ausschalten per Hotkey oder Klick auf die Pille.</summary>
public sealed class HighlighterModule : INotchModule, IWidgetProvider, IPreviewable
{
    public const string ModuleId = "highlighter";
    public const string Glyph = "\uE7C9";

    public string Id => ModuleId;
    public string DisplayName => "Maus-Highlighter";
    public string IconGlyph => Glyph;
    public int DefaultOrder => 62;

    /// <summary>
    /// Assigned in InitializeAsync, and the members that use it assume that call has already run.
    /// </summary>
    private IModuleContext _ctx = null!;
    private HighlighterViewModel _vm = null!;
    private HighlighterOverlay? _overlay;
    /// <summary>
    /// Once ShowPreviewVariant sets this, Apply returns immediately on every call.
    /// </summary>
    private bool _previewMode;

    internal HighlighterViewModel ViewModel => _vm;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new HighlighterViewModel(context.Settings, Apply, Toggle);
        context.Hotkeys.Register("highlighter.toggle", "Maus-Highlighter an/aus", "Ctrl+Alt+M", Toggle);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync()
    {
        // The null check covers a highlighter that was never switched on.
        _overlay?.Dispose();
        _ctx.LiveActivities.Remove(ModuleId);
        return Task.CompletedTask;
    }

    public FrameworkElement CreateExpandedView() => new HighlighterView(_vm);
    public FrameworkElement CreateDashboardTile() => new HighlighterWidget(_vm, WidgetSize.Small);
    public IEnumerable<WidgetDescriptor> Widgets =>
        [new WidgetDescriptor("toggle", "Maus-Highlighter", Glyph, [WidgetSize.Small, WidgetSize.Medium])];
    public FrameworkElement CreateWidget(string widgetId, WidgetSize size) => new HighlighterWidget(_vm, size);
    public FrameworkElement CreateSettingsView() => SettingsUi.Page(SettingsUi.Hint(
        "Strg+Alt+M schaltet den Highlighter ein und aus, ebenso ein Klick auf die Pille, solange er läuft. " +
        "Stil, Farbe, Größe und Klick-Wellen stellst du im Panel „Maus-Highlighter“ der Notch ein. " +
        "Der Highlighter ist – anders als die Notch – in Bildschirmfreigaben und Aufnahmen sichtbar, damit dein Publikum ihn sieht. " +
        "Linksklicks erscheinen orange, Rechtsklicks blau."));

    internal void Toggle()
    {
        _vm.IsOn = !_vm.IsOn;
        Apply();
    }

    private void Apply()
    {
        if (_previewMode) return;
        if (_vm.IsOn)
        {
            // The overlay is created once and reused across toggles, and Apply still pushes the
            // latest look before each Start.
            _overlay ??= new HighlighterOverlay(_vm.Look);
            _overlay.Apply(_vm.Look);
            _overlay.Start();
            _ctx.LiveActivities.Set(new LiveActivity(ModuleId, 5)
            {
                Glyph = Glyph,
                Accent = _vm.Color,
                Label = "Maus-Highlighter",
                Value = _vm.Style switch { HighlightStyle.Ring => "Ring", HighlightStyle.Glow => "Lichtkreis", _ => "Spotlight" },
                Click = Toggle,
            });
        }
        else
        {
            // Stop, not Dispose, keeps the overlay for the next time it is switched on.
            _overlay?.Stop();
            _ctx.LiveActivities.Remove(ModuleId);
        }
    }

    // --- IPreviewable ------------------------------------------------------------------------
    public int PreviewVariants => 1;

    /// <summary>
    /// The index is not used, since there is only one variant.
    /// </summary>
    public void ShowPreviewVariant(int index)
    {
        // The flag is set before the view model changes, so Apply returns without starting the
        // overlay if it runs in response.
        _previewMode = true;
        _vm.Style = HighlightStyle.Spotlight;
        _vm.IsOn = true;
    }
}
