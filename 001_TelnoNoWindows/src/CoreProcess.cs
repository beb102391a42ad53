using System.Diagnostics;
using System.IO;
using System.Text;

namespace TelnoNo.Windows;

/// <summary>
/// A bundled core under the app's cores folder, run hidden with its standard streams redirected.
/// </summary>
internal sealed class CoreProcess : IAsyncDisposable
{
    public Process Process { get; }

    public CoreProcess(string relativePath, params string[] arguments)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "cores", relativePath);
        // VpnController reports a missing file as "core-missing".
        if (!File.Exists(path)) throw new FileNotFoundException("The VPN core is missing.", path);
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path)!,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process = Process.Start(start) ?? throw new FileNotFoundException("The VPN core could not start.", path);
        // A full stderr pipe would block the core, so it is read and dropped.
        _ = DrainAsync(Process.StandardError);
    }

    public static async Task DrainAsync(StreamReader reader)
    {
        try { await reader.ReadToEndAsync(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!Process.HasExited) Process.Kill(true);
            await Process.WaitForExitAsync();
        }
        catch (InvalidOperationException) { }
        Process.Dispose();
    }
}
