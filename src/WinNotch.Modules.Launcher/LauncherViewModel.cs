using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Windows.Management.Deployment;
using WinNotch.Core;

namespace WinNotch.Modules.Launcher
{
    /// <summary>
    /// Favourites (saved in order under "favorites") plus, while the search box has text, the
    /// matching installed apps: Start-menu shortcuts and store apps.
    /// </summary>
    public sealed partial class LauncherViewModel : ObservableObject
    {
        private const string AppsFolder = @"shell:AppsFolder\";
        private const int MaxHits = 30;

        private static readonly HashSet<string> AppExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".lnk", ".bat", ".cmd", ".msc", ".appref-ms",
        };

        private readonly IModuleContext _ctx;
        private readonly Dictionary<string, ImageSource?> _icons = new(StringComparer.OrdinalIgnoreCase);
        private Task<List<LaunchItem>>? _apps;
        private LaunchItemViewModel? _editing;

        [ObservableProperty] private string _query = "";
        [ObservableProperty] private bool _isEditing;
        [ObservableProperty] private string _editTarget = "";

        public LauncherViewModel(IModuleContext ctx)
        {
            _ctx = ctx;
            foreach (var item in ctx.Settings.Get("favorites", new List<LaunchItem>()))
                Favorites.Add(Create(item, isFavorite: true));
            Refresh();
        }

        public event EventHandler? FocusSearchRequested;
        public event EventHandler? FocusEditRequested;

        /// <summary>The favourites in their saved order (the widget shows these).</summary>
        public ObservableCollection<LaunchItemViewModel> Favorites { get; } = new();

        /// <summary>What the panel shows: the favourites, then the search hits.</summary>
        public ObservableCollection<LaunchItemViewModel> Items { get; } = new();

        public void RequestSearchFocus() => FocusSearchRequested?.Invoke(this, EventArgs.Empty);

        partial void OnQueryChanged(string value) => Refresh();

        /// <summary>
        /// While searching, favourites and apps are filtered by name; apps already pinned are not
        /// listed twice. The app list is read once, off the UI thread, on the first search.
        /// </summary>
        private async void Refresh()
        {
            var q = Query.Trim();
            var hits = new List<LaunchItem>();
            if (q.Length > 0)
            {
                _apps ??= Task.Run(() => LoadApps());
                var apps = await _apps;
                // A newer query took over while the list was loading.
                if (q != Query.Trim()) return;
                hits = apps.Where(a => a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                       && !Favorites.Any(f => SameTarget(f.Item, a)))
                           .Take(MaxHits).ToList();
            }

            Items.Clear();
            foreach (var f in Favorites.Where(f => q.Length == 0 || f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                Items.Add(f);
            foreach (var h in hits)
                Items.Add(Create(h, isFavorite: false));
        }

        private List<LaunchItem> LoadApps()
        {
            var apps = new List<LaunchItem>();
            // A failure keeps what was read so far; the task is cached, so it must not fault.
            try
            {
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
                foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                                            Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    if (dir.Length == 0 || !Directory.Exists(dir)) continue;
                    foreach (var lnk in Directory.EnumerateFiles(dir, "*.lnk", options))
                        apps.Add(new LaunchItem(Path.GetFileNameWithoutExtension(lnk), LaunchKind.App, lnk));
                }

                foreach (var package in new PackageManager().FindPackagesForUser(""))
                {
                    if (package.IsFramework) continue;
                    // A broken package must not hide the others.
                    try
                    {
                        foreach (var entry in package.GetAppListEntries())
                            apps.Add(new LaunchItem(entry.DisplayInfo.DisplayName, LaunchKind.StoreApp, entry.AppUserModelId));
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                _ctx.Logger.Warn("Installierte Apps konnten nicht gelesen werden", ex);
            }

            // Start-menu shortcuts win over a store entry of the same name.
            return apps.GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                       .Select(g => g.First())
                       .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        private LaunchItemViewModel Create(LaunchItem item, bool isFavorite)
        {
            var vm = new LaunchItemViewModel(item, isFavorite);
            LoadIcon(vm);
            return vm;
        }

        /// <summary>Shell icon off the UI thread, cached by path; links keep their letter.</summary>
        private async void LoadIcon(LaunchItemViewModel vm)
        {
            var item = vm.Item;
            ImageSource? icon = null;
            if (item.Kind != LaunchKind.Url)
            {
                var path = item.Kind == LaunchKind.StoreApp ? AppsFolder + item.Target : item.Target;
                if (!_icons.TryGetValue(path, out icon))
                    _icons[path] = icon = await Task.Run(() => ShellIcon.For(path));
            }
            // The item may have been edited while the icon loaded.
            if (ReferenceEquals(vm.Item, item)) vm.Icon = icon;
        }

        private static bool SameTarget(LaunchItem a, LaunchItem b) =>
            string.Equals(a.Target, b.Target, StringComparison.OrdinalIgnoreCase);

        private void Save()
        {
            _ctx.Settings.Set("favorites", Favorites.Select(f => f.Item).ToList());
            Refresh();
        }

        // ---- drop ---------------------------------------------------------------------

        /// <summary>
        /// External data only: files become App (programs and shortcuts), Folder or File; a URL
        /// entry or URL-like text becomes Url. Targets already pinned are skipped. Returns how many
        /// entries were added.
        /// </summary>
        public int AddFromDrop(IDataObject data)
        {
            var items = new List<LaunchItem>();
            if (data.GetData(DataFormats.FileDrop) is string[] paths)
                items.AddRange(paths.Select(FromPath));
            else if (UrlOf(data) is { } url)
                items.Add(url);

            var added = 0;
            foreach (var item in items)
                if (!Favorites.Any(f => SameTarget(f.Item, item)))
                {
                    Favorites.Add(Create(item, isFavorite: true));
                    added++;
                }
            Save();
            return added;
        }

        private static LaunchItem FromPath(string path)
        {
            if (Directory.Exists(path))
                return new LaunchItem(Path.GetFileName(path.TrimEnd('\\')) is { Length: > 0 } n ? n : path, LaunchKind.Folder, path);
            return AppExtensions.Contains(Path.GetExtension(path))
                ? new LaunchItem(Path.GetFileNameWithoutExtension(path), LaunchKind.App, path)
                : new LaunchItem(Path.GetFileName(path), LaunchKind.File, path);
        }

        /// <summary>"UniformResourceLocatorW" (UTF-16, NUL-terminated) or text such as
        /// "https://…" or "www.…"; anything else is no link.</summary>
        private static LaunchItem? UrlOf(IDataObject data)
        {
            var text = data.GetData("UniformResourceLocatorW") switch
            {
                MemoryStream ms => Encoding.Unicode.GetString(ms.ToArray()),
                string s => s,
                _ => data.GetData(DataFormats.UnicodeText) as string,
            };
            text = text?.Split('\0')[0].Trim();
            if (string.IsNullOrEmpty(text) || text.Any(char.IsWhiteSpace)) return null;
            if (text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) text = "https://" + text;
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
            var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
            return new LaunchItem(host, LaunchKind.Url, text);
        }

        // ---- reorder ------------------------------------------------------------------

        /// <summary>Moves a dragged favourite to the target favourite's place.</summary>
        public void MoveTo(LaunchItemViewModel dragged, LaunchItemViewModel target)
        {
            int from = Favorites.IndexOf(dragged), to = Favorites.IndexOf(target);
            if (from < 0 || to < 0 || from == to) return;
            Favorites.Move(from, to);
            Save();
        }

        [RelayCommand] private void MoveLeft(LaunchItemViewModel? item) => Shift(item, -1);
        [RelayCommand] private void MoveRight(LaunchItemViewModel? item) => Shift(item, +1);

        private void Shift(LaunchItemViewModel? item, int by)
        {
            var i = item is null ? -1 : Favorites.IndexOf(item);
            if (i < 0 || i + by < 0 || i + by >= Favorites.Count) return;
            Favorites.Move(i, i + by);
            Save();
        }

        // ---- commands (the view passes a possibly null item) -----------------------------

        [RelayCommand] private void Launch(LaunchItemViewModel? item) => Start(item, admin: false);

        /// <summary>The runas verb; apps only.</summary>
        [RelayCommand]
        private void LaunchAsAdmin(LaunchItemViewModel? item)
        {
            if (item is { CanRunAsAdmin: true }) Start(item, admin: true);
        }

        private void Start(LaunchItemViewModel? vm, bool admin)
        {
            if (vm is null) return;
            var item = vm.Item;
            try
            {
                var psi = new ProcessStartInfo(item.Kind == LaunchKind.StoreApp ? AppsFolder + item.Target : item.Target)
                {
                    UseShellExecute = true,
                };
                if (admin) psi.Verb = "runas";
                Process.Start(psi);
                _ctx.Host.Collapse();
            }
            catch (Exception ex)
            {
                // Also a declined UAC prompt.
                _ctx.Logger.Warn($"Starten fehlgeschlagen: {item.Name}", ex);
            }
        }

        /// <summary>A search hit becomes a favourite.</summary>
        [RelayCommand]
        private void Pin(LaunchItemViewModel? item)
        {
            if (item is null || item.IsFavorite) return;
            Favorites.Add(Create(item.Item, isFavorite: true));
            Save();
        }

        [RelayCommand]
        private void Remove(LaunchItemViewModel? item)
        {
            if (item is null || !Favorites.Remove(item)) return;
            if (ReferenceEquals(item, _editing)) CancelEdit();
            Save();
        }

        // ---- edit the target (TargetBox: Enter saves, Esc cancels) ------------------------

        [RelayCommand]
        private void BeginEdit(LaunchItemViewModel? item)
        {
            if (item is not { IsFavorite: true }) return;
            _editing = item;
            EditTarget = item.Item.Target;
            IsEditing = true;
            FocusEditRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void CommitEdit()
        {
            var target = EditTarget.Trim();
            if (_editing is { } vm && target.Length > 0 && target != vm.Item.Target)
            {
                vm.Item = vm.Item with { Target = target };
                LoadIcon(vm);
                Save();
            }
            CancelEdit();
        }

        [RelayCommand]
        private void CancelEdit()
        {
            _editing = null;
            IsEditing = false;
        }
    }
}
