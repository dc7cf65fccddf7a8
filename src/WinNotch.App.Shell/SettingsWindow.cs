/*
 * Builds the settings window entirely in code. A tab strip on the left holds the general page
 * first, then one page per module in the order given, for each module whose CreateSettingsView
 * returns a view. General assembles that first page from the shell settings and the hotkeys
 * registered at the time it is called.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WinNotch.Core;
using WinNotch.Core.Ui;

namespace WinNotch.App.Shell;

/// <summary>Einstellungen: eine allgemeine Seite und eine je Modul, das eine Einstellungsansicht hat.</summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(IEnumerable<INotchModule> modules, FrameworkElement general)
    {
        Title = "Einstellungen";
        Width = 640;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A resource reference, so the background follows later changes to the Brush.Surface
        // resource.
        SetResourceReference(BackgroundProperty, "Brush.Surface");
        var tabs = new TabControl { TabStripPlacement = Dock.Left, Background = null, BorderThickness = new Thickness(0) };
        tabs.Items.Add(new TabItem { Header = "Allgemein", Content = general });
        foreach (var m in modules)
        {
            // Views are created once per window. Modules that return null get no tab.
            if (m.CreateSettingsView() is { } view)
                tabs.Items.Add(new TabItem { Header = m.DisplayName, Content = view });
        }
        Content = tabs;
    }

    /// <summary>Die allgemeine Seite: Aufnahme-Schutz und die Tastenkürzel.</summary>
    public static FrameworkElement General(IModuleSettings shell, System.Action<bool> setCaptureVisible, HotkeyService hotkeys)
    {
        var keys = new List<FrameworkElement>();
        foreach (var (name, gesture) in hotkeys.Registered)
            keys.Add(SettingsUi.Row(name, null, new TextBlock { Text = gesture, Style = (Style)Application.Current.FindResource("T.Dim") }));
        return SettingsUi.Page(
            SettingsUi.Card(
                SettingsUi.Switch("In Screenshots und Freigaben ausblenden", "Die Notch erscheint nicht in Bildschirmaufnahmen.",
                    () => shell.Get("captureHidden", true), v => setCaptureVisible(!v))),
            SettingsUi.Card(keys.ToArray()));
    }
}
