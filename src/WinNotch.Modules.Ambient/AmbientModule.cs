using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using WinNotch.Core;
using WinNotch.Core.Ui;
using WinNotch.Modules.Ambient.Audio;

namespace WinNotch.Modules.Ambient;

/// <summary>
/// Hintergrundgeräusche: baut die Spuren (Generatoren und Dateien im Ordner „ambient“), steuert die
/// Engine und hält Szenen, Master und die letzte Mischung über Neustarts.
/// </summary>
public sealed class AmbientModule : INotchModule, IWidgetProvider
{
    public const string ModuleId = "ambient";
    public const string Glyph = "\uE7F6";

    public string Id => ModuleId;
    public string DisplayName => "Geräusche";
    public string IconGlyph => Glyph;
    public int DefaultOrder => 14;

    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".m4a", ".aac", ".wma", ".aif", ".aiff", ".flac"];

    private static readonly AmbientScene[] BuiltInScenes =
    [
        new("Konzentration", new() { ["brown"] = 0.55, ["drone"] = 0.25 }, BuiltIn: true),
        new("Büro", new() { ["pink"] = 0.3, ["typing"] = 0.5, ["clock"] = 0.2 }, BuiltIn: true),
        new("Sturm", new() { ["wind"] = 0.6, ["brown"] = 0.35 }, BuiltIn: true),
        new("Bibliothek", new() { ["clock"] = 0.35, ["brown"] = 0.3, ["typing"] = 0.15 }, BuiltIn: true),
    ];

    private IModuleContext _ctx = null!;
    private AmbientViewModel _vm = null!;
    private readonly AmbientEngine _engine = new();
    private readonly DispatcherTimer _fadeTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    // Stops the output a moment after the level has glided to 0, so the end is not cut off.
    private readonly DispatcherTimer _stopTimer = new() { Interval = TimeSpan.FromSeconds(0.8) };
    private DateTime _fadeEndUtc;
    // Set while levels are applied as a whole (scene, restore, stop), so the track callback stays out.
    private bool _applying;
    // Last Pomodoro state seen; the messenger sends on every engine change, only changes count.
    private bool _pomodoroFocus;

    internal static string FolderPath => Path.Combine(AppPaths.DataDir, "ambient");

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _vm = new AmbientViewModel(this);
        var dispatcher = Dispatcher.CurrentDispatcher;
        _engine.OutputFailed += ex => dispatcher.BeginInvoke(() =>
        {
            // After a PlaybackStopped error the engine keeps its player; stopping clears it for a retry.
            _engine.StopOutput();
            _vm.IsPlaying = false;
            _vm.Status = $"Audioausgabe fehlgeschlagen: {ex.Message}";
            _ctx.Logger.Warn("Audioausgabe fehlgeschlagen", ex);
        });
        _fadeTimer.Tick += (_, _) => TickFade();
        _stopTimer.Tick += (_, _) =>
        {
            _stopTimer.Stop();
            if (!_vm.IsPlaying) _engine.StopOutput();
        };

        var tracks = BuildTracks();
        _engine.SetTracks(tracks);
        foreach (var t in tracks) _vm.Tracks.Add(new TrackViewModel(t, OnTrackChanged));

        foreach (var s in BuiltInScenes) _vm.Scenes.Add(s);
        foreach (var s in context.Settings.Get("scenes", new List<AmbientScene>())) _vm.Scenes.Add(s);

        // Letzte Mischung wiederherstellen, aber nicht abspielen.
        var levels = context.Settings.Get("levels", new Dictionary<string, double>());
        SetLevels(levels);
        _vm.Master = context.Settings.Get("master", 0.8);
        _vm.FadeText = FadeText(0);

        WeakReferenceMessenger.Default.Register<PomodoroPhaseMessage>(this, (_, m) => OnPomodoro(m));
        return Task.CompletedTask;
    }

    public Task ShutdownAsync()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        _fadeTimer.Stop();
        _stopTimer.Stop();
        _ctx.Settings.Set("levels", Levels());
        _engine.Dispose();
        return Task.CompletedTask;
    }

    public FrameworkElement? CreateExpandedView() => new AmbientView { DataContext = _vm };

    public FrameworkElement? CreateDashboardTile() => null;

    public IEnumerable<WidgetDescriptor> Widgets =>
    [
        new WidgetDescriptor("ambient", "Geräusche", Glyph, [WidgetSize.Medium, WidgetSize.Large, WidgetSize.Full]),
    ];

    // Medium zeigt nur Szene und Knöpfe, ab Large auch die Szenenliste.
    public FrameworkElement? CreateWidget(string widgetId, WidgetSize size) =>
        new AmbientWidget(size != WidgetSize.Medium) { DataContext = _vm };

    public FrameworkElement? CreateSettingsView() => SettingsUi.Page(
        SettingsUi.Card(
            SettingsUi.Switch("Pomodoro folgen", "Spielt während der Fokusphasen und pausiert in den Pausen.",
                () => _ctx.Settings.Get("followPomodoro", false), v => _ctx.Settings.Set("followPomodoro", v))),
        SettingsUi.Hint($"Eigene Aufnahmen (WAV, MP3, M4A …) in den Ordner „{FolderPath}“ legen; sie erscheinen nach dem nächsten Start als Spur und laufen als nahtlose Schleife."));

    // ---------------------------------------------------------------- Spuren

    private static List<Track> BuildTracks()
    {
        var tracks = new List<Track>
        {
            new("white", "Weißes Rauschen", "Rauschen", Palette.Teal, () => new WhiteNoise()),
            new("pink", "Rosa Rauschen", "Rauschen", Palette.AccentLight, () => new PinkNoise()),
            new("brown", "Braunes Rauschen", "Rauschen", Palette.Orange, () => new BrownNoise()),
            new("wind", "Wind", "Natur", Palette.Blue, () => new Wind()),
            new("clock", "Uhr", "Raum", Palette.Purple, () => new ClockTick()),
            new("typing", "Tippen", "Raum", Palette.Green, () => new Typing()),
            new("drone", "Klangteppich", "Klang", Palette.Accent, () => new Drone()),
        };

        Color[] colors = [Palette.Teal, Palette.Green, Palette.Blue, Palette.Purple, Palette.Orange, Palette.AccentLight];
        Directory.CreateDirectory(FolderPath);
        var files = Directory.EnumerateFiles(FolderPath)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        for (int i = 0; i < files.Count; i++)
        {
            var path = files[i];
            tracks.Add(new Track("file:" + Path.GetFileName(path), Path.GetFileNameWithoutExtension(path), "Aufnahmen",
                colors[i % colors.Length], () => new CrossfadeLoop(path), isRecording: true));
        }
        return tracks;
    }

    /// <summary>Runs on every volume change of a track.</summary>
    private void OnTrackChanged()
    {
        if (_applying) return;
        // A manual change no longer matches a saved scene.
        _vm.SceneName = "";
        if (_engine.AnyActive) EnsurePlaying();
        else Stop();
    }

    private void SetLevels(IReadOnlyDictionary<string, double> levels)
    {
        _applying = true;
        foreach (var t in _vm.Tracks) t.Volume = levels.TryGetValue(t.Id, out var v) ? v : 0;
        _applying = false;
    }

    private Dictionary<string, double> Levels() =>
        _vm.Tracks.Where(t => t.IsActive).ToDictionary(t => t.Id, t => t.Volume);

    // ---------------------------------------------------------------- Wiedergabe

    public void EnsurePlaying()
    {
        // Without an audible layer there is nothing to play (ToggleTrack also calls this when muting).
        if (!_engine.AnyActive) return;
        _stopTimer.Stop();
        bool wasRunning = _engine.IsOutputRunning;
        _engine.EnsureOutput();
        if (!wasRunning && _engine.IsOutputRunning) _vm.Status = "";
        _engine.Paused = false;
        _vm.IsPlaying = _engine.IsOutputRunning;
    }

    public void TogglePlay()
    {
        if (_vm.IsPlaying)
        {
            // Pause: der Ausgang läuft weiter, der Pegel gleitet auf 0.
            _engine.Paused = true;
            _vm.IsPlaying = false;
        }
        else if (_engine.AnyActive) EnsurePlaying();
        else NextScene();
    }

    public void StopAll()
    {
        SetLevels(new Dictionary<string, double>());
        _vm.SceneName = "";
        SetFade(0);
        Stop();
    }

    /// <summary>Glides to 0 and releases the output shortly after.</summary>
    private void Stop()
    {
        _engine.Paused = true;
        _vm.IsPlaying = false;
        _stopTimer.Stop();
        _stopTimer.Start();
    }

    public void SetMaster(double v)
    {
        _engine.Master = (float)v;
        _ctx.Settings.Set("master", v);
    }

    // ---------------------------------------------------------------- Szenen

    public void ApplyScene(AmbientScene s)
    {
        SetLevels(s.Levels);
        _vm.SceneName = s.Name;
        EnsurePlaying();
    }

    public void NextScene()
    {
        if (_vm.Scenes.Count == 0) return;
        int i = _vm.Scenes.ToList().FindIndex(s => s.Name == _vm.SceneName);
        ApplyScene(_vm.Scenes[(i + 1) % _vm.Scenes.Count]);
    }

    public void SaveScene(string name)
    {
        // The same name replaces an own scene; built-ins stay.
        foreach (var old in _vm.Scenes.Where(s => !s.BuiltIn && s.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)).ToList())
            _vm.Scenes.Remove(old);
        _vm.Scenes.Add(new AmbientScene(name, Levels()));
        SaveScenes();
        _vm.SceneName = name;
    }

    public void DeleteScene(AmbientScene s)
    {
        if (s.BuiltIn) return;
        _vm.Scenes.Remove(s);
        SaveScenes();
    }

    private void SaveScenes() => _ctx.Settings.Set("scenes", _vm.Scenes.Where(s => !s.BuiltIn).ToList());

    // ---------------------------------------------------------------- Ausblenden

    /// <summary>Fades the master out over <paramref name="minutes"/>, then stops; 0 turns the timer off.</summary>
    public void SetFade(int minutes)
    {
        minutes = Math.Max(0, minutes);
        _fadeTimer.Stop();
        // Duck carries the fade, so the master setting stays as the user left it.
        _engine.Duck = 1f;
        _vm.FadeMinutes = minutes;
        if (minutes > 0)
        {
            _fadeEndUtc = DateTime.UtcNow.AddMinutes(minutes);
            _fadeTimer.Start();
        }
        _vm.FadeText = FadeText(minutes);
    }

    private void TickFade()
    {
        var left = _fadeEndUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            SetFade(0);
            // Pausieren statt leeren: die Mischung bleibt für das nächste Mal.
            Stop();
            return;
        }
        _engine.Duck = (float)(left.TotalMinutes / _vm.FadeMinutes);
        _vm.FadeText = FadeText((int)Math.Ceiling(left.TotalMinutes));
    }

    private static string FadeText(int minutesLeft) =>
        minutesLeft > 0 ? $"Leiser werden · noch {minutesLeft} min" : "Ausblenden: aus";

    // ---------------------------------------------------------------- Pomodoro

    private void OnPomodoro(PomodoroPhaseMessage m)
    {
        bool focus = m.Phase == FocusPhase.Focus && m.IsRunning;
        if (focus == _pomodoroFocus) return;
        _pomodoroFocus = focus;
        if (!_ctx.Settings.Get("followPomodoro", false)) return;
        // Im Fokus spielen, in Pausen und beim Anhalten pausieren.
        if (focus != _vm.IsPlaying) TogglePlay();
    }
}
