/*
 * Mirrors one app's Windows media session into the view model and routes the player buttons either
 * to that session or to the Spotify Web API. StartAsync gets the session manager, hooks its change
 * events and starts a one-second timer. RefreshSessions then picks a session, and Follow moves the
 * three per-session handlers over to it and reads everything once. Session events arrive off the
 * UI thread, are marshalled through Post, and are dropped unless they belong to the followed
 * session. The position is kept as a last known value plus its timestamp and is extrapolated on
 * each tick while playing.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;
using WinNotch.Core;
using WinNotch.Modules.Media.Spotify;
using Session = Windows.Media.Control.GlobalSystemMediaTransportControlsSession;

namespace WinNotch.Modules.Media;

/// <summary>
/// Folgt den Windows-Mediensitzungen (GSMTC) und schreibt Titel, Zustand und Zeitleiste ins
/// <see cref="MediaViewModel"/>. Läuft Spotify und ist das Konto Premium, gehen die Befehle an die
/// Web-API, sonst an Windows. Lautstärke und Stumm laufen über Core Audio, weil GSMTC sie nicht kennt.
/// </summary>
public sealed class MediaSessionController : IMediaController, IDisposable
{
    private readonly MediaViewModel _vm;
    private readonly SpotifyClient _spotify;
    private readonly SpotifyViewModel _spotifyVm;
    private readonly ILogger _log;
    /// <summary>GSMTC-Ereignisse kommen auf Worker-Threads und werden hierher umgeleitet.</summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Drives ShowPosition once a second so the slider moves between timeline updates.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// The followed session; null means the view shows the empty state and the Windows commands do
    /// nothing.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// AUMID picked in SelectSession. It is never cleared, so if that app's session disappears and
    /// later comes back, it is chosen again.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// Replaced on every ConnectSpotify call, so an older attempt can tell in its catch filter that
    /// it has been superseded.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    // Letzter Stand der Zeitleiste; dazwischen wird beim Abspielen hochgerechnet.
    private TimeSpan _start;
    /// <summary>
    /// _position is relative to the timeline start and was valid at _positionAt; while playing, the
    /// shown value is _position plus the time elapsed since _positionAt.
    /// </summary>
    private TimeSpan _position;
    private DateTimeOffset _positionAt;

    public MediaSessionController(MediaViewModel vm, SpotifyClient spotify, SpotifyViewModel spotifyVm, ILogger log)
    {
        _vm = vm;
        _spotify = spotify;
        _spotifyVm = spotifyVm;
        _log = log;
        // Subscribed once here; the timer itself only starts in StartAsync.
        _tick.Tick += (_, _) => ShowPosition();
    }

    public async Task StartAsync()
    {
        // If the manager is unavailable, the method returns before the timer starts and no session
        // is ever followed.
        try { _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
        catch (Exception e)
        {
            _log.Warn("Windows-Mediensitzungen nicht verfügbar", e);
            return;
        }
        // These events can fire on worker threads. Post runs RefreshSessions on the dispatcher
        // captured at construction, so the controller must be created on the UI thread.
        _manager.SessionsChanged += (_, _) => Post(RefreshSessions);
        _manager.CurrentSessionChanged += (_, _) => Post(RefreshSessions);
        RefreshSessions();
        _tick.Start();
    }

    public void Dispose()
    {
        _tick.Stop();
        // Detaches the session handlers and resets the view to the empty state.
        Follow(null);
        _connectCts?.Cancel();
    }

    /// <summary>
    /// Matches a substring of the AUMID, ignoring case; with no session the comparison yields null,
    /// which counts as false.
    /// </summary>
    private bool IsSpotify => _session?.SourceAppUserModelId.Contains("spotify", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>Free-Konten steuern über Windows („Free – Steuerung über Windows“).</summary>
    private bool UseWebApi => IsSpotify && _spotify.IsConnected && _spotify.User?.Premium == true;

    // MARK: - Sitzungen

    /// <summary>Eine Sitzung kann beim Lesen schon weg sein; das darf die App nicht beenden.</summary>
    private void Post(Action action) => _ui.BeginInvoke(() =>
    {
        try { action(); }
        catch (Exception e) { _log.Warn("Mediensitzung nicht lesbar", e); }
    });

    private void RefreshSessions()
    {
        if (_manager is null) return;
        // DistinctBy keeps the first session of each AUMID, so an app appears only once in the
        // list.
        var sessions = _manager.GetSessions().DistinctBy(s => s.SourceAppUserModelId).ToList();
        // Die gewählte Sitzung, solange es sie gibt; sonst die, die Windows für aktuell hält.
        var chosen = sessions.FirstOrDefault(s => s.SourceAppUserModelId == _selectedId)
                     ?? _manager.GetCurrentSession() ?? sessions.FirstOrDefault();
        // The list is rebuilt in full on every refresh, and IsCurrent marks the chosen entry.
        _vm.Sessions.Clear();
        foreach (var s in sessions)
            _vm.Sessions.Add(new SessionItem
            {
                Id = s.SourceAppUserModelId,
                Name = FriendlyName(s.SourceAppUserModelId),
                IsCurrent = s.SourceAppUserModelId == chosen?.SourceAppUserModelId,
            });
        // Runs even when the chosen session is unchanged; Follow detaches before attaching, so
        // handlers are not doubled, and it re-reads every property.
        Follow(chosen);
    }

    private void Follow(Session? session)
    {
        if (_session is not null)
        {
            _session.MediaPropertiesChanged -= OnMediaChanged;
            _session.PlaybackInfoChanged -= OnPlaybackChanged;
            _session.TimelinePropertiesChanged -= OnTimelineChanged;
        }
        _session = session;
        _vm.HasSession = session is not null;
        if (session is null)
        {
            _vm.Title = "Keine Wiedergabe";
            _vm.Artist = "";
            _vm.SourceName = "";
            _vm.Art = null;
            _vm.IsPlaying = false;
            // Zeroing the position and duration before ShowPosition pins the slider to 0.
            _position = TimeSpan.Zero;
            _vm.Duration = 0;
            ShowPosition();
            return;
        }
        session.MediaPropertiesChanged += OnMediaChanged;
        session.PlaybackInfoChanged += OnPlaybackChanged;
        session.TimelinePropertiesChanged += OnTimelineChanged;
        _vm.SourceName = FriendlyName(session.SourceAppUserModelId);
        // Metadata is read asynchronously without awaiting; playback and timeline are read
        // synchronously right after.
        _ = ReadMediaAsync();
        ReadPlayback();
        ReadTimeline();
        // A null change only reads, so the volume display follows the newly followed app.
        ReadAudio(null);
    }

    /// <summary>
    /// The AUMID check drops events that were queued for a session that Follow has since switched
    /// away from.
    /// </summary>
    private void OnMediaChanged(Session s, MediaPropertiesChangedEventArgs e) => Post(() => { if (s.SourceAppUserModelId == _session?.SourceAppUserModelId) _ = ReadMediaAsync(); });
    private void OnPlaybackChanged(Session s, PlaybackInfoChangedEventArgs e) => Post(() => { if (s.SourceAppUserModelId == _session?.SourceAppUserModelId) ReadPlayback(); });
    private void OnTimelineChanged(Session s, TimelinePropertiesChangedEventArgs e) => Post(() => { if (s.SourceAppUserModelId == _session?.SourceAppUserModelId) ReadTimeline(); });

    private async Task ReadMediaAsync()
    {
        // Captures the session so that a switch during the await can be detected.
        var s = _session;
        if (s is null) return;
        try
        {
            var props = await s.TryGetMediaPropertiesAsync();
            // The session changed during the await, and the newer Follow has started its own read.
            if (s != _session) return;
            _vm.Title = props.Title ?? "";
            // Example: artist "A" with album "B" shows "A · B"; without an album only the artist
            // shows, or an empty string if that is null too.
            _vm.Artist = string.IsNullOrEmpty(props.AlbumTitle) ? props.Artist ?? "" : $"{props.Artist} · {props.AlbumTitle}";
            _vm.Art = props.Thumbnail is { } thumb ? await LoadImageAsync(thumb) : null;
        }
        catch (Exception e) { _log.Warn("Titelinfo nicht lesbar", e); }
        // Neuer Titel in Spotify: Herz und Gerät neu lesen.
        if (IsSpotify) await RefreshSpotifyAsync();
    }

    private static async Task<BitmapImage> LoadImageAsync(IRandomAccessStreamReference thumb)
    {
        using var ras = await thumb.OpenReadAsync();
        using var source = ras.AsStream();
        var ms = new MemoryStream();
        await source.CopyToAsync(ms);
        // CopyToAsync leaves the stream at its end, and the decoder reads from the current
        // position, so it is rewound first.
        ms.Position = 0;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the bitmap does not need the stream
        // afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private void ReadPlayback()
    {
        if (_session is null) return;
        var info = _session.GetPlaybackInfo();
        // Hochrechnung ab der angezeigten Stelle neu beginnen, sonst springt sie beim Fortsetzen.
        _position = TimeSpan.FromSeconds(_vm.Position);
        _positionAt = DateTimeOffset.Now;
        _vm.IsPlaying = info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        _vm.Shuffle = info.IsShuffleActive ?? false;
        // None, Track and List are 0, 1 and 2, the same int scheme as Repeat in the view model;
        // SetRepeat casts it back.
        _vm.Repeat = (int)(info.AutoRepeatMode ?? MediaPlaybackAutoRepeatMode.None);
    }

    private void ReadTimeline()
    {
        if (_session is null) return;
        var t = _session.GetTimelineProperties();
        _start = t.StartTime;
        // Stored relative to StartTime, and Seek adds _start back. Example: start 10 s and
        // position 40 s give _position 30 s.
        _position = t.Position - t.StartTime;
        // LastUpdatedTime is when the app reported that position, so the extrapolation accounts
        // for how old the report is.
        _positionAt = t.LastUpdatedTime;
        // A negative span becomes 0; with a duration of 0 the clamp in ShowPosition pins the
        // position to 0.
        _vm.Duration = Math.Max(0, (t.EndTime - t.StartTime).TotalSeconds);
        ShowPosition();
    }

    private void ShowPosition()
    {
        // Während des Ziehens bleibt der Regler in Ruhe.
        if (_vm.IsSeeking) return;
        var pos = _position;
        // Example: a _position of 30 s reported 2.5 s ago while playing shows 32.5 s.
        if (_vm.IsPlaying) pos += DateTimeOffset.Now - _positionAt;
        // Math.Clamp throws when the upper bound is below the lower one, so Duration must not be
        // negative.
        _vm.Position = Math.Clamp(pos.TotalSeconds, 0, _vm.Duration);
    }

    /// <summary>Anzeigename der App, sonst die AUMID ohne Paket und „.exe“.</summary>
    private static string FriendlyName(string aumid)
    {
        try
        {
            // Packaged apps resolve to their display name. Otherwise the call throws or yields an
            // empty name, and the fallback below applies.
            var name = AppInfo.GetFromAppUserModelId(aumid).DisplayInfo.DisplayName;
            if (!string.IsNullOrEmpty(name)) return name;
        }
        catch { /* keine Paket-App */ }
        // Takes the part after the last '!' and drops a trailing ".exe". Example: "Pkg_x!Player"
        // gives "Player", and "player.exe" gives "player".
        var last = aumid.Split('!')[^1];
        return last.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? last[..^4] : last;
    }

    // MARK: - Spotify

    /// <summary>Liest die Spotify-Wiedergabe: Gerät, Herz und bei einer Spotify-Sitzung den Player.</summary>
    public async Task RefreshSpotifyAsync()
    {
        // Without a connected account nothing is read, so the device name and like state keep
        // their last values.
        if (!_spotify.IsConnected) return;
        try
        {
            var playback = await _spotify.GetPlaybackAsync();
            _spotifyVm.DeviceName = playback?.Device?.Name ?? "";
            // The like state is refreshed even when another app's session is followed; a null
            // track id is passed on as is.
            await _spotifyVm.RefreshLikedAsync(playback?.Track?.Id);
            // Player fields are overwritten only when the followed session is the Spotify app, so
            // Web API state never overrides another app's.
            if (playback is null || !IsSpotify) return;
            _vm.IsPlaying = playback.IsPlaying;
            _vm.Shuffle = playback.Shuffle;
            // Maps the repeat strings to 0/1/2; any other string becomes 0.
            _vm.Repeat = playback.Repeat switch { "track" => 1, "context" => 2, _ => 0 };
            // Progress is taken as relative to the track start, the same basis as _position.
            _position = playback.Progress;
            _positionAt = DateTimeOffset.Now;
            if (playback.Track is { } track) _vm.Duration = track.Duration.TotalSeconds;
            ShowPosition();
        }
        catch (Exception e) { _log.Warn("Spotify-Wiedergabe nicht lesbar", e); }
    }

    /// <summary>
    /// The task from RunAsync is discarded; the Spotify view model's RunAsync runs the call.
    /// </summary>
    private void Web(Func<Task> call) => _ = _spotifyVm.RunAsync(call);

    /// <summary>
    /// async void so that the void command methods can call it; the catch keeps exceptions from
    /// escaping, and the boolean result of the operation is ignored.
    /// </summary>
    private async void Win(Func<Session, IAsyncOperation<bool>> command)
    {
        if (_session is not { } s) return;
        try { await command(s); }
        catch (Exception e) { _log.Warn("Mediensteuerung fehlgeschlagen", e); }
    }

    // MARK: - IMediaController

    public void PlayPause()
    {
        // The Web API has separate pause and play calls, so the direction is chosen from the
        // displayed IsPlaying; Windows offers a toggle.
        if (UseWebApi) Web(() => _vm.IsPlaying ? _spotify.PauseAsync() : _spotify.PlayAsync());
        else Win(s => s.TryTogglePlayPauseAsync());
    }

    public void Next()
    {
        if (UseWebApi) Web(() => _spotify.NextAsync());
        else Win(s => s.TrySkipNextAsync());
    }

    public void Previous()
    {
        if (UseWebApi) Web(() => _spotify.PreviousAsync());
        else Win(s => s.TrySkipPreviousAsync());
    }

    public void SetShuffle(bool on)
    {
        if (UseWebApi) Web(() => _spotify.SetShuffleAsync(on));
        else Win(s => s.TryChangeShuffleActiveAsync(on));
    }

    /// <summary>0 = aus, 1 = Titel, 2 = Liste (wie MediaPlaybackAutoRepeatMode; Spotify: off/track/context).</summary>
    public void SetRepeat(int mode)
    {
        // Example: mode 1 becomes "track", 2 becomes "context", and anything else "off"; the
        // Windows path casts the int straight to the enum.
        if (UseWebApi) Web(() => _spotify.SetRepeatAsync(mode switch { 1 => "track", 2 => "context", _ => "off" }));
        else Win(s => s.TryChangeAutoRepeatModeAsync((MediaPlaybackAutoRepeatMode)mode));
    }

    public void Seek(TimeSpan position)
    {
        // The position is set locally first so the slider does not jump back before the next
        // update. The Windows path needs absolute ticks, so _start is added back.
        _position = position;
        _positionAt = DateTimeOffset.Now;
        if (UseWebApi) Web(() => _spotify.SeekAsync(position));
        else Win(s => s.TryChangePlaybackPositionAsync((_start + position).Ticks));
    }

    /// <summary><paramref name="v"/> von 0 bis 1.</summary>
    public void SetVolume(double v)
    {
        // Example: v = 0.456 sends 46 percent to the Web API. The Windows path writes the scalar
        // directly and keeps the mute state.
        if (UseWebApi) Web(() => _spotify.SetVolumeAsync((int)Math.Round(v * 100)));
        else ReadAudio((_, muted) => ((float)v, muted));
    }

    /// <summary>
    /// Mute always goes through Core Audio, even when the Web API handles the other commands.
    /// </summary>
    public void ToggleMute() => ReadAudio((volume, muted) => (volume, !muted));

    /// <summary>
    /// Lautstärke der App der Sitzung (ihre Audio-Sessions am Standardgerät); hat sie keine, die
    /// des Geräts. <paramref name="change"/> null liest nur.
    /// </summary>
    private void ReadAudio(Func<float, bool, (float Volume, bool Muted)>? change)
    {
        try
        {
            using var me = new MMDeviceEnumerator();
            using var dev = me.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var aumid = _session?.SourceAppUserModelId ?? "";
            var sessions = dev.AudioSessionManager.Sessions;
            var mine = new List<SimpleAudioVolume>();
            // Runs only with a non-empty AUMID. An audio session counts as the app's when its
            // process name occurs anywhere in the AUMID, ignoring case; for example, process
            // "Spotify" matches an AUMID containing "spotify".
            for (int i = 0; aumid.Length > 0 && i < sessions.Count; i++)
                if (ProcessName(sessions[i].GetProcessID) is { Length: > 0 } name && aumid.Contains(name, StringComparison.OrdinalIgnoreCase))
                    mine.Add(sessions[i].SimpleAudioVolume);

            (float Volume, bool Muted) now;
            // With no matching audio session, the device's master volume and mute are used
            // instead.
            if (mine.Count == 0)
            {
                var ep = dev.AudioEndpointVolume;
                now = (ep.MasterVolumeLevelScalar, ep.Mute);
                if (change is not null)
                {
                    now = change(now.Volume, now.Muted);
                    ep.MasterVolumeLevelScalar = now.Volume;
                    ep.Mute = now.Muted;
                }
            }
            else
            {
                // The first match supplies the current value, and a change is written to every
                // match so they stay in step.
                now = (mine[0].Volume, mine[0].Mute);
                if (change is not null)
                {
                    now = change(now.Volume, now.Muted);
                    foreach (var x in mine) { x.Volume = now.Volume; x.Mute = now.Muted; }
                }
            }
            // Shows the value just read or written, without reading it again.
            _vm.ShowVolume(now.Volume, now.Muted);
        }
        catch (Exception e) { _log.Warn("Lautstärke nicht erreichbar", e); }
    }

    private static string? ProcessName(uint pid)
    {
        // PID 0 is skipped. For a process that has exited, GetProcessById throws, which gives null
        // and excludes the session.
        try { return pid == 0 ? null : Process.GetProcessById((int)pid).ProcessName; }
        catch { return null; }
    }

    public void SelectSession(string id)
    {
        _selectedId = id;
        // Refreshing at once applies the choice and updates IsCurrent in the list.
        RefreshSessions();
    }

    public void OpenSpotify()
    {
        // Opens the spotify: URI through the shell; any returned Process is disposed at once
        // because it is not tracked.
        try { Process.Start(new ProcessStartInfo("spotify:") { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { _log.Warn("Spotify ließ sich nicht öffnen", e); }
    }

    public async void ConnectSpotify()
    {
        // Ein zweiter Klick bricht die laufende Anmeldung ab und startet neu.
        _connectCts?.Cancel();
        // Each attempt gets its own source with a five-minute timeout, and the field always points
        // at the newest one.
        var cts = _connectCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        _spotifyVm.Status = "Anmeldung im Browser …";
        try
        {
            await _spotify.ConnectAsync(cts.Token);
            _spotifyVm.SetConnected();
            _spotifyVm.Status = "";
            await _spotifyVm.LoadLibrary();
            await RefreshSpotifyAsync();
        }
        catch (Exception) when (cts != _connectCts) { /* durch einen neuen Versuch abgelöst */ }
        catch (Exception e)
        {
            _log.Warn("Spotify-Anmeldung fehlgeschlagen", e);
            _spotifyVm.SetConnected();
            // A superseding click is caught by the filter above, so a cancellation here comes from
            // the timeout or from Dispose.
            _spotifyVm.Status = e is OperationCanceledException ? "Anmeldung abgelaufen." : "Spotify-Anmeldung fehlgeschlagen.";
        }
    }

    /// <summary>
    /// The task is discarded, and the view model's ToggleLike carries out the toggle.
    /// </summary>
    public void ToggleLike() => _ = _spotifyVm.ToggleLike();
}
