/*
 * Launches the AmneziaWG helper and hands its pipe to callers through Pipe. StartAsync opens a
 * single-instance server end under a fresh random name before it starts awg.exe with that name,
 * passes the helper's standard output to CoreProcess.DrainAsync without awaiting it, and then
 * waits for the helper to connect. Pipe throws before a start and after disposal.
 */
using System.IO;
using System.IO.Pipes;

namespace TelnoNo.Windows;

/// <summary>
/// The AmneziaWG helper, talking to AwgEngine over a named pipe with a fresh name per start.
/// </summary>
internal sealed class AwgService : IAsyncDisposable
{
    private NamedPipeServerStream? pipe;
    private CoreProcess? helper;

    public Stream Pipe => pipe ?? throw new InvalidOperationException("AmneziaWG is not started");

    public async Task StartAsync(CancellationToken ct)
    {
        var name = "telnono-awg-" + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        helper = new CoreProcess(Path.Combine("awg", "awg.exe"), "--pipe", name);
        _ = CoreProcess.DrainAsync(helper.Process.StandardOutput);
        await pipe.WaitForConnectionAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        pipe?.Dispose();
        pipe = null;
        if (helper is not null) await helper.DisposeAsync();
        helper = null;
    }
}
