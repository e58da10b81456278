using System.IO.Pipes;

namespace SyroRio.Companion.App;

/// <summary>
/// First instance owns a Mutex + listens on a named pipe.
/// On second launch, the pipe is used to forward argv (e.g. a syrorio:// URL),
/// and the second process exits — preventing duplicate tray icons
/// and duplicate hotkeys.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Global prefix makes the mutex session-wide, so launches from other sessions also see it.
    /// </summary>
    private readonly string _mutexName;
    private readonly string _pipeName;
    private Mutex? _mutex;
    private CancellationTokenSource? _serverCts;
    private NamedPipeServerStream? _activeServer;

    public SingleInstance(string name)
    {
        _mutexName = $@"Global\{name}.Mutex";
        _pipeName = $"{name}.Pipe";
    }

    public bool TryAcquire()
    {
        // Keep _mutex referenced for the whole process lifetime; disposing it frees the name for
        // another instance.
        _mutex = new Mutex(initiallyOwned: true, name: _mutexName, createdNew: out var firstInstance);
        return firstInstance;
    }

    /// <summary>Start the pipe server; the callback receives argv strings from the second launch.</summary>
    public void StartServer(Action<string> onMessage)
    {
        _serverCts = new CancellationTokenSource();
        // Fire-and-forget; the loop ends only when it is cancelled or the server is disposed.
        _ = ListenLoopAsync(onMessage, _serverCts.Token);
    }

    private async Task ListenLoopAsync(Action<string> onMessage, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // maxNumberOfServerInstances is 1, so a new server is created after each client
                // and handles one message per connection.
                var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    // Kept so Dispose can close a server blocked in WaitForConnectionAsync.
                    _activeServer = server;
                    await server.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                    // Reads until the client closes, so the client must dispose its stream for the
                    // message to arrive.
                    var message = await reader.ReadToEndAsync(token);
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        // Runs on the listener thread, not the UI thread.
                        onMessage(message.Trim());
                    }
                }
                finally
                {
                    await server.DisposeAsync();
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { /* pipe broken between accepts; retry */ }
        }
    }

    /// <summary>Forward a message (typically the second launch's argv) and return.</summary>
    public void SendToPrimary(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            // Waits up to 2s; if the primary's pipe is not up, the message is dropped and this
            // launch still exits.
            client.Connect(timeout: 2000);
            using var writer = new StreamWriter(client, System.Text.Encoding.UTF8);
            writer.Write(message);
            writer.Flush();
        }
        catch
        {
            // pipe not up yet; first instance is still starting
        }
    }

    public void Dispose()
    {
        _serverCts?.Cancel();
        // Disposing the active server unblocks a pending wait, which then lands in the
        // ObjectDisposedException break.
        try { _activeServer?.Dispose(); } catch { }
        _serverCts?.Dispose();
        _mutex?.Dispose();
    }
}
