using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Modules.Media;

/// <summary>One media session (app playing audio) shown in the searchable list.</summary>
public sealed partial class SessionItem : ObservableObject
{
    /// <summary>
    /// Both must be set when created and cannot change afterward.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>True for the session the island is currently showing.</summary>
    [ObservableProperty] private bool _isCurrent;
}
