using System.IO;
using System.IO.Pipes;

namespace PhantomTunnel;

/// <summary>One copy per user: a named mutex marks the first, and a named pipe carries a later
/// copy's invite link to it.</summary>
internal static class SingleInstance
{
    private static readonly string Name = "PhantomTunnel-" + Environment.UserName;
    private static Mutex? _mutex;
    private static CancellationTokenSource? _listening;

    /// <summary>True for the first copy, which then holds the mutex until Release.</summary>
    public static bool TryClaim()
    {
        var mutex = new Mutex(true, Name, out var created);
        if (!created)
        {
            mutex.Dispose();
            return false;
        }
        _mutex = mutex;
        return true;
    }

    /// <summary>Hands a link to the first copy; an empty link is not sent.</summary>
    public static void Forward(string link)
    {
        if (string.IsNullOrWhiteSpace(link)) return;
        try
        {
            using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(link);
        }
        catch (Exception ex) { Console.Error.WriteLine("single instance: " + ex.Message); }
    }

    /// <summary>Serves the pipe in the background, calling back once per link received.</summary>
    public static void Listen(Action<string> onLink)
    {
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(server);
                    var link = (await reader.ReadLineAsync(token))?.Trim();
                    if (!string.IsNullOrEmpty(link)) onLink(link);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { Console.Error.WriteLine("single instance: " + ex.Message); }
            }
        });
    }

    public static void Release()
    {
        _listening?.Cancel();
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex?.Dispose();
        _mutex = null;
    }
}
