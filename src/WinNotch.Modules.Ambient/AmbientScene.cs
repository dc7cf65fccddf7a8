/*
 * Holds a named set of per-track volume levels, optionally flagged built-in.
 */
namespace WinNotch.Modules.Ambient;
public sealed record AmbientScene(string Name, Dictionary<string, double> Levels, bool BuiltIn = false);
