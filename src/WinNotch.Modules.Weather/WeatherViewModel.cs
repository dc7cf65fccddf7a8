/*
 * Holds bindable weather display state: current conditions as preformatted strings, hourly and
 * daily forecast collections, and a refresh command that runs an externally assigned async action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WinNotch.Modules.Weather;

public sealed partial class WeatherViewModel : ObservableObject
{
    public ObservableCollection<HourForecast> Hours { get; } = new();
    public ObservableCollection<DayForecast> Days { get; } = new();

    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _temperature = "–";
    [ObservableProperty] private string _description = "Lädt …";
    [ObservableProperty] private string _details = "";
    [ObservableProperty] private string _highLow = "";
    [ObservableProperty] private int _code = 2;
    [ObservableProperty] private bool _isDay = true;
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// Starts false, so views can tell placeholder values from loaded data.
    /// </summary>
    [ObservableProperty] private bool _hasData;

    public Func<Task>? RefreshAction { get; set; }
    /// <summary>
    /// The generated RefreshCommand awaits RefreshAction, and does nothing while no action is
    /// assigned.
    /// </summary>
    [RelayCommand] private async Task Refresh() { if (RefreshAction is not null) await RefreshAction(); }
}
