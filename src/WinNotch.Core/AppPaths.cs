namespace WinNotch.Core;

/// <summary>Ablageorte der App; jeder Ordner wird beim ersten Zugriff angelegt.</summary>
public static class AppPaths
{
    private static readonly Lazy<string> _dataDir = new(() => Create(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinNotch")));
    private static readonly Lazy<string> _picturesDir = new(() => Create(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "WinNotch")));

    /// <summary>Einstellungen, Moduldaten und Log.</summary>
    public static string DataDir => _dataDir.Value;

    /// <summary>Gespeicherte Screenshots.</summary>
    public static string PicturesDir => _picturesDir.Value;

    private static string Create(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
