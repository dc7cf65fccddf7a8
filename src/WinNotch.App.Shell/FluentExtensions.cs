using System;

namespace WinNotch.App.Shell;

/// <summary>
/// Runs the action on the value and returns that same value, so setup can be chained inside an
/// expression.
/// </summary>
internal static class FluentExtensions
{
    /// <summary>Inline-Initialisierung: <c>new MenuItem().Also(m => m.X = …)</c>.</summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}
