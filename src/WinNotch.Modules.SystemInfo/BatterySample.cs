using System;

namespace WinNotch.Modules.SystemInfo;

/// <summary>Akku-Status; <c>null</c> in <see cref="SystemSampler.SampleBattery"/> heißt: kein Akku.</summary>
public sealed record BatterySample(int Percent, bool Charging, TimeSpan? Remaining);
