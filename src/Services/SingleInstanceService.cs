/*
 * Keeps one running instance per session. TryAcquireSingleInstance claims a named mutex, and a
 * process that finds it already taken can forward its arguments with
 * SendArgsToExistingInstanceAsync. They go to the pipe listener started by StartIpcServer, which
 * raises FileOpenedInExistingInstance. Each message is a 4-byte length followed by the arguments
 * as UTF-8 text joined with newlines. Release stops the listener and gives up the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MarkdownReaderWin10.Services;

public static class SingleInstanceService
{
    private const string PipeName = "MarkdownReaderWin10_SingleInstance_Pipe";
    private const string MutexName = "Local\\MarkdownReaderWin10_SingleInstance_Mutex";

    private static Mutex? _mutex;
    private static CancellationTokenSource? _cts;

    public static event Action<string[]>? FileOpenedInExistingInstance;

    public static bool TryAcquireSingleInstance()
    {
        // Returns true only when this call created the mutex; otherwise another process already
        // holds the name and this one does not own it.
        _mutex = new Mutex(true, MutexName, out bool createdNew);
        return createdNew;
    }

    public static async Task SendArgsToExistingInstanceAsync(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 1200 ms; a timeout or any write failure is swallowed, and the
            // arguments are not delivered.
            await client.ConnectAsync(1200);
            
            string payload = string.Join("\n", args);
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            
            using var writer = new BinaryWriter(client);
            // BinaryWriter writes the Int32 length as four little-endian bytes, which the server's
            // ReadInt32 reads back before ReadBytes.
            writer.Write(bytes.Length);
            writer.Write(bytes);
            await client.FlushAsync();
        }
        catch
        {
            // Ignore errors if main instance closes it or pipe fails
        }
    }

    public static void StartIpcServer()
    {
        _cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // A fresh server instance per iteration serves one client and is disposed
                    // before the next wait begins.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_cts.Token);
                    
                    using var reader = new BinaryReader(server);
                    int length = reader.ReadInt32();
                    byte[] bytes = reader.ReadBytes(length);
                    string payload = Encoding.UTF8.GetString(bytes);
                    
                    // Empty entries are removed, so an empty payload or blank arguments alone
                    // raise no event.
                    string[] files = payload.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    if (files.Length > 0)
                    {
                        // Raised on a thread-pool thread, not on a UI thread.
                        FileOpenedInExistingInstance?.Invoke(files);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancel in Release ends the wait with OperationCanceledException and exits
                    // the loop; any other error, such as a truncated message, just starts the next
                    // wait.
                    break;
                }
                catch
                {
                    // keep listening
                }
            }
        }, _cts.Token);
    }

    public static void Release()
    {
        try
        {
            _cts?.Cancel();
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
        catch
        {
        }
    }
}
