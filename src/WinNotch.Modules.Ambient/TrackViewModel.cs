/*
 * Wraps one audio track for a bound list row. Setting Volume pushes a clamped target to the track,
 * updates the on/off flag, remembers the last volume above the silence threshold, and then calls
 * the callback passed in.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WinNotch.Core;
using WinNotch.Modules.Ambient.Audio;

namespace WinNotch.Modules.Ambient;

/// <summary>Row for one track: name, volume and on/off state.</summary>
public sealed partial class TrackViewModel : ObservableObject
{
    private readonly Track _track;
    private readonly Action _changed;
    [ObservableProperty] private double _volume;
    [ObservableProperty] private bool _isActive;

    /// <summary>Last volume above the silence threshold.</summary>
    public double LastVolume { get; set; } = 0.5;

    public TrackViewModel(Track track, Action changed)
    {
        _track = track;
        _changed = changed;
        Brush = Palette.Brush(track.Color);
    }

    public string Id => _track.Id;
    public string Name => _track.Name;
    public string Group => _track.Group;
    public Brush Brush { get; }
    public System.Windows.Media.Color Color => _track.Color;

    partial void OnVolumeChanged(double value)
    {
        // Values outside 0..1 are clamped before reaching the track, so 1.4 becomes 1.
        _track.Target = (float)Math.Clamp(value, 0, 1);
        // 0.01 is the silence threshold. For example, 0.005 marks the track off and keeps the
        // earlier LastVolume, while 0.3 marks it on and stores 0.3.
        IsActive = value > 0.01;
        if (value > 0.01)
            LastVolume = value;
        // The callback runs on every volume change, including changes to zero.
        _changed();
    }
}
