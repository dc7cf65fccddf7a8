/*
 * Holds one fixed drive's name, label, total size and free space in bytes.
 */
namespace WinNotch.Modules.SystemInfo;

/// <summary>Belegung eines festen Laufwerks.</summary>
public sealed record DriveSample(string Name, string Label, long Total, long Free)
{
    /// <summary>
    /// For example, Total 100 and Free 25 give 0.75; a Total of zero or less gives 0 and avoids
    /// dividing by zero.
    /// </summary>
    public double UsedFraction => Total <= 0 ? 0 : 1.0 - (double)Free / Total;
}
