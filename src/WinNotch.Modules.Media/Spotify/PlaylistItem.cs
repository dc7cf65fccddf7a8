/*
 * Wraps a library playlist for a list row, exposing its name, image and a track-count detail line,
 * plus two bindable flags that are set from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.Media.Spotify;

/// <summary>Library playlist row; IsFocus/IsBreak mark its Focus/Break state.</summary>
public sealed partial class PlaylistItem : ObservableObject
{
    public PlaylistItem(SpotifyPlaylist playlist) => Playlist = playlist;

    public SpotifyPlaylist Playlist { get; }

    public string Name => Playlist.Name;
    public string? ImageUrl => Playlist.ImageUrl;
    /// <summary>
    /// With a null or empty owner, 12 tracks gives "12 Titel"; otherwise the owner and a middle dot
    /// come first.
    /// </summary>
    public string Detail => string.IsNullOrEmpty(Playlist.Owner)
        ? $"{Playlist.Tracks} Titel"
        : $"{Playlist.Owner} · {Playlist.Tracks} Titel";
    /// <summary>
    /// The toolkit's source generator turns these fields into notifying IsFocus and IsBreak
    /// properties, which requires the class to be partial.
    /// </summary>
    [ObservableProperty] private bool isFocus;
    [ObservableProperty] private bool isBreak;
}
