/*
 * Accepts newline-terminated JSON requests over a named pipe in a background loop and passes each
 * decoded request to the handle callback. ListenAsync keeps one waiting server instance at a time.
 * It hands each connection to ServeAsync without awaiting it and immediately opens the next
 * instance. Dispose cancels the shared token, which ends the wait loop and any reads still in
 * progress.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WinNotch.Core;
using WinNotch.Core.Ipc;

namespace WinNotch.App.Shell;

/// <summary>
/// Nimmt die JSON-Zeilen der Kommandozeile an (eine je Verbindung). Sobald sich ein Client
/// verbindet, wartet schon die nächste Instanz; leere Verbindungen (die CLI prüft die Pipe mit
/// File.Exists) werden übergangen.
/// </summary>
public sealed class PipeServer(Action<IpcRequest> handle, ILogger log) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// The loop runs on the thread pool, so handle is called off the UI thread.
    /// </summary>
    public void Start() => _ = Task.Run(ListenAsync);

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // MaxAllowedServerInstances lets a new instance be created while earlier connections
            // are still being served.
            var pipe = new NamedPipeServerStream(IpcProtocol.PipeName, PipeDirection.In,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop after releasing the unconnected
                // instance.
                await pipe.DisposeAsync();
                return;
            }
            catch (IOException ex)
            {
                await pipe.DisposeAsync();
                log.Warn("Pipe nicht bereit", ex);
                // After an I/O failure the loop waits a second before retrying, so it does not
                // spin.
                await Task.Delay(1000);
                continue;
            }
            // Not awaited, so a slow client does not hold up the next connection.
            _ = ServeAsync(pipe);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            using var reader = new StreamReader(pipe);
            var line = await reader.ReadLineAsync(_stop.Token);
            // Only the first line is read. A connection that sends nothing is dropped without
            // logging.
            if (string.IsNullOrWhiteSpace(line)) return;
            // A JSON literal null deserializes to null and is skipped.
            if (JsonSerializer.Deserialize<IpcRequest>(line, IpcProtocol.Json) is { } request) handle(request);
        }
        catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException)
        {
            log.Warn("Pipe-Anfrage verworfen", ex);
        }
    }

    public void Dispose() => _stop.Cancel();
}
