namespace WinNotch.Modules.Launcher
{
    public enum LaunchKind { App, Url, Folder, File, StoreApp }

    /// <summary>
    /// A launcher entry. Target is a path, URL or command line; for StoreApp the AUMID, started
    /// through shell:AppsFolder. Replaced as a whole (with), never changed in place.
    /// </summary>
    public sealed record LaunchItem(string Name, LaunchKind Kind, string Target);
}
