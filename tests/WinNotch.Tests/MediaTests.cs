/*
 * Checks the Spotify module without a live connection. It covers the static SpotifyClient parsers
 * that turn Web API JSON into tracks, devices and playlists, and the row types built on them. It
 * also covers the flags SpotifyException derives from a status and message, and the focus and
 * break playlist toggles of SpotifyViewModel. The view model gets an in-memory settings store, a
 * logger that discards everything, and a client built from a function returning an empty string.
 * Assertions read the settings dictionary directly to see what was saved.
 */
using System.Text.Json;
using WinNotch.Core;
using WinNotch.Modules.Media.Spotify;
using Xunit;

namespace WinNotch.Tests;

public class MediaTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Set values land in a dictionary the tests can inspect. SaveData and LoadData do nothing, so
    /// data never persists and always loads as default.
    /// </summary>
    private sealed class MemorySettings : IModuleSettings
    {
        public readonly Dictionary<string, object?> Values = new();
        /// <summary>
        /// The stored object is cast back to T, so a value must be read with the same type it was
        /// stored with.
        /// </summary>
        public T? Get<T>(string key, T? defaultValue = default) => Values.TryGetValue(key, out var v) ? (T?)v : defaultValue;
        public void Set<T>(string key, T value) => Values[key] = value;
        public void SaveData<T>(string key, T value) { }
        public T? LoadData<T>(string key) => default;
    }

    private sealed class NullLogger : ILogger
    {
        public void Info(string message) { }
        public void Warn(string message, Exception? ex = null) { }
        public void Error(string message, Exception? ex = null) { }
    }

    // MARK: - Parser

    [Fact]
    public void ParseTrack_ReadsFieldsAndJoinsArtists()
    {
        var t = SpotifyClient.ParseTrack(Json("""
            { "id": "t1", "uri": "spotify:track:t1", "name": "Song", "duration_ms": 187000,
              "artists": [ { "name": "A" }, { "name": "B" } ],
              "album": { "name": "Album", "images": [ { "url": "big", "width": 640 }, { "url": "small", "width": 64 } ] } }
            """));
        // The artists are joined with a comma and a space, duration_ms 187,000 becomes 187 s, and
        // of the two album images the 64-wide one is chosen.
        Assert.Equal(new SpotifyTrack("t1", "spotify:track:t1", "Song", "A, B", "Album", "small", TimeSpan.FromSeconds(187)), t);
    }

    [Fact]
    public void ParseTrack_EpisodeUsesShowAndOwnImages()
    {
        var t = SpotifyClient.ParseTrack(Json("""
            { "name": "Folge 1", "show": { "name": "Podcast" }, "images": [ { "url": "ep", "width": 300 } ] }
            """));
        // An episode has no artists or album, so the show name stands in as artist, the album is
        // empty and the episode's own images are used.
        Assert.Equal("Podcast", t.Artist);
        Assert.Equal("", t.Album);
        Assert.Equal("ep", t.AlbumImageUrl);
        // Ohne id und Dauer: "" und 0.
        Assert.Equal("", t.Id);
        Assert.Equal(TimeSpan.Zero, t.Duration);
    }

    [Theory]
    // Das schmalste Bild ab der Mindestbreite.
    [InlineData("""[ { "url": "a", "width": 640 }, { "url": "b", "width": 300 }, { "url": "c", "width": 64 } ]""", 280, "b")]
    // Keins breit genug: das erste.
    [InlineData("""[ { "url": "a", "width": 50 }, { "url": "b", "width": 40 } ]""", 60, "a")]
    // Fehlende Breite zählt als 300.
    [InlineData("""[ { "url": "a", "width": 640 }, { "url": "b" } ]""", 280, "b")]
    [InlineData("[]", 60, null)]
    public void ParseTrackSized_PicksImage(string images, int min, string? expected)
    {
        // The $$ raw string marks interpolation with doubled braces, so the JSON's single braces
        // stay literal. For example, with 280 as the minimum, widths 640, 300 and 64 give 300, the
        // narrowest that is wide enough.
        var t = SpotifyClient.ParseTrackSized(Json($$"""{ "album": { "images": {{images}} } }"""), min);
        Assert.Equal(expected, t.AlbumImageUrl);
    }

    [Theory]
    [InlineData("""{ "id": "d", "name": "PC", "type": "Computer", "is_active": true, "volume_percent": 40 }""", 40)]
    [InlineData("""{ "id": "d", "name": "PC", "type": "Computer", "is_active": true, "volume_percent": null }""", null)]
    [InlineData("""{ "id": "d", "name": "PC", "type": "Computer", "is_active": true }""", null)]
    public void ParseDevice_VolumeOnlyWhenNumber(string json, int? volume)
    {
        // The volume is taken only when volume_percent is a JSON number; null and a missing field
        // both give null.
        Assert.Equal(new SpotifyDevice("d", "PC", "Computer", true, volume), SpotifyClient.ParseDevice(Json(json)));
    }

    [Theory]
    [InlineData("""{ "id": "p", "uri": "u", "name": "Mix", "owner": { "display_name": "Ana" }, "tracks": { "total": 12 } }""", "Ana", 12)]
    [InlineData("""{ "id": "p", "uri": "u", "name": "Mix", "owner": { "display_name": null } }""", "", 0)]
    public void ParsePlaylist_OwnerAndTrackCount(string json, string owner, int tracks)
    {
        // A null owner name becomes empty and a missing tracks object gives a count of 0, while
        // the fifth field is null in both cases.
        Assert.Equal(new SpotifyPlaylist("p", "u", "Mix", owner, null, tracks), SpotifyClient.ParsePlaylist(Json(json)));
    }

    // MARK: - Zeilen

    [Theory]
    [InlineData(187, "3:07")]
    [InlineData(3599, "59:59")]
    [InlineData(3725, "1:02:05")]
    public void TrackItem_Duration(int seconds, string expected)
    {
        // Durations under an hour print as m:ss and longer ones as h:mm:ss, so 3725 s is 1 h 2 min
        // 5 s, 1:02:05.
        var item = new TrackItem(new SpotifyTrack("i", "u", "n", "a", null, null, TimeSpan.FromSeconds(seconds)));
        Assert.Equal(expected, item.Duration);
    }

    [Theory]
    [InlineData("SPEAKER", 40, "\uE7F5", "Lautsprecher · 40 %")]
    [InlineData("tv", null, "\uE7F4", "Fernseher")]
    [InlineData("Automobile", null, "\uE7F8", "Automobile")]
    public void DeviceItem_GlyphAndKind(string type, int? volume, string glyph, string kind)
    {
        // The device type is matched regardless of case, as SPEAKER and tv show. Known types get a
        // German label, with " · 40 %" appended when the volume is known. A type without a label
        // here shows its raw name.
        var item = new DeviceItem(new SpotifyDevice("d", "n", type, false, volume));
        Assert.Equal(glyph, item.Glyph);
        Assert.Equal(kind, item.Kind);
    }

    [Theory]
    [InlineData("Ana", "Ana · 12 Titel")]
    [InlineData("", "12 Titel")]
    public void PlaylistItem_Detail(string owner, string expected)
    {
        // Both the owner and the separator are left out when the owner is empty.
        Assert.Equal(expected, new PlaylistItem(new SpotifyPlaylist("p", "u", "Mix", owner, null, 12)).Detail);
    }

    [Theory]
    [InlineData(403, "Premium required", true, false, false)]
    [InlineData(403, "Active premium subscription required for the owner of the app.", true, false, true)]
    [InlineData(404, "No active device", false, true, false)]
    public void SpotifyException_Flags(int status, string message, bool premium, bool noDevice, bool owner)
    {
        // The status and the message together set the flags. 403 marks premium required, and the
        // app-owner flag also needs the longer owner message. 404 with the device message marks no
        // active device.
        var e = new SpotifyException(status, message);
        Assert.Equal((premium, noDevice, owner), (e.PremiumRequired, e.NoActiveDevice, e.AppOwnerPremiumRequired));
    }

    // MARK: - Fokus-/Pausen-Playlist

    private static (SpotifyViewModel Vm, MemorySettings Settings) NewViewModel()
    {
        var settings = new MemorySettings();
        var vm = new SpotifyViewModel(new SpotifyClient(() => ""), settings, new NullLogger(), () => { });
        return (vm, settings);
    }

    private static PlaylistItem Item(string uri, string name) => new(new SpotifyPlaylist(uri, uri, name, "", null, 1));

    [Fact]
    public void SetFocusPlaylist_TogglesSettingsFlagsAndStatus()
    {
        var (vm, settings) = NewViewModel();
        var mix = Item("spotify:playlist:mix", "Mix");
        // A second PlaylistItem with the same URI, in the search results, must be marked too,
        // because marking follows the URI and not the object.
        var sameInSearch = Item("spotify:playlist:mix", "Mix");
        var other = Item("spotify:playlist:other", "Other");
        vm.Playlists.Add(mix);
        vm.Playlists.Add(other);
        vm.SearchPlaylists.Add(sameInSearch);

        // Choosing a playlist stores its name in settings under focusPlaylistName and sets a
        // German status line.
        vm.SetFocusPlaylistCommand.Execute(mix);
        Assert.Equal("spotify:playlist:mix", vm.FocusUri);
        Assert.Equal("Mix", settings.Values["focusPlaylistName"]);
        Assert.Equal("Mix", vm.FocusName);
        Assert.True(mix.IsFocus && sameInSearch.IsFocus);
        Assert.False(other.IsFocus);
        Assert.Equal("„Mix“ startet mit jeder Fokusphase", vm.Status);

        // Eine andere Playlist übernimmt die Markierung.
        vm.SetFocusPlaylistCommand.Execute(other);
        Assert.True(other.IsFocus);
        Assert.False(mix.IsFocus || sameInSearch.IsFocus);

        // Nochmals dieselbe: entfernt.
        vm.SetFocusPlaylistCommand.Execute(other);
        Assert.Null(vm.FocusUri);
        Assert.Equal("", vm.FocusName);
        Assert.False(other.IsFocus);
        Assert.Equal("Fokus-Playlist entfernt", vm.Status);
    }

    [Fact]
    public void SetBreakPlaylist_TogglesIndependentlyOfFocus()
    {
        var (vm, settings) = NewViewModel();
        var mix = Item("spotify:playlist:mix", "Mix");
        vm.Playlists.Add(mix);
        vm.SetFocusPlaylistCommand.Execute(mix);

        // Break and focus are separate marks, so one playlist can hold both. Clearing the break
        // later leaves the focus mark set.
        vm.SetBreakPlaylistCommand.Execute(mix);
        Assert.Equal("spotify:playlist:mix", vm.BreakUri);
        Assert.Equal("Mix", settings.Values["breakPlaylistName"]);
        Assert.True(mix.IsBreak && mix.IsFocus);
        Assert.Equal("„Mix“ läuft in den Pausen", vm.Status);

        vm.SetBreakPlaylistCommand.Execute(mix);
        Assert.Null(vm.BreakUri);
        Assert.Equal("", vm.BreakName);
        Assert.False(mix.IsBreak);
        Assert.True(mix.IsFocus);
        Assert.Equal("Pausen-Playlist entfernt", vm.Status);
    }

    [Fact]
    public void SetConnected_WhenDisconnectedClearsLists()
    {
        var (vm, _) = NewViewModel();
        vm.Playlists.Add(Item("u", "n"));
        vm.Devices.Add(new DeviceItem(new SpotifyDevice("d", "n", "tv", true, null)));
        // With this client SetConnected ends up disconnected and empties both the playlists and
        // the devices.
        vm.SetConnected();
        Assert.False(vm.IsConnected);
        Assert.Empty(vm.Playlists);
        Assert.Empty(vm.Devices);
    }

    [Fact]
    public async Task RefreshLiked_WhenDisconnectedKeepsTrackId()
    {
        var (vm, _) = NewViewModel();
        vm.IsLiked = true;
        // While disconnected, the track id is still recorded but IsLiked is reset to false.
        await vm.RefreshLikedAsync("t1");
        Assert.Equal("t1", vm.CurrentTrackId);
        Assert.False(vm.IsLiked);
    }
}
