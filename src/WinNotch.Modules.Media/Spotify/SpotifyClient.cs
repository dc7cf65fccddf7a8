/*
 * Wraps the Spotify Web API for one signed-in user: it signs in or restores a session, keeps the
 * access token fresh, and turns JSON replies into track, playlist, device and playback records.
 * Every request goes through SendAsync, which gets a bearer token from AccessTokenAsync, retries
 * once after a 401, and turns error bodies into SpotifyException. The refresh token is the only
 * thing written to disk, encrypted with DPAPI for the current Windows user. The shared state is
 * _tokens and User: ConnectAsync or TryRestoreAsync must succeed before any read or write, or
 * AccessTokenAsync throws a 401 SpotifyException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Security.Cryptography;
using WinNotch.Core;

namespace WinNotch.Modules.Media.Spotify;

/// <summary>
/// Client-only Spotify Web-API-Client (Controller + Browse). Hält den Refresh-Token
/// DPAPI-geschützt im <see cref="AppPaths.DataDir"/>; liefert <see cref="SpotifyUser.Premium"/>
/// aus dem Profil (benötigt user-read-private). Alle Aufrufe sind cancellable und fehlertolerant
/// (401 → einmal nach Refresh wiederholen).
/// </summary>
public sealed class SpotifyClient
{
    /// <summary>
    /// Extra DPAPI entropy: Save and Load must use the same bytes, and changing them makes existing
    /// token files unreadable, so Load returns null and the user has to sign in again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WinNotch.Spotify.v1");
    private const string Api = "https://api.spotify.com/v1/";

    /// <summary>
    /// Read again on every login and refresh, so a changed client id takes effect without
    /// rebuilding the client.
    /// </summary>
    private readonly Func<string> _clientId;
    /// <summary>
    /// A timeout surfaces as a cancellation exception rather than a SpotifyException, so
    /// TryRestoreAsync lets it through and keeps the stored token.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Null means disconnected; it is replaced whole on every refresh, and SendAsync may overwrite
    /// it with an expired copy to force a refresh.
    /// </summary>
    private SpotifyTokens? _tokens;
    /// <summary>
    /// Single permit, so concurrent callers with an expired token trigger only one refresh.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public SpotifyClient(Func<string> clientId) => _clientId = clientId;

    public static string TokenFile => Path.Combine(AppPaths.DataDir, "spotify.token");
    public bool IsConnected => _tokens is not null;
    public SpotifyUser? User { get; private set; }
    /// <summary>Diagnose-Hook (nur intern, nie UI).</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>
    /// The callback installs the new tokens first because GetMeAsync needs them; if the profile
    /// call fails, both fields are reset and the error propagates, so the refresh token is not
    /// saved.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        var tokens = await SpotifyAuth.LoginAsync(_clientId(), ct, null, async t =>
        {
            _tokens = t;
            try
            {
                User = await GetMeAsync(ct);
            }
            catch
            {
                _tokens = null;
                User = null;
                throw;
            }
        });
        // Saved only after LoginAsync returns, so a failed login leaves any earlier token file
        // untouched.
        Save(tokens.RefreshToken);
    }

    public async Task<bool> TryRestoreAsync(CancellationToken ct)
    {
        var refresh = Load();
        // With no stored token or an empty client id there is nothing to refresh, so it reports
        // not connected without touching the network.
        if (refresh is null || string.IsNullOrWhiteSpace(_clientId())) return false;
        try
        {
            _tokens = await SpotifyAuth.RefreshAsync(_clientId(), refresh, ct);
            // Rewritten only when Spotify rotated the refresh token, avoiding a needless disk
            // write.
            if (_tokens.RefreshToken != refresh) Save(_tokens.RefreshToken);
            User = await GetMeAsync(ct);
            return true;
        }
        catch (SpotifyException ex) when (ex.Status is 400 or 401 || ex.AppOwnerPremiumRequired)
        {
            // Widerrufener/ungültiger Grant bzw. Besitzer kein Premium → weg damit (Neuanmeldung).
            Disconnect();
            return false;
        }
        // Transienter Fehler (kein Netz/Timeout/5xx): Rohtoken BEIBEHALTEN, sonst würde das nächste
        // App-/Sleep-Aufwachen zwangs-getrennt.
    }

    public void Disconnect()
    {
        _tokens = null;
        User = null;
        // A missing file or a failed delete is ignored; the in-memory state is cleared either way.
        try { File.Delete(TokenFile); } catch { /* best effort */ }
    }

    private static void Save(string refreshToken)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(TokenFile, protectedBytes);
    }

    private static string? Load()
    {
        try
        {
            if (!File.Exists(TokenFile)) return null;
            // Any read or decrypt failure, for example a file written by another Windows user,
            // makes Load return null, which callers treat as no saved session.
            var unprotected = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
        catch { return null; }
    }

    private async Task<string> AccessTokenAsync(CancellationToken ct)
    {
        // Throwing status 401 lets callers handle "not connected" the same way as an expired
        // grant.
        var tokens = _tokens ?? throw new SpotifyException(401, "Nicht mit Spotify verbunden.");
        if (tokens.ExpiresUtc > DateTimeOffset.UtcNow) return tokens.AccessToken;
        // Fast path above returns without locking; only an expired token waits here.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate: if another caller refreshed while this one waited,
            // its token is reused instead of refreshing twice.
            if (_tokens is { } current && current.ExpiresUtc > DateTimeOffset.UtcNow) return current.AccessToken;
            // The refresh token comes from the snapshot taken before waiting, and the new token
            // set is persisted on every refresh.
            _tokens = await SpotifyAuth.RefreshAsync(_clientId(), tokens.RefreshToken, ct);
            Save(_tokens.RefreshToken);
            return _tokens.AccessToken;
        }
        finally { _refreshGate.Release(); }
    }

    private async Task<JsonDocument?> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default, bool retried = false)
    {
        using var req = new HttpRequestMessage(method, Api + path);
        // Fetching the token here may refresh it, so every request, including the retry, carries a
        // current token.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync(ct));
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        else if (method != HttpMethod.Get && method != HttpMethod.Delete) req.Content = new StringContent("", Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, ct);
        if (method != HttpMethod.Get && path.StartsWith("me/player"))
            Trace?.Invoke($"Spotify-Befehl {method} {path}{(body is not null ? " " + JsonSerializer.Serialize(body) : "")} → {(int)resp.StatusCode}");
        // One retry only: the token is marked expired so the recursive call goes through
        // AccessTokenAsync and refreshes, and retried: true stops a second loop if the new token
        // is also rejected.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && !retried && _tokens is not null)
        {
            _tokens = _tokens with { ExpiresUtc = DateTimeOffset.MinValue };
            return await SendAsync(method, path, body, ct, retried: true);
        }
        // Most player writes answer 204, so null here is the normal result, not an error.
        if (resp.StatusCode == HttpStatusCode.NoContent) return null;
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = text;
            try
            {
                using var err = JsonDocument.Parse(text);
                // Spotify errors look like {"error":{"status":..,"message":..,"reason":..}}; for
                // example message "Player command failed" with reason "NO_ACTIVE_DEVICE" becomes
                // "Player command failed (NO_ACTIVE_DEVICE)" with status 404.
                if (err.RootElement.TryGetProperty("error", out var obj) && obj.ValueKind == JsonValueKind.Object)
                {
                    var reason = obj.TryGetProperty("reason", out var r) ? r.GetString() : null;
                    msg = (obj.TryGetProperty("message", out var m) ? m.GetString() : text)
                          + (reason is not null ? " (" + reason + ")" : "");
                    // These throws are not JsonException, so they escape the catch below and
                    // override the HTTP status.
                    if (reason == "PREMIUM_REQUIRED") throw new SpotifyException(403, msg);   // → Benutzer-Status
                    if (reason == "NO_ACTIVE_DEVICE") throw new SpotifyException(404, msg);   // → früherer "no device"-Pfad
                }
            }
            catch (JsonException) { /* kein JSON-Fehlerobjekt */ }
            // Reached for non-JSON error bodies too, where the raw text becomes the message.
            throw new SpotifyException((int)resp.StatusCode, msg);
        }
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A 2xx body that is not valid JSON yields null instead of an exception.
        try { return JsonDocument.Parse(text); } catch (JsonException) { return null; } // leere 2xx (z. B. Seek)
    }

    /// <summary>
    /// Percent-encodes values placed in query strings, so spaces and colons in queries or URIs stay
    /// intact.
    /// </summary>
    private static string Q(string s) => Uri.EscapeDataString(s);

    // MARK: - Reads

    public async Task<SpotifyUser> GetMeAsync(CancellationToken ct = default)
    {
        using var doc = (await SendAsync(HttpMethod.Get, "me", ct: ct))!;
        var root = doc.RootElement;
        var name = root.TryGetProperty("display_name", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString()! : root.GetProperty("id").GetString()!;
        var product = root.TryGetProperty("product", out var p) ? p.GetString() : null;
        // Premium only when product is exactly "premium"; a missing field counts as not premium.
        return new SpotifyUser(name, product is "premium");
    }

    /// <summary>null = Spotify ist gerade an keinem Gerät aktiv (204).</summary>
    public async Task<SpotifyPlayback?> GetPlaybackAsync(CancellationToken ct = default)
    {
        // additional_types=episode lets podcast episodes come back as the item; a 204 reply gives
        // null.
        using var doc = await SendAsync(HttpMethod.Get, "me/player?additional_types=episode", ct: ct);
        if (doc is null) return null;
        var root = doc.RootElement;
        var item = root.TryGetProperty("item", out var it) && it.ValueKind == JsonValueKind.Object
            ? ParseTrackSized(it, 280) : null; // volles Artwork für die FullControls
        var device = root.TryGetProperty("device", out var dv) && dv.ValueKind == JsonValueKind.Object ? ParseDevice(dv) : null;
        string? context = null;
        if (root.TryGetProperty("context", out var ctx) && ctx.ValueKind == JsonValueKind.Object && ctx.TryGetProperty("uri", out var cu))
            context = cu.GetString();
        var isPlaying = root.TryGetProperty("is_playing", out var ip) && ip.GetBoolean();
        // Missing or null progress becomes zero.
        var progress = TimeSpan.FromMilliseconds(root.TryGetProperty("progress_ms", out var pm) && pm.ValueKind == JsonValueKind.Number ? pm.GetInt64() : 0);
        var shuffle = root.TryGetProperty("shuffle_state", out var sh) && sh.ValueKind == JsonValueKind.True;
        // Absent repeat_state, or a null value, becomes "off".
        var repeat = root.TryGetProperty("repeat_state", out var rr) ? rr.GetString() ?? "off" : "off";
        return new SpotifyPlayback(isPlaying, item, progress, device, shuffle, repeat, context);
    }

    public async Task<IReadOnlyList<SpotifyDevice>> GetDevicesAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "me/player/devices", ct: ct);
        // A bodiless reply yields an empty list.
        return doc?.RootElement.GetProperty("devices").EnumerateArray().Select(ParseDevice).ToList() ?? new();
    }

    public async Task<(IReadOnlyList<SpotifyTrack> Tracks, IReadOnlyList<SpotifyPlaylist> Playlists)> SearchAsync(string query, CancellationToken ct = default)
    {
        // kleines limit (weniger Daten, weniger 429)
        using var doc = await SendAsync(HttpMethod.Get, "search?type=track,playlist&limit=8&q=" + Q(query), ct: ct);
        // Assumes search always returns a body; a 204 would fail here.
        var root = doc!.RootElement;
        var tracks = root.TryGetProperty("tracks", out var t) ? Items(t).Select(ParseTrack).ToList() : new List<SpotifyTrack>();
        var playlists = root.TryGetProperty("playlists", out var p) ? Items(p).Select(ParsePlaylist).ToList() : new List<SpotifyPlaylist>();
        return (tracks, playlists);
    }

    public async Task<IReadOnlyList<SpotifyPlaylist>> GetMyPlaylistsAsync(CancellationToken ct = default)
    {
        using var doc = (await SendAsync(HttpMethod.Get, "me/playlists?limit=40", ct: ct))!;
        return Items(doc.RootElement).Select(ParsePlaylist).ToList();
    }

    public async Task<IReadOnlyList<(SpotifyTrack Track, string? ContextUri)>> GetRecentlyPlayedAsync(CancellationToken ct = default)
    {
        // Each history entry wraps the track; its context is optional and kept as null when
        // absent.
        using var doc = (await SendAsync(HttpMethod.Get, "me/player/recently-played?limit=20", ct: ct))!;
        return Items(doc.RootElement).Select(i =>
        {
            var ctx = i.TryGetProperty("context", out var c) && c.ValueKind == JsonValueKind.Object
                ? c.GetProperty("uri").GetString() : null;
            return (ParseTrack(i.GetProperty("track")), ctx);
        }).ToList();
    }

    public async Task<IReadOnlyList<SpotifyTrack>> GetQueueAsync(CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "me/player/queue", ct: ct);
        if (doc is null || !doc.RootElement.TryGetProperty("queue", out var q)) return Array.Empty<SpotifyTrack>();
        // Non-object entries are skipped and at most 12 tracks are kept.
        return q.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object).Select(ParseTrack).Take(12).ToList();
    }

    public async Task<bool> IsSavedAsync(string trackId, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get, "me/tracks/contains?ids=" + Q(trackId), ct: ct);
        // Spotify answers with a boolean array, one per id; an empty array or no body gives false.
        return doc?.RootElement.EnumerateArray().FirstOrDefault().ValueKind == JsonValueKind.True;
    }

    // MARK: - Writes (alle 204)

    public Task PlayAsync(string? contextUri = null, IEnumerable<string>? uris = null, string? deviceId = null,
        string? offsetUri = null, CancellationToken ct = default)
    {
        // An offset is sent only for playlist and album contexts; for other contexts offsetUri is
        // dropped. With no context and no uris the body is null, so playback resumes.
        var body = contextUri is not null
            ? (offsetUri is not null && (contextUri.Contains(":playlist:") || contextUri.Contains(":album:")) ? new { context_uri = contextUri, offset = new { uri = offsetUri } } : (object)new { context_uri = contextUri })
            : (uris is not null ? new { uris = uris.ToArray() } : null);
        return SendAsync(HttpMethod.Put, "me/player/play" + (deviceId is not null ? "?device_id=" + Q(deviceId) : ""), body, ct);
    }
    public Task PauseAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Put, "me/player/pause", ct: ct);
    public Task NextAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Post, "me/player/next", ct: ct);
    public Task PreviousAsync(CancellationToken ct = default) => SendAsync(HttpMethod.Post, "me/player/previous", ct: ct);
    /// <summary>
    /// The cast truncates fractions, so 1500.9 ms is sent as 1500.
    /// </summary>
    public Task SeekAsync(TimeSpan position, CancellationToken ct = default) => SendAsync(HttpMethod.Put, $"me/player/seek?position_ms={(long)position.TotalMilliseconds}", ct: ct);
    /// <summary>
    /// Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0.
    /// </summary>
    public Task SetVolumeAsync(int percent, CancellationToken ct = default) => SendAsync(HttpMethod.Put, $"me/player/volume?volume_percent={Math.Clamp(percent, 0, 100)}", ct: ct);
    public Task SetShuffleAsync(bool on, CancellationToken ct = default) => SendAsync(HttpMethod.Put, "me/player/shuffle?state=" + (on ? "true" : "false"), ct: ct);
    /// <summary>
    /// The state string is passed through unescaped and unchecked.
    /// </summary>
    public Task SetRepeatAsync(string state, CancellationToken ct = default) => SendAsync(HttpMethod.Put, "me/player/repeat?state=" + state, ct: ct);
    public Task AddToQueueAsync(string uri, CancellationToken ct = default) => SendAsync(HttpMethod.Post, "me/player/queue?uri=" + Q(uri), ct: ct);
    /// <summary>
    /// Sends the device list and play flag as a JSON body.
    /// </summary>
    public Task TransferAsync(string deviceId, bool play, CancellationToken ct = default) => SendAsync(HttpMethod.Put, "me/player", new { device_ids = new[] { deviceId }, play }, ct);
    public Task SaveTrackAsync(string id, CancellationToken ct = default) => SendAsync(HttpMethod.Put, "me/tracks?ids=" + Q(id), ct: ct);
    public Task RemoveTrackAsync(string id, CancellationToken ct = default) => SendAsync(HttpMethod.Delete, "me/tracks?ids=" + Q(id), ct: ct);

    // MARK: - Parsing

    private static IEnumerable<JsonElement> Items(JsonElement page) =>
        page.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array
            ? it.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object)
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// 60 px is the image threshold used for list rows.
    /// </summary>
    internal static SpotifyTrack ParseTrack(JsonElement t) => ParseTrackSized(t, 60);

    internal static SpotifyTrack ParseTrackSized(JsonElement t, int minImage)
    {
        string artist;
        // Multiple artists are joined, so ["A","B"] becomes "A, B"; episodes have no artists and
        // use the show name.
        if (t.TryGetProperty("artists", out var artists) && artists.ValueKind == JsonValueKind.Array)
            artist = string.Join(", ", artists.EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        else if (t.TryGetProperty("show", out var show) && show.ValueKind == JsonValueKind.Object) // Podcast-Episode
            artist = show.GetProperty("name").GetString() ?? "";
        else
            artist = "";
        string album = "";
        string? art = null;
        if (t.TryGetProperty("album", out var albumEl) && albumEl.ValueKind == JsonValueKind.Object)
        {
            album = albumEl.TryGetProperty("name", out var an) ? an.GetString() ?? "" : "";
            // Album art is preferred; episodes and items without album images fall back to the
            // item's own images.
            art = Image(albumEl, minImage);
        }
        art ??= Image(t, minImage);
        return new SpotifyTrack(
            t.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString()! : "",
            t.TryGetProperty("uri", out var u) ? u.GetString() ?? "" : "",
            t.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", artist, album, art,
            TimeSpan.FromMilliseconds(t.TryGetProperty("duration_ms", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt64() : 0));
    }

    internal static SpotifyPlaylist ParsePlaylist(JsonElement p)
    {
        // Empty owner when owner or its display_name is missing.
        var owner = p.TryGetProperty("owner", out var ow) && ow.ValueKind == JsonValueKind.Object && ow.TryGetProperty("display_name", out var on)
            ? on.GetString() ?? "" : "";
        // Unlike most fields, id and uri are read with GetProperty, so a playlist without them
        // throws.
        return new SpotifyPlaylist(p.GetProperty("id").GetString() ?? "", p.GetProperty("uri").GetString() ?? "",
            p.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", owner, Image(p, 60),
            p.TryGetProperty("tracks", out var tr) && tr.ValueKind == JsonValueKind.Object && tr.TryGetProperty("total", out var tot) ? tot.GetInt32() : 0);
    }

    internal static SpotifyDevice ParseDevice(JsonElement d) => new(
        d.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
        d.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
        d.TryGetProperty("type", out var ty) ? ty.GetString() ?? "" : "",
        d.TryGetProperty("is_active", out var a) && a.GetBoolean(),
        d.TryGetProperty("volume_percent", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null);

    /// <summary>Bestes Bild ≥ min Breite, sonst das breiteste; null wenn keins.</summary>
    private static string? Image(JsonElement e, int min)
    {
        // No images array means no artwork.
        if (!e.TryGetProperty("images", out var images) || images.ValueKind != JsonValueKind.Array) return null;
        var all = images.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object)
            .Select(i => (url: i.GetProperty("url").GetString()!, w: i.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : 300)).ToList();
        if (all.Count == 0) return null;
        // Picks the narrowest image at least min wide; with widths 640, 300, 64, min 60 gives 64
        // and min 280 gives 300. If none qualifies (min 700), the default tuple has a null url and
        // the first listed image is used.
        return all.Where(i => i.w >= min).OrderBy(i => i.w).FirstOrDefault().url ?? all[0].url;
    }
}
