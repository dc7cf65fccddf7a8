using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using WinNotch.Core;
using WinNotch.Core.Ui;
using WinNotch.Modules.Media.Spotify;

namespace WinNotch.Modules.Media;

/// <summary>
/// Medien: steuert die Windows-Mediensitzungen, mit Spotify-Konto auch Suche, Bibliothek,
/// Warteschlange und Geräte. Spielt auf Wunsch zu jeder Pomodoro-Phase eine Playlist.
/// </summary>
public sealed class MediaModule : INotchModule, IWidgetProvider
{
    private IModuleContext _ctx = null!;
    private SpotifyClient _client = null!;
    private SpotifyViewModel _spotify = null!;
    private MediaViewModel _vm = null!;
    private MediaSessionController _controller = null!;
    /// <summary>Die Phase, zu der zuletzt eine Playlist gestartet wurde.</summary>
    private FocusPhase _playedPhase;
    /// <summary>Die letzte Pomodoro-Nachricht; nach dem Wiederverbinden startet ihre Playlist.</summary>
    private PomodoroPhaseMessage? _phase;

    public string Id => "media";
    public string DisplayName => "Medien";
    public string IconGlyph => "\uE8D6";
    public int DefaultOrder => 20;

    private string ClientId => _ctx.Settings.Get("clientId", "");

    public async Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        _client = new SpotifyClient(() => ClientId);
        // Nach Abspielen oder Gerätewechsel: Wiedergabe, Herz und Gerätename neu lesen.
        _spotify = new SpotifyViewModel(_client, context.Settings, context.Logger, () => _ = _controller.RefreshSpotifyAsync());
        _vm = new MediaViewModel(_spotify);
        _controller = new MediaSessionController(_vm, _client, _spotify, context.Logger);
        _vm.Controller = _controller;
        WeakReferenceMessenger.Default.Register<PomodoroPhaseMessage>(this, (_, m) => OnPomodoroPhase(m));
        await _controller.StartAsync();
        _ = RestoreSpotifyAsync(ct);
    }

    public Task ShutdownAsync()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        _controller.Dispose();
        return Task.CompletedTask;
    }

    private async Task RestoreSpotifyAsync(CancellationToken ct)
    {
        try
        {
            var ok = await _client.TryRestoreAsync(ct);
            _spotify.SetConnected();
            if (!ok) return;
            if (_phase is { } phase) OnPomodoroPhase(phase);
            await _spotify.LoadLibrary();
            await _controller.RefreshSpotifyAsync();
        }
        catch (Exception e)
        {
            // Transienter Fehler: Token bleibt, beim nächsten Start neuer Versuch.
            _ctx.Logger.Warn("Spotify-Verbindung nicht wiederhergestellt", e);
        }
    }

    private void Disconnect()
    {
        _client.Disconnect();
        _spotify.SetConnected();
        _spotify.Status = "Von Spotify abgemeldet";
    }

    /// <summary>
    /// Die Nachricht kommt bei jeder Änderung der Pomodoro-Engine; nur wenn eine neue Phase läuft,
    /// startet ihre Playlist (Pausieren und Fortsetzen starten nichts neu). Ohne Verbindung bleibt
    /// die Phase offen, bis Spotify beim Start wiederhergestellt ist.
    /// </summary>
    private void OnPomodoroPhase(PomodoroPhaseMessage m)
    {
        _phase = m;
        if (m.Phase == FocusPhase.None) { _playedPhase = FocusPhase.None; return; }
        if (!m.IsRunning || m.Phase == _playedPhase || !_client.IsConnected) return;
        _playedPhase = m.Phase;
        var uri = m.Phase == FocusPhase.Focus ? _spotify.FocusUri : _spotify.BreakUri;
        if (uri is not null) _ = _spotify.RunAsync(() => _client.PlayAsync(uri));
    }

    public FrameworkElement CreateExpandedView() => new MediaView(_vm);
    public FrameworkElement CreateDashboardTile() => new MediaTile { DataContext = _vm };

    public IEnumerable<WidgetDescriptor> Widgets => new[]
    {
        new WidgetDescriptor("player", "Player", "\uE8D6", new[] { WidgetSize.Large }),
    };

    public FrameworkElement CreateWidget(string widgetId, WidgetSize size) => new MediaTile { DataContext = _vm };

    public FrameworkElement CreateSettingsView()
    {
        return SettingsUi.Page(
            SettingsUi.Card(
                SettingsUi.Text("Spotify-Client-ID",
                    $"Aus einer eigenen App im Spotify-Developer-Dashboard; dort als Redirect-URI {SpotifyAuth.RedirectUri} eintragen.",
                    () => ClientId, v => _ctx.Settings.Set("clientId", v.Trim()), placeholder: "Client-ID"),
                SettingsUi.Row("Verbinden", "Anmeldung im Browser. Steuern über Spotify braucht Premium, sonst über Windows.",
                    SettingsUi.Button("Mit Spotify verbinden", _controller.ConnectSpotify)),
                SettingsUi.Row("Trennen", "Meldet ab und löscht das gespeicherte Token.",
                    SettingsUi.Button("Abmelden", Disconnect))),
            SettingsUi.Hint("Ohne Spotify steuert die Notch jede App, die sich bei Windows als Mediensitzung meldet."));
    }
}
