/*
 * Shows the notch at the top centre of the screen and acts as the modules' host. Collapsed, it
 * shows live-activity pills and banners bound straight to the service collections. Expanded, it
 * shows the current module's tab, header and page, which are built fresh on each opening and
 * dropped on collapse. ShowModule is the single path for choosing a module; the toggle, the tabs,
 * the pills, the banners and the App's pipe handler all go through it. SetExpanded keeps the
 * visible parts, the module visibility callbacks and ExpandedChanged in step. DotsConverter
 * renders round counters as filled and empty dots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using WinNotch.Core;
using WinNotch.Core.Interop;

namespace WinNotch.App.Shell;

/// <summary>
/// Die Notch oben mittig: eingeklappt Pillen und Banner, ausgeklappt ein Modul. Sie ist zugleich
/// der <see cref="INotchHost"/> der Module.
/// </summary>
public partial class NotchWindow : Window, INotchHost
{
    private readonly LiveActivityService _activities;
    private readonly NotificationService _notifications;
    /// <summary>
    /// Starts as the first module and keeps the last chosen one across collapses, so Toggle reopens
    /// where the user left off.
    /// </summary>
    private INotchModule? _current;
    private bool _expanded;
    /// <summary>
    /// Count of outstanding HideTemporarily handles; the window stays hidden while it is above
    /// zero.
    /// </summary>
    private int _hidden;

    public NotchWindow(IReadOnlyList<INotchModule> modules, LiveActivityService activities, NotificationService notifications)
    {
        InitializeComponent();
        Modules = modules;
        _activities = activities;
        _notifications = notifications;
        _current = modules.FirstOrDefault();
        Pills.ItemsSource = activities.View;
        Banners.ItemsSource = notifications.Banners;
        Tabs.ItemsSource = modules;
        // Recentres the window horizontally on the primary screen whenever its width changes. For
        // example, width 400 on a 1920-wide screen gives Left 760.
        SizeChanged += (_, _) => Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
        // Kein Eintrag in Alt+Tab.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The style can only be set once the native handle exists, hence SourceInitialized.
            NativeMethods.SetExStyle(hwnd, NativeMethods.GetExStyle(hwnd) | NativeMethods.WS_EX_TOOLWINDOW);
        };
    }

    public IReadOnlyList<INotchModule> Modules { get; }
    public bool IsExpanded => _expanded;
    public event EventHandler? ExpandedChanged;

    /// <summary>Screenshots und Bildschirmfreigaben zeigen die Notch nur, wenn sichtbar.</summary>
    public void SetCaptureVisible(bool visible)
        => NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).EnsureHandle(),
            visible ? NativeMethods.WDA_NONE : NativeMethods.WDA_EXCLUDEFROMCAPTURE);

    public void Toggle()
    {
        // With no modules, _current is null and the empty id falls through ShowModule to that null
        // current.
        if (_expanded) Collapse();
        else ShowModule(_current?.Id ?? "", userRequest: true);
    }

    /// <summary>
    /// Wählt das Modul; <paramref name="expand"/> klappt die Notch dafür auf, sonst wird es nur
    /// gezeigt, wenn sie schon offen ist.
    /// </summary>
    public void ShowModule(string id, bool expand = true, bool userRequest = false)
    {
        // An unknown id keeps the current module, so a bad id from the pipe only opens the notch.
        var module = Modules.FirstOrDefault(m => m.Id == id) ?? _current;
        var changed = module != _current;
        _current = module;
        // Expanding calls ShowCurrent itself; when the notch is already open, the page is rebuilt
        // only if the module changed. When collapsed with expand false, only the selection
        // changes, and it appears on the next opening.
        if (!_expanded && expand) SetExpanded(true);
        else if (_expanded && changed) ShowCurrent();
        if (userRequest)
        {
            // Both calls together bring the window to the front after a user request.
            Activate();
            NativeMethods.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        }
    }

    public void Collapse() => SetExpanded(false);

    public IDisposable HideTemporarily()
    {
        // Only the first of nested calls hides the window, and only the last release shows it
        // again. Two calls followed by one release still leave it hidden.
        if (_hidden++ == 0) Hide();
        return new Release(() =>
        {
            if (--_hidden == 0) Show();
        });
    }

    private void SetExpanded(bool expanded)
    {
        // This guard makes the visibility callbacks and ExpandedChanged fire only on real changes.
        if (_expanded == expanded) return;
        _expanded = expanded;
        Pills.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        Expanded.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (expanded) ShowCurrent();
        else
        {
            // Dropping the content releases the views; ShowCurrent recreates them on the next
            // opening.
            Page.Content = null;
            Header.Content = null;
        }
        // Every module that implements IVisibilityAware is told, not only the current one.
        foreach (var m in Modules.OfType<IVisibilityAware>())
        {
            if (expanded) m.OnShown();
            else m.OnHidden();
        }
        ExpandedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Die Ansicht wird bei jedem Öffnen neu erzeugt.</summary>
    private void ShowCurrent()
    {
        // Setting SelectedItem raises Tabs_SelectionChanged, which stops at once because the item
        // already equals _current.
        Tabs.SelectedItem = _current;
        Header.Content = (_current as IModuleHeader)?.CreateHeaderContent();
        Page.Content = _current?.CreateExpandedView();
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Tabs.SelectedItem is INotchModule m && m != _current) ShowModule(m.Id);
    }

    private void Pill_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so that the notch's own click handler does not also toggle.
        e.Handled = true;
        if (((FrameworkElement)sender).DataContext is not LiveActivity a) return;
        // Click takes precedence, and ModuleId is used only when Click is null. A pill with
        // neither does nothing.
        if (a.Click is { } click) click();
        else if (a.ModuleId is { } id) ShowModule(id, userRequest: true);
    }

    /// <summary>Ein Klick auf die leere, eingeklappte Notch klappt sie auf.</summary>
    private void Notch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource must be the notch itself, so clicks that land on its children are
        // ignored.
        if (!_expanded && !e.Handled && e.OriginalSource == sender) Toggle();
    }

    /// <summary>Ein Klick auf ein Banner neben seinen Knöpfen öffnet sein Modul, wie bei einer Pille.</summary>
    private void Banner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Banners without a ModuleId ignore the click.
        if (((FrameworkElement)sender).DataContext is not NotchNotification { ModuleId: { } id } n) return;
        e.Handled = true;
        // Dismissed before the module opens, so the banner's Dismissed callback runs first.
        _notifications.Dismiss(n);
        ShowModule(id, userRequest: true);
    }

    private void BannerAction_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is NotchAction action) _notifications.Run(action);
    }

    private void CloseBanner_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is NotchNotification n) _notifications.Dismiss(n);
    }

    private sealed class Release(Action release) : IDisposable
    {
        /// <summary>
        /// Nulled after the first call, so disposing twice releases only once and the hide counter
        /// stays balanced.
        /// </summary>
        private Action? _release = release;
        public void Dispose()
        {
            _release?.Invoke();
            _release = null;
        }
    }
}

/// <summary>Runden als Punkte: "●●○○" für Dots = 4, DotsFilled = 2.</summary>
public sealed class DotsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The values must arrive as an int and a double. Anything else, or a dot count of zero or
        // less, yields an empty string.
        if (values is not [int dots, double filled] || dots <= 0) return "";
        // Fractions are truncated and out-of-range values clamped. With Dots 5, a fill of 2.9
        // gives "●●○○○", and a fill of 9 gives five filled dots.
        var full = Math.Clamp((int)filled, 0, dots);
        return new string('●', full) + new string('○', dots - full);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
