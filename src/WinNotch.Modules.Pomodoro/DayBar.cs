namespace WinNotch.Modules.Pomodoro;

/// <summary>Ein Tag im Mini-Balkendiagramm der Pomodoros (7 Tage).</summary>
public sealed record DayBar(string Label, double Value, bool IsToday, int Count, string Tooltip);
