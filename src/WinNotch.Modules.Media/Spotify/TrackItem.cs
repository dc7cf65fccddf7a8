/*
 * Wraps a track with an optional context URI and index for a list row, passing through its name,
 * artists and image and formatting its duration.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.Media.Spotify;

/// <summary>Track row in the Recently-Played / Queue list — carries its context for precise actions.</summary>
public sealed class TrackItem : ObservableObject
{
    /// <summary>
    /// Rows with no playback context keep the defaults of a null context and index 0.
    /// </summary>
    public TrackItem(SpotifyTrack track, string? contextUri = null, int index = 0)
    {
        Track = track;
        ContextUri = contextUri;
        Index = index;
    }

    public SpotifyTrack Track { get; }
    public string? ContextUri { get; }
    public int Index { get; }

    public string Name => Track.Name;
    public string Artists => Track.Artist;
    public string? ImageUrl => Track.AlbumImageUrl;
    /// <summary>
    /// Durations of an hour or more use h:mm:ss, as in 1:02:05; shorter ones use whole minutes and
    /// zero-padded seconds, so 3 min 7 s gives "3:07".
    /// </summary>
    public string Duration => Track.Duration.TotalHours >= 1
        ? Track.Duration.ToString(@"h\:mm\:ss")
        : $"{(int)Track.Duration.TotalMinutes}:{Track.Duration.Seconds:00}";
}
