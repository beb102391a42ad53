/*
 * Only the first matching option, in the order checked, decides the mode, and every mode other
 * than the app blocks on its task and then returns 0.
 */
namespace TelnoNo.Windows;

internal static class Program
{
    /// <summary>
    /// The helper and the diagnostics runs are modes of this same executable; without one, the app
    /// starts.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Null when the option is missing or is the last argument, so "--broker" with no pipe name
        // falls through to the later checks.
        string? Option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        if (Option("--broker") is { } pipe) VpnBroker.ServeAsync(pipe).GetAwaiter().GetResult();
        else if (Option("--live-diagnostics") is { } live)
            LiveDiagnostics.RunAsync(live, args.Contains("--inspect"), Option("--protocol"), args.Contains("--test-expiry")).GetAwaiter().GetResult();
        else if (Option("--cdn-diagnostics") is { } cdn) CdnDiagnostics.RunAsync(cdn, args.Contains("--tun")).GetAwaiter().GetResult();
        else if (Option("--cdn-docker") is { } docker) CdnDiagnostics.RunDockerAsync(docker).GetAwaiter().GetResult();
        else
        {
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
        return 0;
    }
}
