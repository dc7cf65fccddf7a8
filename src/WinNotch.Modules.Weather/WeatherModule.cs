/*
 * Fetches weather for a configured place from Open-Meteo and pushes it into one shared view model
 * that every view, tile and widget binds to. LoadAsync turns the place into coordinates through
 * geocoding only when the city differs from the cached snapshot. It then downloads the forecast
 * JSON, hands it to Apply for parsing and stores it as the "last" snapshot. Apply turns the raw
 * JSON into display strings, an hourly list and a day list with relative bar positions. The timer,
 * the delayed first load, the settings page and the view model's refresh action all call
 * LoadAsync, and a busy flag keeps those runs from overlapping. InitializeAsync must run first,
 * since it sets the context that every settings read uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinNotch.Core;
using WinNotch.Core.Ui;

namespace WinNotch.Modules.Weather;

/// <summary>
/// Wetter ohne API-Schlüssel: Open-Meteo.com (frei nutzbar). Der Ort wird über die
/// Geocoding-API aufgelöst, danach ein Forecast-Abruf alle 20 Minuten.
/// </summary>
public sealed class WeatherModule : INotchModule, IWidgetProvider
{
    /// <summary>
    /// Used only to spell weekday names in the day list.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// One client for both geocoding and forecast calls; a request slower than 12 seconds throws
    /// and ends in LoadAsync's catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    private IModuleContext _ctx = null!;
    /// <summary>
    /// Every view created here binds to this same instance, so one Apply updates all of them at
    /// once.
    /// </summary>
    private readonly WeatherViewModel _vm = new();
    /// <summary>
    /// Each tick calls LoadAsync without force, so a snapshot younger than 15 minutes is reapplied
    /// instead of fetched again.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(20) };
    /// <summary>
    /// A LoadAsync call made while a load is still running is dropped, not queued.
    /// </summary>
    private bool _loading;

    public string Id => "weather";
    public string DisplayName => "Wetter";
    public string IconGlyph => "\uE706";
    public int DefaultOrder => 30;

    /// <summary>
    /// Falls back to Stuttgart when no city is saved; read anew on each access, so a changed
    /// setting applies to the next load.
    /// </summary>
    private string CityName => _ctx.Settings.Get("city", "Stuttgart");

    public Task InitializeAsync(IModuleContext context, CancellationToken ct)
    {
        _ctx = context;
        // A refresh from the view model always forces a network fetch.
        _vm.RefreshAction = () => LoadAsync(true);
        _vm.City = CityName;
        var cached = context.Settings.LoadData<WeatherSnapshot>("last");
        // Shows the saved snapshot at once; a snapshot that fails to parse is ignored, and the
        // view stays empty until the first load.
        if (cached is not null) { try { Apply(cached); } catch { } }
        _timer.Tick += async (_, _) => await LoadAsync(false);
        _timer.Start();
        // Leicht versetzt starten, damit der Start nicht mehrere Anfragen gleichzeitig stellt.
        _ = Task.Delay(2500, ct).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                new Func<Task>(() => _ = LoadAsync(false))), TaskScheduler.Default);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync() { _timer.Stop(); return Task.CompletedTask; }

    public FrameworkElement CreateExpandedView() => new WeatherView { DataContext = _vm };
    public FrameworkElement CreateDashboardTile() => new WeatherTile { DataContext = _vm };

    public IEnumerable<WidgetDescriptor> Widgets => new[]
    {
        new WidgetDescriptor("weather", "Wetter", "\uE706",
            new[] { WidgetSize.Large, WidgetSize.Small }),
    };

    public FrameworkElement CreateWidget(string widgetId, WidgetSize size) => size == WidgetSize.Small
        ? new WeatherSmallWidget { DataContext = _vm }
        : new WeatherTile { DataContext = _vm };

    // ------------------------------------------------------------------

    public FrameworkElement CreateSettingsView()
    {
        return SettingsUi.Page(
            SettingsUi.Card(
                SettingsUi.Text("Ort", "Stadt oder Gemeinde, z. B. „Ellwangen“ oder „Aalen“.",
                    () => CityName,
                    v =>
                    {
                        // Blank input and an unchanged name are ignored, so entering the same city
                        // again sends no request.
                        if (string.IsNullOrWhiteSpace(v) || v == CityName) return;
                        _ctx.Settings.Set("city", v);
                        // The new city no longer matches the cached snapshot, so this load
                        // geocodes it again.
                        _ = LoadAsync(true);
                    }, placeholder: "Stadt"),
                SettingsUi.Row("Daten", "Open-Meteo.com, frei nutzbar ohne Schlüssel. Aktualisierung alle 20 Minuten.",
                    SettingsUi.Button("Jetzt aktualisieren", () => _ = LoadAsync(true)))));
    }

    /// <summary>
    /// force only skips the 15-minute reuse of the snapshot; geocoding is still skipped whenever
    /// the cached city matches.
    /// </summary>
    private async Task LoadAsync(bool force)
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var city = CityName;
            _vm.Status = "Aktualisiere …";
            var cached = _ctx.Settings.LoadData<WeatherSnapshot>("last");
            // Geocoding nur wenn der Ort wechselt (oder noch nie aufgelöst wurde).
            double lat;
            double lon;
            // The match ignores case, so "aalen" reuses coordinates cached for "Aalen".
            if (cached is not null && string.Equals(cached.City, city, StringComparison.OrdinalIgnoreCase))
            {
                (lat, lon) = (cached.Lat, cached.Lon);
                // Example: fetched at 10:00, an unforced call at 10:12 reapplies the cache, and
                // one at 10:16 fetches again; this return still passes through finally, which
                // clears _loading.
                if (!force && (DateTime.Now - cached.FetchedLocal) < TimeSpan.FromMinutes(15))
                { Apply(cached); return; }
            }
            else
            {
                var geo = await GeocodeAsync(city);
                // An unknown place leaves the data already shown untouched and only changes the
                // status line.
                if (geo is null) { _vm.Status = $"Ort „{city}“ nicht gefunden"; return; }
                (lat, lon, _) = geo.Value;
            }

            // Invariant culture keeps a decimal point in the coordinates on any system locale;
            // 0.#### keeps at most four decimals, so 48.78251 becomes 48.7825.
            var url = string.Format(CultureInfo.InvariantCulture,
                "https://api.open-meteo.com/v1/forecast?latitude={0:0.####}&longitude={1:0.####}" +
                "&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,wind_speed_10m,is_day" +
                "&hourly=temperature_2m,weather_code,precipitation_probability,is_day" +
                "&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max" +
                "&timezone=auto&forecast_days=4", lat, lon);
            var json = await Http.GetStringAsync(url);
            // The snapshot keeps the raw JSON rather than parsed values, so Apply can rebuild
            // everything from the saved copy at start-up.
            var snap = new WeatherSnapshot(city, lat, lon, json, DateTime.Now);
            // Apply runs before saving, so a response that fails to parse goes to the catch and
            // does not overwrite the stored snapshot.
            Apply(snap);
            _ctx.Settings.SaveData("last", snap);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and parsing failures all land here.
            _ctx.Logger.Warn("Wetter konnte nicht geladen werden", ex);
            // Offline: letzten Stand weiterzeigen, falls vorhanden.
            _vm.Status = _vm.HasData ? "Offline – letzter Stand" : "Keine Verbindung zu Open-Meteo";
            if (!_vm.HasData) _vm.Description = "Nicht verfügbar";
        }
        finally { _loading = false; }
    }

    private static async Task<(double Lat, double Lon, string Name)?> GeocodeAsync(string city)
    {
        // count=1 asks for only the best match, and language=de asks for German place names.
        var url = "https://geocoding-api.open-meteo.com/v1/search?count=1&language=de&format=json&name=" +
                  Uri.EscapeDataString(city);
        var json = await Http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        // A missing or empty results array means the place was not found and yields null.
        if (!doc.RootElement.TryGetProperty("results", out var res) || res.GetArrayLength() == 0) return null;
        var r = res[0];
        return (r.GetProperty("latitude").GetDouble(), r.GetProperty("longitude").GetDouble(),
            r.GetProperty("name").GetString() ?? city);
    }

    /// <summary>
    /// A missing JSON property throws out of here, and callers catch it.
    /// </summary>
    private void Apply(WeatherSnapshot snap)
    {
        using var doc = JsonDocument.Parse(snap.Json);
        var root = doc.RootElement;
        var cur = root.GetProperty("current");
        var temp = cur.GetProperty("temperature_2m").GetDouble();
        var feels = cur.GetProperty("apparent_temperature").GetDouble();
        var code = cur.GetProperty("weather_code").GetInt32();
        var isDay = cur.GetProperty("is_day").GetInt32() == 1;
        var wind = cur.GetProperty("wind_speed_10m").GetDouble();
        var hum = cur.GetProperty("relative_humidity_2m").GetInt32();

        _vm.City = snap.City;
        // Math.Round rounds halves to even, so 2.5 becomes 2° and 3.5 becomes 4°. Temperatures
        // use "0;-0;0", so a value rounded to minus zero shows as 0°.
        _vm.Temperature = $"{Math.Round(temp):0;-0;0}°";
        _vm.Code = code;
        _vm.IsDay = isDay;
        _vm.Description = WeatherIcon.Describe(code, isDay);
        _vm.Details = $"Gefühlt {Math.Round(feels):0;-0;0}° · Wind {Math.Round(wind):0} km/h · {hum} %";

        // Stündlich von „jetzt“
        var hourly = root.GetProperty("hourly");
        var times = hourly.GetProperty("time").EnumerateArray().Select(t => DateTime.Parse(t.GetString()!, CultureInfo.InvariantCulture)).ToList();
        var temps = hourly.GetProperty("temperature_2m").EnumerateArray().Select(e => e.GetDouble()).ToList();
        var codes = hourly.GetProperty("weather_code").EnumerateArray().Select(e => e.GetInt32()).ToList();
        // Null probabilities count as 0, so every list keeps one entry per time.
        var rains = hourly.GetProperty("precipitation_probability").EnumerateArray()
            .Select(e => e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0).ToList();
        var days = hourly.GetProperty("is_day").EnumerateArray().Select(e => e.GetInt32() == 1).ToList();
        var nowLocal = DateTime.Parse(cur.GetProperty("time").GetString()!, CultureInfo.InvariantCulture);
        // Finds the first hour later than one hour before now: at 14:15 that is 14:00, and the
        // loop below starts one step later at 15:00. If nothing matches, FindIndex returns -1 and
        // Max clamps it to 0.
        var startIdx = Math.Max(0, times.FindIndex(t => t > nowLocal.AddMinutes(-60)));
        _vm.Hours.Clear();
        // At most eight hours, here 15:00 to 22:00, and fewer near the end of the data; rain is
        // shown only from 20 %.
        for (var i = startIdx + 1; i < Math.Min(times.Count, startIdx + 9); i++)
            _vm.Hours.Add(new HourForecast(
                $"{times[i]:HH} Uhr", codes[i], days[i], $"{Math.Round(temps[i]):0;-0;0}°",
                rains[i] >= 20 ? $"{rains[i]} %" : ""));

        // Täglich
        var daily = root.GetProperty("daily");
        var dTimes = daily.GetProperty("time").EnumerateArray().Select(t => DateTime.Parse(t.GetString()!, CultureInfo.InvariantCulture)).ToList();
        var dMin = daily.GetProperty("temperature_2m_min").EnumerateArray().Select(e => e.GetDouble()).ToList();
        var dMax = daily.GetProperty("temperature_2m_max").EnumerateArray().Select(e => e.GetDouble()).ToList();
        var dCode = daily.GetProperty("weather_code").EnumerateArray().Select(e => e.GetInt32()).ToList();
        var dRain = daily.GetProperty("precipitation_probability_max").EnumerateArray()
            .Select(e => e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0).ToList();
        // The lowest minimum and the highest maximum over all days give every day's bar the same
        // scale.
        var lo = dMin.Min();
        var hi = dMax.Max();
        // A floor of one degree avoids dividing by zero when all days share one temperature.
        // Example: lo 2, hi 12, a day from 4 to 9 gives offset 0.2 and length 0.5.
        var range = Math.Max(1d, hi - lo);
        _vm.Days.Clear();
        for (var i = 0; i < Math.Min(4, dTimes.Count); i++)
        {
            // From the third day on, the German weekday name is shown.
            var label = i switch { 0 => "Heute", 1 => "Morgen", _ => dTimes[i].ToString("dddd", De) };
            _vm.Days.Add(new DayForecast(label, dCode[i], $"{Math.Round(dMin[i]):0;-0;0}°", $"{Math.Round(dMax[i]):0;-0;0}°",
                (dMin[i] - lo) / range, (dMax[i] - dMin[i]) / range, dRain[i] >= 20 ? $"{dRain[i]} %" : ""));
        }
        // Today's high and low come from the first daily entry.
        if (dMax.Count > 0) _vm.HighLow = $"H {Math.Round(dMax[0]):0;-0;0}°  T {Math.Round(dMin[0]):0;-0;0}°";

        // Set only after a full parse, so LoadAsync's catch reports the last known data only when
        // data was shown before.
        _vm.HasData = true;
        _vm.Status = $"Aktualisiert {snap.FetchedLocal:HH:mm} · Open-Meteo";
    }
}
