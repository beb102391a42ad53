using System.Windows;
using TelnoNo.Core;

namespace TelnoNo.Windows;

internal sealed class MainWindow : Window
{
    private readonly ConnectionRepository repository;
    private string? picked;
    private readonly Dictionary<string, PingResult> pings = [];

    public MainWindow(ConnectionRepository repository, VpnController controller, Localization text, Action power, Action quit, string languageFile)
    {
        this.repository = repository;
        Title = Product.Name;
    }

    private IEnumerable<Location> Ordered => repository.State.ServerOrdering?.Apply(repository.State.Locations, pings, false) ?? repository.State.Locations;

    /// <summary>The node the power action connects to: the pick, or the best ping.</summary>
    public string? Target => Selection.Choose(Ordered, picked, pings)?.NodeId;
}
