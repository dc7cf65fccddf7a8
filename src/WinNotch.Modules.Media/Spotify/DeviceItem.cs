/*
 * Wraps a Spotify Connect device for the picker and, on every read, derives its name, active flag,
 * a glyph and a kind label with an optional volume suffix from the wrapped record.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.Media.Spotify;

/// <summary>Spotify Connect device — glyph + kind summary for the notch picker.</summary>
public sealed class DeviceItem : ObservableObject
{
    public DeviceItem(SpotifyDevice device) => Device = device;

    public SpotifyDevice Device { get; }

    public string Name => Device.Name;
    public bool IsActive => Device.IsActive;
    /// <summary>
    /// Type is lowercased before matching, and any type not listed, including "computer", gets the
    /// fallback glyph.
    /// </summary>
    public string Glyph => Device.Type.ToLowerInvariant() switch
    {
        "smartphone" => "\uE8EA",
        "speaker" or "avr" or "stb" => "\uE7F5",
        "tablet" => "\uE70A",
        "tv" or "castvideo" => "\uE7F4",
        _ => "\uE7F8",
    };
    /// <summary>
    /// Unlisted types such as "avr" show the raw Type; a volume of 40 on a computer gives "Computer
    /// · 40 %", and with no volume nothing is appended.
    /// </summary>
    public string Kind => (Device.Type.ToLowerInvariant() switch
    {
        "computer" => "Computer",
        "smartphone" => "Smartphone",
        "speaker" => "Lautsprecher",
        "tv" => "Fernseher",
        "tablet" => "Tablet",
        _ => Device.Type,
    }) + (Device.Volume is { } v ? $" · {v} %" : "");
}
