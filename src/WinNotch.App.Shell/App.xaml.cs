/*
 * Builds the application at startup and tears it down on exit. OnStartup creates the shared
 * services in a fixed order, builds the notch window around the sorted module list and registers
 * the toggle hotkey. It then starts the tray icon and the command-line pipe, and finally
 * initializes every module in parallel against one shared log file. Pipe requests are moved onto
 * the UI thread and passed to Handle, which sends each one to the activities, the banners or the
 * notch. ExitApp cancels the lifetime token and stops the pipe, awaits each module's shutdown, and
 * only then releases the tray, the hotkeys and the application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinNotch.Core;
using WinNotch.Core.Ipc;

namespace WinNotch.App.Shell;

/// <summary>
/// Start der App: Dienste, Module, Notch, Tray und Pipe-Server. Beendet wird nur über den Tray
/// („beenden“), damit die Module ihren Zustand speichern können.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Cancelled first in ExitApp. Every module receives this token in InitializeAsync, so
    /// long-running module work sees the shutdown before ShutdownAsync is called.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Filled once in OnStartup and sorted by DefaultOrder. The same list instance is shared with
    /// the notch window and the settings window.
    /// </summary>
    private readonly List<INotchModule> _modules = new();
    private SettingsService _store = null!;
    private IModuleSettings _shell = null!;
    private ILogger _log = null!;
    private LiveActivityService _activities = null!;
    private NotificationService _notifications = null!;
    private HotkeyService _hotkeys = null!;
    private NotchWindow _notch = null!;
    private TrayIcon? _tray;
    private PipeServer? _pipe;
    private SettingsWindow? _settingsWindow;

    /// <summary>Alle Module der App; ihre Reihenfolge kommt aus DefaultOrder.</summary>
    private static IEnumerable<INotchModule> CreateModules() =>
    [
        new Modules.Dashboard.DashboardModule(),
        new Modules.TimerStopwatch.TimerStopwatchModule(),
        new Modules.Pomodoro.PomodoroModule(),
        new Modules.Weather.WeatherModule(),
        new Modules.SystemInfo.SystemModule(),
        new Modules.Screenshot.ScreenshotModule(),
        new Modules.Highlighter.HighlighterModule(),
        new Modules.Actions.ActionsModule(),
        new Modules.Ambient.AmbientModule(),
        new Modules.Clipboard.ClipboardModule(),
        new Modules.Launcher.LauncherModule(),
        new Modules.Media.MediaModule(),
        new Modules.Shelf.ShelfModule(),
    ];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _store = new SettingsService(AppPaths.DataDir);
        var logFile = Path.Combine(AppPaths.DataDir, "winnotch.log");
        _log = new FileLogger(logFile, "app");
        _shell = _store.For("shell");
        _activities = new LiveActivityService();
        _notifications = new NotificationService();
        _hotkeys = new HotkeyService(_log);
        // This sort decides the tab order in the notch and the page order in the settings window.
        _modules.AddRange(CreateModules().OrderBy(m => m.DefaultOrder));

        // The notch must exist before the modules are initialized, because every ModuleContext
        // passes it in as the host.
        _notch = new NotchWindow(_modules, _activities, _notifications);
        _notch.Show();
        // The stored flag means "hidden" and defaults to true, so without a saved setting the
        // notch stays out of screenshots. The flag is inverted here to give the visible argument.
        _notch.SetCaptureVisible(!_shell.Get("captureHidden", true));
        _hotkeys.Register("notch.toggle", "Notch öffnen/schliessen", "Ctrl+Alt+N", _notch.Toggle);

        _tray = new TrayIcon(_notch.Toggle, OpenSettings, SetCaptureVisible, () => _shell.Get("captureHidden", true), ExitApp);
        // The pipe reads on a thread-pool thread. BeginInvoke moves each request onto the UI
        // dispatcher so that Handle may touch WPF objects.
        _pipe = new PipeServer(r => Dispatcher.BeginInvoke(() => Handle(r)), _log);
        _pipe.Start();

        // InitializeAsync catches each module's failure itself, so one broken module is logged and
        // the others still start. WhenAll completes only once all of them have finished.
        await Task.WhenAll(_modules.Select(m => InitializeAsync(m, logFile)));
    }

    private async Task InitializeAsync(INotchModule module, string logFile)
    {
        // Every module writes into the same file, told apart by its Id as the source tag.
        var logger = new FileLogger(logFile, module.Id);
        var context = new ModuleContext(_store.For(module.Id), logger, _notch, _notifications, _activities, _hotkeys);
        try { await module.InitializeAsync(context, _life.Token); }
        catch (Exception ex) { logger.Error("Start fehlgeschlagen", ex); }
    }

    private void SetCaptureVisible(bool visible)
    {
        // Stored inverted, under the same key that OnStartup, the tray getter and the settings
        // switch read.
        _shell.Set("captureHidden", !visible);
        _notch.SetCaptureVisible(visible);
    }

    private void OpenSettings()
    {
        // Only one settings window exists at a time. The Closed handler clears the field, so the
        // next call builds a fresh window that also lists hotkeys registered since.
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_modules, SettingsWindow.General(_shell, SetCaptureVisible, _hotkeys));
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        _settingsWindow.Activate();
    }

    /// <summary>Eine Anfrage der Kommandozeile, auf dem UI-Thread.</summary>
    private void Handle(IpcRequest r)
    {
        switch (r.Command)
        {
            case "alert":
                // Eine Meldung beendet die laufende Aktivität derselben Quelle ("… fertig").
                if (r.Source is { } source) _activities.Remove(source);
                // The title falls back to Source and then to a fixed text. A missing or unknown
                // sound name maps to Click: "gong" gives Info, while "xyz" gives Click.
                _notifications.Show(new NotchNotification
                {
                    Title = r.Title ?? r.Source ?? "Meldung",
                    Message = r.Message,
                    Sticky = r.Sticky,
                    Sound = r.Sound switch
                    {
                        "none" => NotificationSound.None,
                        "alarm" => NotificationSound.Alarm,
                        "gong" => NotificationSound.Info,
                        _ => NotificationSound.Click,
                    },
                    Glyph = "\uE756",
                });
                break;
            case "activity":
                // "clear" uses the same Id, Source, "cli" fallback, so a clear from the same
                // source removes this pill.
                var id = r.Id ?? r.Source ?? "cli";
                // An existing activity is updated in place. A new one starts at priority 40 unless
                // the request names a priority.
                var activity = _activities.Get(id) ?? new LiveActivity(id, r.Priority ?? 40) { Glyph = "\uE756" };
                if (r.Priority is { } priority) activity.Priority = priority;
                // Label and Value are always overwritten, so a request without a title clears the
                // label.
                activity.Label = r.Title;
                activity.Value = r.Value;
                // For an existing activity, Set puts the same instance back at its own index.
                _activities.Set(activity);
                break;
            case "clear":
                _activities.Remove(r.Id ?? r.Source ?? "cli");
                break;
            case "open":
                // An empty id matches no module, so ShowModule keeps the current module and simply
                // opens the notch.
                if (r.Module is null) _notch.ShowModule("", userRequest: true);
                else _notch.ShowModule(r.Module, userRequest: true);
                break;
        }
    }

    private async void ExitApp()
    {
        // Cancelled before the modules shut down, so their background work stops first.
        _life.Cancel();
        _pipe?.Dispose();
        // Modules shut down one after another in sort order. A failing module is logged and the
        // rest still run.
        foreach (var m in _modules)
        {
            try { await m.ShutdownAsync(); }
            catch (Exception ex) { _log.Error($"Beenden von {m.Id} fehlgeschlagen", ex); }
        }
        _tray?.Dispose();
        _hotkeys.Dispose();
        // Shutdown runs only after every module shutdown has been awaited.
        Shutdown();
    }
}
