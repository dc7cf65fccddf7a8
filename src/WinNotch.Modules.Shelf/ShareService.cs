/*
 * Opens the Windows share sheet for shelf entries. It ties the WinRT DataTransferManager to a
 * hidden, topmost 1×1 window, which is created once and reused on later calls. Share registers a
 * one-shot DataRequested handler before it opens the share UI. When Windows asks for the data,
 * that handler fills the package asynchronously under a deferral.
 */
using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using WinNotch.Core.Interop;

namespace WinNotch.Modules.Shelf;

/// <summary>
/// Windows-Teilen für die Ablage (<c>DataTransferManager</c> per
/// <c>DataTransferManagerInterop</c>) über ein unsichtbares Ankerfenster.
/// </summary>
internal sealed class ShareService
{
    private const long WS_EX_TOOLWINDOW = 0x80;

    /// <summary>
    /// Created lazily by EnsureAnchor and kept for the object's lifetime; _hwnd is meaningful only
    /// after that call.
    /// </summary>
    private Window? _anchor;
    private nint _hwnd;

    /// <summary>
    /// Öffnet den Windows-Teilen-Dialog für die Ablage -
    /// <c>false</c>, wenn es keine teilbaren Einträge gibt.
    /// </summary>
    public bool Share(IReadOnlyList<ShelfItem> items, Action<string> log)
    {
        if (items.Count == 0) return false;

        EnsureAnchor();
        _anchor!.Activate();

        var manager = DataTransferManagerInterop.GetForWindow(_hwnd);
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
        handler = async (sender, e) =>
        {
            // Unsubscribes at once, so each handler answers exactly one request and a later Share
            // call never sees this call's item list.
            sender.DataRequested -= handler;
            // The deferral keeps the request open across the awaits below; finally completes it on
            // both success and failure.
            var deferral = e.Request.GetDeferral();
            try
            {
                var package = e.Request.Data;
                package.Properties.Title = items.Count == 1
                    ? items[0].Name
                    : $"{items.Count} Einträge aus der Ablage";
                package.Properties.Description = "Geteilt mit Dranotra Notch";

                var storageItems = new List<IStorageItem>();
                foreach (var item in items.Where(i => i.Kind == ShelfKind.File && i.Exists))
                    storageItems.Add(await StorageFile.GetFileFromPathAsync(item.Path));
                foreach (var item in items.Where(i => i.Kind == ShelfKind.Folder && i.Exists))
                    storageItems.Add(await StorageFolder.GetFolderFromPathAsync(item.Path));
                if (storageItems.Count > 0)
                    package.SetStorageItems(storageItems);

                var links = items.Where(i => i.Kind == ShelfKind.Link).ToList();
                // Example: one link plus one existing file yields storage items and text, but no
                // web link.
                if (links.Count == 1 && storageItems.Count == 0)
                    package.SetWebLink(new Uri(links[0].Text!));

                var text = items
                    .Where(i => i.Kind is ShelfKind.Link or ShelfKind.Text)
                    .Select(i => i.Text!)
                    .ToList();
                if (text.Count > 0)
                    package.SetText(string.Join(Environment.NewLine, text));
            }
            catch (Exception ex)
            {
                log($"Teilen vorbereiten fehlgeschlagen: {ex.Message}");
                // Any exception fails the request with a message instead of sharing a partial
                // package, for example a file deleted between Exists and the lookup, or link text
                // that is not a valid URI.
                e.Request.FailWithDisplayText("Die Einträge konnten nicht geteilt werden.");
            }
            finally
            {
                deferral.Complete();
            }
        };
        manager.DataRequested += handler;

        try
        {
            DataTransferManagerInterop.ShowShareUIForWindow(_hwnd);
            return true;
        }
        catch (Exception ex)
        {
            // Without this, the handler would stay subscribed, because DataRequested never fires
            // to remove it.
            manager.DataRequested -= handler;
            log($"Teilen-Fenster nicht verfügbar: {ex.Message}");
            return false;
        }
    }

    private void EnsureAnchor()
    {
        if (_anchor is not null) return;
        // The anchor is centred in the work area rather than placed at an arbitrary position.
        var area = SystemParameters.WorkArea;
        _anchor = new Window
        {
            Width = 1, Height = 1,
            Left = area.Left + area.Width / 2, Top = area.Top + area.Height / 2,
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
            Topmost = true, Title = "Dranotra Notch – Teilen"
        };
        _anchor.Show();
        // The handle exists only after Show has created the native window, so this order is
        // required.
        _hwnd = new WindowInteropHelper(_anchor).Handle;
        // Werkzeugfenster-Stil: erscheint nicht in Alt+Tab.
        NativeMethods.SetExStyle(_hwnd, NativeMethods.GetExStyle(_hwnd) | WS_EX_TOOLWINDOW);
    }
}
