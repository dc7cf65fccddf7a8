using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WinNotch.Core;

/// <summary>
/// Eine "Pille" in der eingeklappten Notch. Module melden sie einmal an und ändern danach nur
/// ihre Eigenschaften; die Notch zeigt die mit der höchsten Priorität.
/// </summary>
public sealed partial class LiveActivity : ObservableObject
{
    public LiveActivity(string id, int priority)
    {
        Id = id;
        _priority = priority;
    }

    public string Id { get; }

    [ObservableProperty] private int _priority;
    [ObservableProperty] private string _glyph = "";
    [ObservableProperty] private Color _accent = Palette.Accent;
    [ObservableProperty] private string? _label;
    [ObservableProperty] private string? _value;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private int _dots;
    [ObservableProperty] private double _dotsFilled;
    [ObservableProperty] private bool _pulse;
    /// <summary>Klick auf die Pille; ohne Click öffnet sie <see cref="ModuleId"/>.</summary>
    [ObservableProperty] private Action? _click;
    [ObservableProperty] private string? _moduleId;
}

/// <summary>Ein Banner in der Notch.</summary>
public sealed class NotchNotification
{
    public string Title { get; init; } = "";
    public string? Message { get; init; }
    public string Glyph { get; init; } = "\uE7E7";
    public Color Accent { get; init; } = Palette.Accent;
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(5);
    public NotificationSound Sound { get; init; } = NotificationSound.None;
    /// <summary>Bleibt stehen, bis sie jemand schliesst.</summary>
    public bool Sticky { get; init; }
    /// <summary>Wiederholt den Ton, höchstens eine Minute lang.</summary>
    public bool RepeatSound { get; init; }
    public string? ModuleId { get; init; }
    public IReadOnlyList<NotchAction> Actions { get; init; } = [];
    public ImageSource? Image { get; init; }
    /// <summary>Läuft, wenn das Banner verschwindet.</summary>
    public Action? Dismissed { get; init; }
}

/// <summary>Eine Schaltfläche in einem Banner; ein Klick führt sie aus und schliesst das Banner.</summary>
public sealed class NotchAction(string label, Action action, bool primary = false, bool destructive = false)
{
    public string Label { get; } = label;
    public Action Action { get; } = action;
    public bool Primary { get; } = primary;
    public bool Destructive { get; } = destructive;
}
