/*
 * Immutable records describing Spotify tracks, devices, playback state, the user, playlists and
 * auth tokens; as records they compare by value, so two instances with equal fields are equal.
 */
using System;

namespace WinNotch.Modules.Media.Spotify;

public sealed record SpotifyTrack(
    string Id,
    string Uri,
    string Name,
    string Artist,
    string? Album,
    string? AlbumImageUrl,
    TimeSpan Duration
);

public sealed record SpotifyDevice(
    string Id,
    string Name,
    string? Type,
    bool IsActive,
    int? Volume
);

/// <summary>
/// Track and Device are nullable, so a playback snapshot may have no current track or device;
/// Repeat is kept as a raw string.
/// </summary>
public sealed record SpotifyPlayback(
    bool IsPlaying,
    SpotifyTrack? Track,
    TimeSpan Progress,
    SpotifyDevice? Device,
    bool Shuffle,
    string Repeat,
    string? ContextUri
);

public sealed record SpotifyUser(string Name, bool Premium);

public sealed record SpotifyPlaylist(string Id, string Uri, string Name, string Owner, string? ImageUrl, int Tracks);

/// <summary>
/// ExpiresUtc lies a little before the real expiry, so the token is renewed in time.
/// </summary>
public sealed record SpotifyTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresUtc);
