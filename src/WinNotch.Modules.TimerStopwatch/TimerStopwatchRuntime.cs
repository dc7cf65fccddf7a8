using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.TimerStopwatch;

/// <summary>A countdown entry with its name, remaining time, progress and state.</summary>
public sealed partial class TimerItemViewModel(Guid id) : ObservableObject
{
    public Guid Id { get; } = id;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _time = "";
    /// <summary>
    /// Bound to the fill's Opacity, so 0 hides it and 1 shows it fully.
    /// </summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isFinished;
    /// <summary>
    /// When selected, the status dot turns grey even while running, because that trigger comes
    /// later.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>One lap entry with its split and whether it was the fastest/slowest.</summary>
public sealed partial class LapViewModel : ObservableObject
{
    public required int Number { get; init; }
    public required string LapTime { get; init; }
    public required string TotalTime { get; init; }
    /// <summary>
    /// Unlike the init-only members, these flags can change after the lap is created.
    /// </summary>
    [ObservableProperty] private bool _isFastest;
    [ObservableProperty] private bool _isSlowest;
}

/// <summary>A stopwatch chip with its name, selection and running state.</summary>
public sealed partial class StopwatchChipViewModel(Guid id) : ObservableObject
{
    public Guid Id { get; } = id;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isRunning;
}
