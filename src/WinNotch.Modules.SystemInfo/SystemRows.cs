/*
 * Row models for a system view: identity fields are required and set once when a row is created,
 * while the attributed fields become generated properties that raise change notifications when
 * later updated.
 */
namespace WinNotch.Modules.SystemInfo;

public sealed partial class ProcessRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public required string Name { get; init; }
    public required int Pid { get; init; }
    /// <summary>
    /// Cpu and Memory start as empty strings and hold text that is already formatted, not numbers.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _cpu = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _memory = "";
    /// <summary>
    /// Generates the Confirming property, a per-row flag that starts false.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _confirming;
}

public sealed partial class DriveRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public required string Name { get; init; }
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private double _used;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _text = "";
}
