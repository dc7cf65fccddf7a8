using System;
using System.IO;
using WinNotch.Core;

namespace WinNotch.App.Shell;

/// <summary>Hängt Zeilen an die Logdatei der App an; je Modul eine Instanz mit dessen Id als Quelle.</summary>
public sealed class FileLogger(string file, string source) : ILogger
{
    private static readonly object Gate = new();

    public void Info(string message) => Write("INFO", message, null);
    public void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{source}] {message}{(ex is null ? "" : " – " + ex)}{Environment.NewLine}";
        lock (Gate)
        {
            try { File.AppendAllText(file, line); }
            catch (IOException) { }
        }
    }
}
