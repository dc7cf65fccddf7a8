/*
 * Shows a notification-area icon, built from an embedded .ico resource, with a WPF context menu.
 * The constructor wires all behaviour to the callbacks it is given: a left mouse-up calls
 * toggleNotch and a right mouse-up opens the menu at the pointer. The capture item is re-read from
 * captureHidden each time the menu opens, and clicking it reports the new state through
 * setCaptureVisible. Dispose hides the icon and then releases it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WinNotch.Core.Interop;
using Controls = System.Windows.Controls;
using WInterop = System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace WinNotch.App.Shell;

/// <summary>
/// System-Tray-Symbol ohne externe NuGet-Abhängigkeit (<c>System.Windows.Forms.NotifyIcon</c>,
/// im SDK enthalten). Linksklick schaltet die Notch um, Rechtsklick öffnet ein eigenes Menü:
/// ausschliesslich unsere Bezeichnungen, ohne Symbolschrift.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly ContextMenu _menu;
    private readonly MenuItem _captureItem;

    public TrayIcon(Action toggleNotch, Action openSettings,
                    Action<bool> setCaptureVisible, Func<bool> captureHidden, Action exit)
    {
        // Symbol aus der eingebetteten .ico-Ressource laden und via Icon-Konstruktor
        // auf die Taskleisten-Grösse bringen.
        System.IO.Stream iconStream = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/winnotch.ico")).Stream;
        _icon = new WinForms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(iconStream, WinForms.SystemInformation.SmallIconSize),
            Text = "EvlaTec",
            Visible = true,
        };

        _captureItem = new MenuItem { Header = "In Screenshots und Freigaben ausblenden", IsCheckable = true };
        // A checkable WPF MenuItem flips IsChecked before Click fires, so the handler reads the
        // new state: ticking the item makes IsChecked true and passes false to setCaptureVisible.
        _captureItem.Click += (_, _) => setCaptureVisible(!_captureItem.IsChecked);

        _menu = new ContextMenu();
        _menu.Items.Add(Item("Notch öffnen", toggleNotch, "Strg+Alt+N"));
        _menu.Items.Add(Item("Einstellungen …", openSettings));
        _menu.Items.Add(new Separator());
        _menu.Items.Add(_captureItem);
        _menu.Items.Add(new Separator());
        _menu.Items.Add(Item("EvlaTec beenden", exit));

        // Reads captureHidden on every open, so the tick mark matches the current state even if
        // that state was changed somewhere else.
        _menu.Opened += (_, _) => _captureItem.IsChecked = captureHidden();

        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) toggleNotch();
            else if (e.Button == WinForms.MouseButtons.Right) ShowMenu();
        };
    }

    private static MenuItem Item(string header, Action action, string? gesture = null)
    {
        var item = new MenuItem
        {
            Header = header,
            InputGestureText = gesture ?? "",
        };
        item.Click += (_, _) => action();
        return item;
    }

    private void ShowMenu()
    {
        // MousePoint places the menu at the cursor, which is next to the tray icon after the
        // right-click.
        _menu.Placement = Controls.Primitives.PlacementMode.MousePoint;
        _menu.IsOpen = true;
        // Kontextmenü muss zum Schliessen laufen, wenn man nebenan klickt (Win32-Eigenheit).
        if (System.Windows.PresentationSource.FromVisual(_menu) is WInterop.HwndSource src)
            NativeMethods.SetForegroundWindow(src.Handle);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
