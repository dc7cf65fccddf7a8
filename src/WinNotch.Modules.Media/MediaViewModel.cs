/*
 * Holds the player state the controller pushes in, offers a filterable view over the session list,
 * and exposes commands that pass user actions back to the controller. Generated properties raise
 * their own change notifications, and the partial On…Changed hooks also raise them for derived
 * display properties (glyphs, time texts) so bindings to those refresh. Volume works in two
 * directions: the setter forwards view changes to the controller, while ShowVolume writes the
 * field without calling it. Controller starts as null, so it must be assigned before any command
 * runs or Volume is set from the view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinNotch.Modules.Media.Spotify;

namespace WinNotch.Modules.Media;

/// <summary>
/// Zustand des Players (vom <see cref="IMediaController"/> befüllt), die durchsuchbare
/// Sitzungsliste und die Spotify-Page. Zeiten in Sekunden, Lautstärke von 0 bis 1.
/// </summary>
public sealed partial class MediaViewModel : ObservableObject
{
    public MediaViewModel(SpotifyViewModel spotify)
    {
        Spotify = spotify;
        SessionsView = CollectionViewSource.GetDefaultView(Sessions);
        // The filter text is trimmed on every evaluation, and an empty filter matches every
        // session because Contains("") is true. Matching is a case-insensitive substring test, so
        // " spot " keeps "Spotify"; objects that are not SessionItem are hidden.
        SessionsView.Filter = o => o is SessionItem s && s.Name.Contains(SessionFilter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Wird vom Modul direkt nach dem Erzeugen gesetzt.</summary>
    public IMediaController Controller { get; set; } = null!;
    public SpotifyViewModel Spotify { get; }

    public ObservableCollection<SessionItem> Sessions { get; } = new();
    public ICollectionView SessionsView { get; }

    [ObservableProperty] private string _sessionFilter = "";
    [ObservableProperty] private bool _hasSession;
    [ObservableProperty] private string _title = "Keine Wiedergabe";
    [ObservableProperty] private string _artist = "";
    [ObservableProperty] private string _sourceName = "";
    [ObservableProperty] private ImageSource? _art;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private double _position;
    [ObservableProperty] private double _duration;
    [ObservableProperty] private bool _shuffle;
    /// <summary>0 = aus, 1 = Titel, 2 = Liste.</summary>
    [ObservableProperty] private int _repeat;
    [ObservableProperty] private bool _isMuted;

    private double _volume = 1;
    /// <summary>Nur Änderungen aus der Ansicht gehen an den Controller; <see cref="ShowVolume"/> zeigt nur an.</summary>
    public double Volume
    {
        get => _volume;
        // SetProperty returns false for an unchanged value, so setting the same volume again does
        // not call the controller.
        set { if (SetProperty(ref _volume, value)) Controller.SetVolume(value); }
    }

    /// <summary>Solange true, lässt die Zeitleiste den Regler in Ruhe.</summary>
    public bool IsSeeking { get; set; }

    public string PlayGlyph => IsPlaying ? "\uE769" : "\uE768";
    /// <summary>
    /// Only Repeat 1 gets its own glyph; 0 and 2 share the other one, and IsRepeatOn tells off
    /// apart from on.
    /// </summary>
    public string RepeatGlyph => Repeat == 1 ? "\uE8ED" : "\uE8EE";
    public bool IsRepeatOn => Repeat != 0;
    public string PositionText => Format(Position);
    public string DurationText => Format(Duration);

    internal void ShowVolume(double volume, bool muted)
    {
        // Passing nameof(Volume) notifies bindings of Volume while bypassing its setter, so the
        // value the controller just reported is not sent back to it.
        SetProperty(ref _volume, volume, nameof(Volume));
        IsMuted = muted;
    }

    public void Seek(double seconds) => Controller.Seek(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// Refresh re-runs the filter over all sessions each time the filter text changes.
    /// </summary>
    partial void OnSessionFilterChanged(string value) => SessionsView.Refresh();
    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(PlayGlyph));
    partial void OnPositionChanged(double value) => OnPropertyChanged(nameof(PositionText));
    partial void OnDurationChanged(double value) => OnPropertyChanged(nameof(DurationText));
    partial void OnRepeatChanged(int value)
    {
        OnPropertyChanged(nameof(RepeatGlyph));
        OnPropertyChanged(nameof(IsRepeatOn));
    }

    private static string Format(double seconds)
    {
        // Negative times are clamped to 0. Under an hour, minutes are not zero-padded: 125 s gives
        // "2:05", while 3725 s gives "1:02:05".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }

    [RelayCommand] private void PlayPause() => Controller.PlayPause();
    [RelayCommand] private void Next() => Controller.Next();
    [RelayCommand] private void Previous() => Controller.Previous();
    /// <summary>
    /// Only the controller is asked; Shuffle itself is not changed here.
    /// </summary>
    [RelayCommand] private void ToggleShuffle() => Controller.SetShuffle(!Shuffle);
    /// <summary>Aus → Liste → Titel → aus.</summary>
    [RelayCommand] private void CycleRepeat() => Controller.SetRepeat(Repeat switch { 0 => 2, 2 => 1, _ => 0 });
    [RelayCommand] private void ToggleMute() => Controller.ToggleMute();
    /// <summary>
    /// A null parameter, such as when nothing is selected, is ignored.
    /// </summary>
    [RelayCommand] private void SelectSession(SessionItem? s) { if (s is not null) Controller.SelectSession(s.Id); }
    [RelayCommand] private void OpenSpotify() => Controller.OpenSpotify();
    [RelayCommand] private void ConnectSpotify() => Controller.ConnectSpotify();
    [RelayCommand] private void ToggleLike() => Controller.ToggleLike();
}
