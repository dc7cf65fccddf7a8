/*
 * Turns command-line arguments into a request and delivers it as a single JSON line over a named
 * pipe named per user. Parse checks the verb first and then fills IpcRequest fields from options
 * given in any order. Send serializes the request and writes it. Neither method throws: Parse
 * returns null with an error text, and Send returns false.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinNotch.Core.Ipc;

public sealed class IpcRequest
{
    /// <summary>alert | activity | clear | open</summary>
    public string Command { get; set; } = "alert";
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? Source { get; set; }
    public string? Id { get; set; }
    public string? Value { get; set; }
    public string? Module { get; set; }
    public int? Priority { get; set; }
    public bool Sticky { get; set; }
    public string? Sound { get; set; } // chime | alarm | gong | none
}

/// <summary>Named-Pipe-Protokoll (eine JSON-Zeile pro Verbindung), fuer App und CLI.</summary>
public static class IpcProtocol
{
    public const string Usage = """
        Toplet Notch – Meldungen an die Notch schicken

          topletnotch alert    --title TEXT [--message TEXT] [--source NAME] [--sticky] [--sound chime|alarm|gong|none]
          topletnotch activity --title TEXT [--source NAME] [--id ID] [--value TEXT] [--priority ZAHL]
          topletnotch clear    [--source NAME] [--id ID]
          topletnotch open     [--module ID]

        Beispiel Claude Code:
          topletnotch activity --source claude --title "Claude arbeitet"
          topletnotch alert --source claude --title "Claude Code fertig"
        """;

    public static readonly string[] Verbs = ["alert", "activity", "clear", "open"];

    /// <summary>Pro Benutzer, damit jeder Windows-Account seine eigene Notch bedient.</summary>
    public static string PipeName => "WinNotch-" + Environment.UserName;

    /// <summary>
    /// CamelCase naming with nulls omitted; Sticky is a non-nullable bool, so it is always written,
    /// e.g. {"command":"clear","source":"claude","sticky":false}.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static bool IsVerb(string arg) => Verbs.Contains(arg.ToLowerInvariant());

    /// <summary>Parst die Argumente samt Verb an erster Stelle. Optionen koennen in beliebiger Reihenfolge stehen.</summary>
    public static IpcRequest? Parse(string[] args, out string error)
    {
        // Callers read error only when null is returned, so on success it stays null despite its
        // non-nullable type.
        error = null!;
        if (args.Length == 0 || !IsVerb(args[0]))
        {
            error = args.Length == 0 ? "Kein Befehl angegeben." : $"Unbekannter Befehl: {args[0]}";
            return null;
        }

        var request = new IpcRequest { Command = args[0].ToLowerInvariant() };
        for (var i = 1; i < args.Length; i++)
        {
            // Consumes the next argument by advancing the loop index, so the option's value is not
            // parsed again as an option; a trailing option such as ["alert","--title"] yields an
            // empty Title.
            string Value() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i].ToLowerInvariant())
            {
                case "--title" or "-t": request.Title = Value(); break;
                case "--message" or "-m": request.Message = Value(); break;
                case "--source" or "-s": request.Source = Value(); break;
                case "--id": request.Id = Value(); break;
                case "--value": request.Value = Value(); break;
                case "--module": request.Module = Value(); break;
                case "--sound": request.Sound = Value(); break;
                // A non-numeric priority becomes null instead of producing an error.
                case "--priority": request.Priority = int.TryParse(Value(), out var p) ? p : null; break;
                case "--sticky": request.Sticky = true; break;
                // Parsing stops at the first unknown option, and the partly filled request is
                // discarded.
                default: error = $"Unbekannte Option: {args[i]}"; return null;
            }
        }
        return request;
    }

    public static bool Send(IpcRequest request, int timeoutMs = 1500)
    {
        try
        {
            // Ohne laufende Notch wuerde Connect() bis zum Timeout warten.
            // Nur verbinden, wenn der Endpunkt schon existiert.
            if (!File.Exists(@"\\.\pipe\" + PipeName)) return false;
            // Out-only, so no reply from the notch is read.
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // A timeout here throws, which the catch below turns into false.
            pipe.Connect(timeoutMs);
            // The trailing newline ends the one line sent per connection.
            var bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, Json) + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch
        {
            // Every failure, including a refused or timed-out connection, is reported as false,
            // which Program turns into exit code 1.
            return false;
        }
    }
}
