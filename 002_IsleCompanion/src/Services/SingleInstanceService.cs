using System.IO.Pipes;

namespace IsleCompanion.Services;

/// <summary>
/// One running app per user: the first instance holds a lock file and listens on a named pipe (a Unix
/// socket on Linux); a later launch hands its link or the activate message over that pipe and exits.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    private readonly string _lockPath;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private FileStream? _lock;

    public SingleInstanceService(string? name = null)
    {
        name ??= "EvolutionCompanion-" + Environment.UserName;
        _pipeName = name;
        _lockPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "VelsaLio.EvolutionCompanion.Alpha", name + ".lock");
    }

    /// <summary>
    /// True for the first instance, which keeps the lock until Dispose; false while another holds it.
    /// </summary>
    public bool TryStart()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
            _lock ??= new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Waits a few seconds for the first instance to listen; a link that cannot be delivered is dropped.
    /// </summary>
    public void SendCallback(string callback)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            client.Connect(5000);
            using var writer = new StreamWriter(client);
            writer.Write(callback);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Console.WriteLine("Could not reach the running Evolution Companion: " + exception.Message);
        }
    }

    /// <summary>
    /// Each message arrives on a background thread, one connection per message, until Dispose.
    /// </summary>
    public void ListenForCallbacks(Action<string> onCallback) => _ = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(server);
                var callback = (await reader.ReadToEndAsync(_stop.Token)).Trim();
                if (callback.Length > 0) onCallback(callback);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception)
            {
                Console.WriteLine("Instance callback failed: " + exception.Message);
                await Task.Delay(500);
            }
        }
    });

    public void Dispose()
    {
        _stop.Cancel();
        _lock?.Dispose();
        _lock = null;
    }
}
