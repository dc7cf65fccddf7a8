/*
 * Immutable record holding one location's raw weather JSON and its local fetch time.
 */
namespace WinNotch.Modules.Weather;

public sealed record WeatherSnapshot(string City, double Lat, double Lon, string Json, DateTime FetchedLocal);
