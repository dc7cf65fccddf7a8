namespace WinNotch.Modules.Media.Spotify;

/// <summary>
/// Fehlerantwort von Spotify mit ihrem HTTP-Status. SpotifyClient bildet PREMIUM_REQUIRED auf 403
/// und NO_ACTIVE_DEVICE auf 404 ab.
/// </summary>
public sealed class SpotifyException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;

    public bool PremiumRequired => Status == 403;
    public bool NoActiveDevice => Status == 404;
    /// <summary>Dev-Mode-Apps laufen nur, solange der Besitzer der App Premium hat.</summary>
    public bool AppOwnerPremiumRequired => Status == 403 && Message.Contains("owner of the app", StringComparison.OrdinalIgnoreCase);
}
