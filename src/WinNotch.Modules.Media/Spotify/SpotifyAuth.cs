/*
 * Runs Spotify's PKCE login and token refresh. LoginAsync creates a verifier, its challenge and a
 * state value, opens a TCP listener on a fixed loopback port and sends the user to the authorize
 * URL. It then reads raw HTTP request lines until one reaches /callback, answering each connection
 * with a small HTML page. Both login and refresh go through TokenAsync, which posts the form and
 * turns 400/401 replies into SpotifyException with Spotify's error_description.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace WinNotch.Modules.Media.Spotify;

/// <summary>
/// Anmeldung ohne Client-Secret: Authorization Code mit PKCE (S256) im Standardbrowser; der Code
/// kommt über eine Weiterleitung an einen Loopback-Listener zurück.
/// </summary>
public static class SpotifyAuth
{
    /// <summary>Muss im Spotify-Developer-Dashboard der App als Redirect-URI eingetragen sein.</summary>
    public const string RedirectUri = "http://127.0.0.1:43019/callback";
    /// <summary>
    /// Has to match the port in RedirectUri, or the browser's redirect reaches no listener.
    /// </summary>
    private const int Port = 43019;
    private const string Accounts = "https://accounts.spotify.com/";
    private const string Scopes = "user-read-private user-read-playback-state user-modify-playback-state " +
        "user-read-recently-played playlist-read-private playlist-read-collaborative user-library-read user-library-modify";

    /// <summary>
    /// A single shared client, so the 12-second timeout applies to every token request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Öffnet den Browser (oder <paramref name="openBrowser"/>), wartet auf die Weiterleitung und
    /// tauscht den Code gegen Tokens. <paramref name="onTokens"/> läuft noch vor der Rückgabe; wirft
    /// er, scheitert die Anmeldung mit seiner Ausnahme.
    /// </summary>
    public static async Task<SpotifyTokens> LoginAsync(string clientId, CancellationToken ct, Action<string>? openBrowser,
        Func<SpotifyTokens, Task> onTokens)
    {
        // Base64Url leaves out padding, so 32 random bytes become a 43-character verifier.
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier's ASCII bytes, as the S256 method
        // in the URL requires.
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The redirect echoes the state back, and the check below rejects any callback that
        // carries a different one.
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        var listener = new TcpListener(IPAddress.Loopback, Port);
        // Start throws if the port is already bound, for example while an earlier login is still
        // waiting.
        listener.Start();
        // Abbruch gibt den Port sofort frei, damit ein neuer Versuch ihn öffnen kann.
        using var stop = ct.Register(listener.Stop);
        // The finally block stops the listener on every exit path: success, failure or
        // cancellation.
        try
        {
            (openBrowser ?? OpenBrowser)(Accounts + "authorize?response_type=code&client_id=" + Uri.EscapeDataString(clientId)
                + "&scope=" + Uri.EscapeDataString(Scopes) + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
                + "&code_challenge_method=S256&code_challenge=" + challenge + "&state=" + state);
            while (true)
            {
                // Connections are handled one at a time; cancelling the token ends the wait, and
                // the registered Stop also closes the socket.
                using var client = await listener.AcceptTcpClientAsync(ct);
                using var stream = client.GetStream();
                var query = await ReadCallbackAsync(stream, ct);
                // Andere Pfade (z. B. favicon.ico) beantworten und weiter warten.
                if (query is null) { await RespondAsync(stream, "404 Not Found", ""); continue; }
                var error = query["error"];
                // An error parameter, a state mismatch or a missing code ends the login. The 400
                // status is set here, not taken from an HTTP reply.
                if (error is not null || query["state"] != state || query["code"] is not { } code)
                {
                    await RespondAsync(stream, "200 OK", Page("Anmeldung abgebrochen – du kannst dieses Fenster schließen."));
                    throw new SpotifyException(400, "Spotify-Anmeldung abgebrochen: " + (error ?? "ungültige Antwort"));
                }
                try
                {
                    // oldRefresh is null here, so a reply without refresh_token yields an empty
                    // refresh token.
                    var tokens = await TokenAsync(new()
                    {
                        ["grant_type"] = "authorization_code",
                        ["code"] = code,
                        ["redirect_uri"] = RedirectUri,
                        ["client_id"] = clientId,
                        ["code_verifier"] = verifier,
                    }, null, ct);
                    // The caller's callback runs before the browser gets its success page, so the
                    // user sees "connected" only after it has finished without throwing.
                    await onTokens(tokens);
                    await RespondAsync(stream, "200 OK", Page("Mit Spotify verbunden – du kannst dieses Fenster schließen."));
                    return tokens;
                }
                catch
                {
                    // Covers failures in both the token exchange and onTokens: the browser gets a
                    // failure page, then the original exception is rethrown unchanged.
                    await RespondAsync(stream, "200 OK", Page("Anmeldung fehlgeschlagen – bitte in WinNotch erneut versuchen."));
                    throw;
                }
            }
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Kommt kein neuer Refresh-Token zurück, bleibt der alte gültig. Ein widerrufener Grant wirft
    /// SpotifyException 400/401; Netz- und Serverfehler werfen andere Ausnahmen.
    /// </summary>
    public static Task<SpotifyTokens> RefreshAsync(string clientId, string refreshToken, CancellationToken ct) =>
        TokenAsync(new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = clientId,
        }, refreshToken, ct);

    /// <summary>
    /// A 400 or 401 reply throws SpotifyException. Any other non-success status throws from
    /// EnsureSuccessStatusCode.
    /// </summary>
    private static async Task<SpotifyTokens> TokenAsync(Dictionary<string, string> form, string? oldRefresh, CancellationToken ct)
    {
        using var resp = await Http.PostAsync(Accounts + "api/token", new FormUrlEncodedContent(form), ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            var msg = text;
            try
            {
                using var err = JsonDocument.Parse(text);
                // A null description falls back to the raw body, and so does a body that is not
                // JSON.
                if (err.RootElement.TryGetProperty("error_description", out var d)) msg = d.GetString() ?? text;
            }
            catch (JsonException) { /* kein JSON-Fehlerobjekt */ }
            throw new SpotifyException((int)resp.StatusCode, msg);
        }
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(text);
        // access_token and expires_in are required, because GetProperty throws if either is
        // missing. With expires_in 3600 the stored expiry lies 3540 s ahead.
        var root = doc.RootElement;
        // Only a string refresh_token is taken; otherwise the old token is kept, or "" when there
        // is none.
        var refresh = root.TryGetProperty("refresh_token", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : oldRefresh ?? "";
        // Eine Minute Puffer vor dem Ablauf.
        return new SpotifyTokens(root.GetProperty("access_token").GetString()!, refresh,
            DateTimeOffset.UtcNow.AddSeconds(root.GetProperty("expires_in").GetInt32() - 60));
    }

    /// <summary>Liest die Anfragezeile; null, wenn sie nicht an /callback geht.</summary>
    private static async Task<System.Collections.Specialized.NameValueCollection?> ReadCallbackAsync(Stream stream, CancellationToken ct)
    {
        // leaveOpen keeps the stream usable for RespondAsync after the reader is disposed.
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
        // "GET /callback?code=…&state=… HTTP/1.1"
        var parts = (await reader.ReadLineAsync(ct))?.Split(' ');
        // An empty request or a closed connection leaves ReadLineAsync returning null, which also
        // gives null here, and the caller answers 404.
        if (parts is not { Length: >= 2 } || !parts[1].StartsWith("/callback", StringComparison.Ordinal)) return null;
        var q = parts[1].IndexOf('?');
        // "/callback?code=a&state=b" yields code and state. A path without '?' gives an empty
        // collection, which then fails the code check.
        return HttpUtility.ParseQueryString(q < 0 ? "" : parts[1][(q + 1)..]);
    }

    private static async Task RespondAsync(Stream stream, string status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        // Content-Length counts UTF-8 bytes, not characters, since umlauts and dashes in the pages
        // take several bytes each.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                                           $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
        }
        catch (IOException) { /* Browser schon zu */ }
    }

    /// <summary>
    /// The message is HTML-encoded before it goes into the page.
    /// </summary>
    private static string Page(string text) =>
        "<!doctype html><meta charset=\"utf-8\"><title>WinNotch</title>" +
        "<body style=\"font-family:Segoe UI,sans-serif;background:#101012;color:#fff;padding:48px\">" +
        WebUtility.HtmlEncode(text) + "</body>";

    /// <summary>
    /// UseShellExecute lets the OS open the URL in the default browser; the returned process, if
    /// any, is disposed at once.
    /// </summary>
    private static void OpenBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
