/*
 * Builds a dashboard out of widgets taken from every host module, stores the arrangement under the
 * "layout" setting, and provides its own clock widget. InitializeAsync must run first: it stores
 * the context and creates the view model, and almost every other member dereferences both with the
 * null-forgiving operator. A key of the form "moduleId/widgetId" ties each layout entry to its
 * option (name, sizes) and to the module that Create asks for the widget or tile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinNotch.Core;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Dashboard;

public sealed class DashboardModule : INotchModule, IModuleHeader, IWidgetProvider, IVisibilityAware, IPreviewable
{
    public const string ModuleId = "dashboard";
    public string Id => ModuleId;
    public string DisplayName => "Dashboard";
    public string IconGlyph => "\uE80F";
    public int DefaultOrder => 0;

    private IModuleContext? _ctx;
    private DashboardViewModel? _vm;

    internal IModuleContext Context => _ctx!;

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new DashboardViewModel(this);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync() => Task.CompletedTask;

    public void OnShown() { }

    public int PreviewVariants => 3;

    /// <summary>
    /// Index 0 shows page 1, index 1 shows page 0 in edit mode, and any other index, negatives
    /// included, opens the widget picker.
    /// </summary>
    public void ShowPreviewVariant(int index)
    {
        switch (index)
        {
            case 0:
                _vm!.Page = 1;
                break;
            case 1:
                _vm!.Page = 0; // Dashboard im Bearbeiten-Modus
                _vm.IsEditing = true;
                break;
            default:
                _vm!.OpenPickerCommand.Execute(null); // Widget-Auswahl
                break;
        }
    }

    /// <summary>
    /// Edit mode is cleared on hide, so the dashboard never reopens mid-edit.
    /// </summary>
    public void OnHidden()
    {
        _vm!.IsEditing = false;
    }

    public System.Windows.FrameworkElement CreateExpandedView()
    {
        // The layout is loaded only while the collection is empty, so later expansions keep the
        // in-memory layout; a missing stored layout falls back to DefaultLayout.
        if (_vm!.Layout.Count == 0)
            foreach (var w in _ctx!.Settings.Get<List<WidgetEntry>>("layout", null) ?? DefaultLayout())
                _vm.Layout.Add(w);
        // Options are rebuilt on every expansion so that the picker, names and sizes match the
        // modules present right now.
        RefreshOptions();
        return new DashboardView(_vm, this);
    }

    public System.Windows.FrameworkElement? CreateHeaderContent()
        => new DashboardHeader { DataContext = _vm! };

    public System.Windows.FrameworkElement? CreateDashboardTile() => null;

    public System.Windows.FrameworkElement? CreateSettingsView()
        => SettingsUi.Page(
            SettingsUi.Card(
                SettingsUi.Text("Name für die Begrüßung", "Erscheint im Uhr-Widget („Guten Morgen, …“).",
                    () => _ctx!.Settings.Get("name", ""), v => _ctx!.Settings.Set("name", v), "optional"),
                SettingsUi.Row("Anordnung zurücksetzen", "Stellt die ursprünglichen Widgets wieder her.",
                    SettingsUi.Button("Zurücksetzen", () => _vm!.ResetLayoutCommand.Execute(null)))),
            SettingsUi.Hint("Im Dashboard oben auf „Bearbeiten“: Widgets hinzufügen, per Ziehen verschieben, Größe wählen oder entfernen. Mausrad blättert zwischen den Seiten."));

    // ----------------------------------------------------------------------
    // Widget-Bibliothek
    // ----------------------------------------------------------------------

    public IEnumerable<WidgetDescriptor> Widgets =>
        new[] { new WidgetDescriptor("clock", "Uhr & Begrüßung", "\uE823", new[] { WidgetSize.Small, WidgetSize.Full, WidgetSize.Large }) };

    /// <summary>
    /// widgetId is not checked, so any id yields a clock of the requested size; the delegate reads
    /// the greeting name each time it is invoked.
    /// </summary>
    public System.Windows.FrameworkElement? CreateWidget(string widgetId, WidgetSize size)
        => new ClockWidget(size, () => _ctx!.Settings.Get("name", ""));

    internal List<WidgetEntry> DefaultLayout()
    {
        var layout = new List<WidgetEntry>
        {
            new("timer-stopwatch/timer", WidgetSize.Medium),
            new("pomodoro/pomodoro", WidgetSize.Medium),
            new("media/player", WidgetSize.Large),
            new("weather/weather", WidgetSize.Medium),
            new("system/system", WidgetSize.Medium),
            new("launcher/favorites", WidgetSize.Large),
            new("dashboard/clock", WidgetSize.Small),
            new("ambient/ambient", WidgetSize.Full),
            new("actions/actions", WidgetSize.Full),
        };
        // Default entries whose key is not currently offered are dropped; for example, with no
        // module whose Id is "weather", "weather/weather" disappears, while "dashboard/clock"
        // stays because this module always lists itself.
        var available = AvailableOptions().Select(o => o.Key).ToHashSet();
        return layout.Where(w => available.Contains(w.Key)).ToList();
    }

    /// <summary>
    /// A list copy of the current layout is stored.
    /// </summary>
    internal void Save() => _ctx!.Settings.Set("layout", _vm!.Layout.ToList());

    internal void RefreshOptions()
    {
        _vm!.Options.Clear();
        foreach (var o in AvailableOptions()) _vm.Options.Add(o);
    }

    private IEnumerable<WidgetOption> AvailableOptions()
    {
        // This module comes first and is excluded from the host list by Id, so it is not listed
        // twice.
        var modules = new List<INotchModule> { this };
        modules.AddRange(_ctx!.Host.Modules.Where(m => m.Id != Id));
        foreach (var m in modules)
        {
            if (m is IWidgetProvider wp)
            {
                IReadOnlyList<WidgetDescriptor> own;
                // Materialising here makes a throwing provider fail before any of its options are
                // yielded, so it contributes none and enumeration continues.
                try { own = wp.Widgets.ToList(); } catch { continue; }
                foreach (var d in own)
                    yield return new WidgetOption(m.Id + "/" + d.Id, d.Name, d.Glyph, d.Sizes, m.DisplayName);
            }
            else
            {
                // A module without widgets gets a single "moduleId/tile" option, Medium only.
                yield return new WidgetOption(m.Id + "/tile", m.DisplayName, m.IconGlyph, new[] { WidgetSize.Medium }, m.DisplayName);
            }
        }
    }

    internal System.Windows.FrameworkElement? Create(WidgetEntry entry)
    {
        // With a limit of 2, only the first slash splits, so "a/b/c" gives "a" and "b/c"; a key
        // with no slash returns null.
        var parts = entry.Key.Split('/', 2);
        if (parts.Length != 2) return null;
        var module = parts[0] == Id ? this : _ctx!.Host.Modules.FirstOrDefault(m => m.Id == parts[0]);
        if (module is null) return null;
        try
        {
            // A module that is not a widget provider gets its dashboard tile whatever the second
            // part says; any exception is logged and yields null.
            return module is IWidgetProvider wp ? wp.CreateWidget(parts[1], entry.Size) : module.CreateDashboardTile();
        }
        catch (System.Exception ex)
        {
            _ctx!.Logger.Warn("Widget " + entry.Key + " fehlgeschlagen", ex);
            return null;
        }
    }

    /// <summary>
    /// When no option matches, for example because the module is gone, the raw key is shown.
    /// </summary>
    internal string NameOf(WidgetEntry e)
        => _vm!.Options.FirstOrDefault(o => o.Key == e.Key)?.Name
           ?? e.Key;

    /// <summary>
    /// Without a matching option, only the entry's current size is offered.
    /// </summary>
    internal IReadOnlyList<WidgetSize> SizesOf(WidgetEntry e)
        => _vm!.Options.FirstOrDefault(o => o.Key == e.Key)?.Sizes
           ?? new[] { e.Size };

    internal void OpenModule(WidgetEntry e)
    {
        // The dashboard's own widgets never switch modules, because the dashboard is already
        // shown.
        var id = e.Key.Split('/')[0];
        if (id != Id) _ctx!.Host.ShowModule(id);
    }
}
