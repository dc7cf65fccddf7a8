/*
 * Holds the state of the notch's Spotify page: bound collections for search results, own
 * playlists, recent tracks, queue and devices, plus observable flags and a status line. The
 * command methods send their client calls through RunAsync, which does nothing while disconnected,
 * sets IsBusy and turns exceptions into a German status message. RefreshLikedAsync calls the
 * client directly and only swallows errors. Commands that start playback call the injected
 * callback afterwards. Focus and break playlist choices are stored in module settings and shown as
 * marks on the loaded playlist items, matched by URI.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Core;

namespace WinNotch.Modules.Media.Spotify;

/// <summary>
/// Zustand der Spotify-Page in der Notch: Suche, Playlists, Verlauf, Warteschlange, Geräte.
/// Alle API-Aufrufe laufen über einen gemeinsamen Helfer, der Fehler als Status-Zeile anzeigt.
/// </summary>
public sealed partial class SpotifyViewModel : ObservableObject
{
    private readonly SpotifyClient _client;
    private readonly IModuleSettings _settings;
    private readonly ILogger _log;
    /// <summary>
    /// Called only after PlayTrack, PlayPlaylist or Transfer have finished their client calls
    /// without throwing.
    /// </summary>
    private readonly Action _playbackChanged;

    public ObservableCollection<TrackItem> SearchTracks { get; } = new();
    public ObservableCollection<PlaylistItem> SearchPlaylists { get; } = new();
    public ObservableCollection<PlaylistItem> Playlists { get; } = new();
    public ObservableCollection<TrackItem> Recent { get; } = new();
    public ObservableCollection<TrackItem> Queue { get; } = new();
    public ObservableCollection<DeviceItem> Devices { get; } = new();

    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isPremium;
    [ObservableProperty] private string _userText = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private bool _isLiked;
    [ObservableProperty] private string? _currentTrackId;
    [ObservableProperty] private string _deviceName = "";
    /// <summary>
    /// Seeded from settings in the constructor and kept in step by SetFocusPlaylist and
    /// SetBreakPlaylist.
    /// </summary>
    [ObservableProperty] private string _focusName;
    [ObservableProperty] private string _breakName;

    public SpotifyViewModel(SpotifyClient client, IModuleSettings settings, ILogger log, Action playbackChanged)
    {
        _client = client;
        _settings = settings;
        _log = log;
        _playbackChanged = playbackChanged;
        _focusName = settings.Get("focusPlaylistName", "");
        _breakName = settings.Get("breakPlaylistName", "");
    }

    /// <summary>
    /// Read from settings on every access, so Mark and the Set commands always compare against the
    /// stored value.
    /// </summary>
    public string? FocusUri => _settings.Get<string?>("focusPlaylist", null);
    public string? BreakUri => _settings.Get<string?>("breakPlaylist", null);

    /// <summary>
    /// Copies the client's connection state. On disconnect it empties all six collections, but on
    /// connect it loads nothing itself.
    /// </summary>
    public void SetConnected()
    {
        IsConnected = _client.IsConnected;
        IsPremium = _client.User?.Premium ?? false;
        UserText = _client.User is null ? "" : $"{_client.User.Name} · {(IsPremium ? "Premium" : "Free – Steuerung über Windows")}";
        if (!IsConnected)
        {
            SearchTracks.Clear();
            SearchPlaylists.Clear();
            Playlists.Clear();
            Recent.Clear();
            Queue.Clear();
            Devices.Clear();
        }
    }

    /// <summary>
    /// When disconnected it returns without touching Status or IsBusy. okStatus is shown only after
    /// the call completes. Premium and no-device errors get their own messages without logging. Any
    /// other exception is logged, and HTTP 429 gets the throttling text.
    /// </summary>
    internal async Task RunAsync(Func<Task> call, string? okStatus = null)
    {
        if (!_client.IsConnected) return;
        IsBusy = true;
        try { await call(); Status = okStatus ?? ""; }
        catch (SpotifyException e) when (e.PremiumRequired) { Status = "Steuern über Spotify braucht Premium – nutze die Windows-Mediensteuerung."; }
        catch (SpotifyException e) when (e.NoActiveDevice) { Status = "Kein aktives Gerät – Spotify auf einem Gerät öffnen oder unter „Geräte“ wählen."; }
        catch (Exception e)
        {
            _log.Warn("Spotify-Aufruf fehlgeschlagen", e);
            Status = e is SpotifyException { Status: 429 } ? "Spotify bremst gerade (zu viele Anfragen)." : "Spotify nicht erreichbar.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task Search() => string.IsNullOrWhiteSpace(SearchQuery) ? Task.CompletedTask : RunAsync(async () =>
    {
        // The lists are cleared only after the response arrives, so a failed search leaves the
        // previous results visible.
        var (tracks, playlists) = await _client.SearchAsync(SearchQuery.Trim(), default);
        SearchTracks.Clear();
        foreach (var t in tracks) SearchTracks.Add(new TrackItem(t));
        SearchPlaylists.Clear();
        foreach (var p in playlists) SearchPlaylists.Add(Mark(new PlaylistItem(p)));
    });

    [RelayCommand]
    public Task LoadLibrary() => RunAsync(async () =>
    {
        var playlists = await _client.GetMyPlaylistsAsync();
        Playlists.Clear();
        foreach (var p in playlists) Playlists.Add(Mark(new PlaylistItem(p)));

        var recent = await _client.GetRecentlyPlayedAsync();
        Recent.Clear();
        // Keeps the first entry per track id, then at most 12. If track A appears three times,
        // only its first entry is shown.
        foreach (var (track, context) in recent.DistinctBy(r => r.Track.Id).Take(12))
            Recent.Add(new TrackItem(track, context));
    });

    [RelayCommand]
    public Task LoadQueue() => RunAsync(async () =>
    {
        var upcoming = await _client.GetQueueAsync();
        Queue.Clear();
        // Positions are 1-based: the first upcoming track gets index 1.
        int pos = 1;
        foreach (var t in upcoming) Queue.Add(new TrackItem(t, index: pos++));
    });

    [RelayCommand]
    public async Task LoadDevices()
    {
        // Set only inside a successful call. This lets the no-device message replace the empty
        // status RunAsync sets, while a failed call keeps its error text.
        var none = false;
        await RunAsync(async () =>
        {
            var devices = await _client.GetDevicesAsync();
            Devices.Clear();
            // Descending on a bool puts the active device first.
            foreach (var d in devices.OrderByDescending(d => d.IsActive)) Devices.Add(new DeviceItem(d));
            none = Devices.Count == 0;
        });
        if (none) Status = "Kein Gerät gefunden – Spotify auf PC, Handy oder Lautsprecher öffnen.";
    }

    private PlaylistItem Mark(PlaylistItem p)
    {
        p.IsFocus = p.Playlist.Uri == FocusUri;
        p.IsBreak = p.Playlist.Uri == BreakUri;
        return p;
    }

    [RelayCommand]
    private Task PlayTrack(TrackItem? t) => t is null ? Task.CompletedTask : RunAsync(async () =>
    {
        // Inside a playlist or album context, playback starts that context at this track via the
        // offset. Otherwise only the single track is sent.
        if (t.ContextUri is { } ctx && (ctx.Contains(":playlist:") || ctx.Contains(":album:")))
            await _client.PlayAsync(ctx, offsetUri: t.Track.Uri);
        else
            await _client.PlayAsync(uris: new[] { t.Track.Uri });
        _playbackChanged();
    }, $"„{t.Name}“ läuft");

    [RelayCommand]
    private Task QueueTrack(TrackItem? t) => t is null ? Task.CompletedTask : RunAsync(async () =>
    {
        await _client.AddToQueueAsync(t.Track.Uri);
        await LoadQueue();
    }, $"„{t.Name}“ in der Warteschlange");

    [RelayCommand]
    private Task PlayPlaylist(PlaylistItem? p) => p is null ? Task.CompletedTask : RunAsync(async () =>
    {
        await _client.PlayAsync(p.Playlist.Uri);
        _playbackChanged();
    }, $"Playlist „{p.Name}“ läuft");

    [RelayCommand]
    private Task Transfer(DeviceItem? d) => d is null ? Task.CompletedTask : RunAsync(async () =>
    {
        await _client.TransferAsync(d.Device.Id, play: true);
        await Task.Delay(600);
        // Reloads the list so the active flag and ordering reflect the transfer.
        await LoadDevices();
        _playbackChanged();
    }, $"Wiedergabe auf „{d.Name}“");

    [RelayCommand]
    public Task ToggleLike() => CurrentTrackId is { Length: > 0 } id
        ? RunAsync(async () =>
        {
            if (IsLiked) await _client.RemoveTrackAsync(id);
            else await _client.SaveTrackAsync(id);
            IsLiked = !IsLiked;
        }, IsLiked ? "Aus Lieblingssongs entfernt" : "Zu Lieblingssongs hinzugefügt")
        : Task.CompletedTask;

    /// <summary>Prüft, ob der Titel schon bei „Lieblingssongs“ liegt (Herz färbt sich).</summary>
    public async Task RefreshLikedAsync(string? trackId)
    {
        // Stored even when disconnected, so a later ToggleLike targets this track.
        CurrentTrackId = trackId;
        if (string.IsNullOrEmpty(trackId) || !_client.IsConnected) { IsLiked = false; return; }
        try { IsLiked = await _client.IsSavedAsync(trackId); }
        catch { IsLiked = false; }
    }

    [RelayCommand]
    private void SetFocusPlaylist(PlaylistItem? p)
    {
        if (p is null) return;
        // Choosing the current focus playlist again clears it: settings get null and an empty
        // name. Otherwise exactly one URI is marked, in both own and search playlists, without any
        // network call.
        var already = p.Playlist.Uri == FocusUri;
        _settings.Set("focusPlaylist", already ? null : p.Playlist.Uri);
        _settings.Set("focusPlaylistName", already ? "" : p.Name);
        FocusName = already ? "" : p.Name;
        foreach (var x in Playlists.Concat(SearchPlaylists)) x.IsFocus = !already && x.Playlist.Uri == p.Playlist.Uri;
        Status = already ? "Fokus-Playlist entfernt" : $"„{p.Name}“ startet mit jeder Fokusphase";
    }

    [RelayCommand]
    private void SetBreakPlaylist(PlaylistItem? p)
    {
        if (p is null) return;
        // Same toggle logic as the focus playlist, using the break settings keys and IsBreak
        // marks.
        var already = p.Playlist.Uri == BreakUri;
        _settings.Set("breakPlaylist", already ? null : p.Playlist.Uri);
        _settings.Set("breakPlaylistName", already ? "" : p.Name);
        BreakName = already ? "" : p.Name;
        foreach (var x in Playlists.Concat(SearchPlaylists)) x.IsBreak = !already && x.Playlist.Uri == p.Playlist.Uri;
        Status = already ? "Pausen-Playlist entfernt" : $"„{p.Name}“ läuft in den Pausen";
    }
}
