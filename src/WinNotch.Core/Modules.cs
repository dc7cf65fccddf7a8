using System.Windows;

namespace WinNotch.Core;

/// <summary>Ein Modul der Notch: eine Seite im ausgeklappten Zustand, optional Widgets und Einstellungen.</summary>
public interface INotchModule
{
    string Id { get; }
    string DisplayName { get; }
    /// <summary>Glyphe aus Segoe Fluent Icons / MDL2 Assets.</summary>
    string IconGlyph { get; }
    int DefaultOrder { get; }

    /// <summary>Das Token lebt so lange wie die App.</summary>
    Task InitializeAsync(IModuleContext context, CancellationToken ct);
    Task ShutdownAsync();

    FrameworkElement? CreateExpandedView();
    /// <summary>Kachel für Module ohne eigene Widgets.</summary>
    FrameworkElement? CreateDashboardTile();
    FrameworkElement? CreateSettingsView();
}

public interface IWidgetProvider
{
    IEnumerable<WidgetDescriptor> Widgets { get; }
    FrameworkElement? CreateWidget(string widgetId, WidgetSize size);
}

/// <summary>Eigener Inhalt in der Kopfzeile der Modulseite.</summary>
public interface IModuleHeader
{
    FrameworkElement? CreateHeaderContent();
}

/// <summary>Wird benachrichtigt, wenn die Notch auf- oder zuklappt.</summary>
public interface IVisibilityAware
{
    void OnShown();
    void OnHidden();
}

/// <summary>Vorschau-Zustände für Bildschirmfotos der App.</summary>
public interface IPreviewable
{
    int PreviewVariants { get; }
    void ShowPreviewVariant(int index);
}

/// <summary>Was die App einem Modul mitgibt.</summary>
public interface IModuleContext
{
    IModuleSettings Settings { get; }
    ILogger Logger { get; }
    INotchHost Host { get; }
    INotificationService Notifications { get; }
    ILiveActivityService LiveActivities { get; }
    IHotkeyService Hotkeys { get; }
}

public interface INotchHost
{
    IReadOnlyList<INotchModule> Modules { get; }
    /// <summary>Zeigt das Modul; <paramref name="userRequest"/> aktiviert zusätzlich das Fenster für die Tastatur.</summary>
    void ShowModule(string id, bool expand = true, bool userRequest = false);
    void Collapse();
    bool IsExpanded { get; }
    event EventHandler? ExpandedChanged;
    /// <summary>Blendet die Notch aus, bis das Ergebnis freigegeben wird.</summary>
    IDisposable HideTemporarily();
}

public interface INotificationService
{
    void Show(NotchNotification notification);
    /// <summary>Vergleicht per Referenz.</summary>
    void Dismiss(NotchNotification notification);
}

public interface ILiveActivityService
{
    LiveActivity? Get(string id);
    /// <summary>Fügt ein oder ersetzt die Aktivität mit derselben Id.</summary>
    void Set(LiveActivity activity);
    void Remove(string id);
}

public interface IHotkeyService
{
    /// <summary>Gesten wie "Ctrl+Alt+Space".</summary>
    void Register(string id, string displayName, string defaultGesture, Action callback);
}
