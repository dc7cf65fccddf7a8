namespace WinNotch.Modules.Weather;

/// <summary>One hourly forecast entry.</summary>
public sealed record HourForecast(string Time, int Code, bool IsDay, string Temp, string Rain);

/// <summary>One row of the daily forecast list, with the start and width of
/// its temperature bar.</summary>
public sealed record DayForecast(string Day, int Code, string Min, string Max,
    double BarStart, double BarWidth, string Rain);
