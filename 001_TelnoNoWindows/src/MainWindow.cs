/*
 * Builds the whole window in code. Every repository change rebuilds it from scratch, while
 * controller changes only rewrite the status texts and the power button in place. Redraw picks
 * either the sign-in card or the header, sidebar and body. Each signed-in redraw also compares the
 * catalog with the last one, and new or updated locations start pings whose results feed the
 * ordering, the smart choice and further redraws. Inputs, status texts, the power button and both
 * scroll viewers outlive a redraw, so they must leave the old tree before being placed again.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelnoNo.Core;

namespace TelnoNo.Windows;

/// <summary>
/// The app's one window, built in code from Design's helpers: sign-in, status and power, locations,
/// subscription, message, update, the inbox list, language and sign-out. It redraws on the
/// repository's changes and updates the status in place on the controller's.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly ConnectionRepository repository;
    private readonly VpnController controller;
    private readonly Localization text;
    private readonly Action quit;
    private readonly string languageFile;
    /// <summary>
    /// Kept across redraws, so text typed on the sign-in card survives a redraw caused by a sync or
    /// a ping.
    /// </summary>
    private readonly TextBox username = new() { Height = Design.FieldHeight, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly PasswordBox password = new() { Height = Design.FieldHeight, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Rewritten in place by UpdateStatus, so a tunnel change needs no redraw; updateStatus is also
    /// placed in the inbox view so download progress shows there.
    /// </summary>
    private readonly TextBlock status = Design.Text("", 22, weight: FontWeights.SemiBold), server = Design.Text("", 14, Design.Secondary),
        traffic = Design.Text("", 13, Design.Secondary), error = Design.Text("", 13, Design.Error), updateStatus = Design.Text("", 13, Design.Secondary);
    /// <summary>
    /// Built once with the power action passed to the constructor; its label and enabled state are
    /// set only in UpdateStatus.
    /// </summary>
    private readonly Button powerButton;
    /// <summary>Kept across redraws, so a list being read keeps its place; only their content is replaced.</summary>
    private readonly ScrollViewer sidebar = new() { Width = Design.SidebarWidth, Background = Design.Dashboard }, body = new() { Padding = new(20) };
    /// <summary>
    /// Keyed by node id. A placeholder PingResult(null, true) is written before each ping and is
    /// replaced by the measured time, or by null milliseconds when the ping fails.
    /// </summary>
    private readonly Dictionary<string, PingResult> pings = [];
    /// <summary>
    /// Pages gathered since the inbox was opened; OpenInbox clears them and LoadPage appends.
    /// </summary>
    private readonly List<AppNotice> notices = [];
    /// <summary>
    /// Null before the first signed-in drawing and again after sign-out, so the next non-empty
    /// catalog counts as entirely added.
    /// </summary>
    private Location[]? previousCatalog;
    /// <summary>
    /// picked is the chosen node id, and null stands for the smart location; loginError comes from
    /// SignIn and takes the place of the state's issue.
    /// </summary>
    private string? picked, loginError;
    /// <summary>The language choice: "system", "en" or "fa".</summary>
    private string language;
    /// <summary>
    /// Page that the "more" button asks for; null when the last answer said there is none.
    /// </summary>
    private int? nextPage;
    /// <summary>
    /// inbox decides whether the body shows the inbox or home; updating keeps a second RunUpdate
    /// from starting while one is downloading.
    /// </summary>
    private bool inbox, updating;

    public MainWindow(ConnectionRepository repository, VpnController controller, Localization text, Action power, Action quit, string languageFile)
    {
        this.repository = repository;
        this.controller = controller;
        this.text = text;
        this.quit = quit;
        this.languageFile = languageFile;
        // The choice kept from the last run applies instead of "system".
        language = File.Exists(languageFile) ? File.ReadAllText(languageFile).Trim() : "system";
        // Set before the first Redraw so that the first drawing is already in the chosen language.
        text.SetLanguage(language);
        Title = Product.Name;
        // Base size of 1200 by 900, multiplied by the window scale.
        Width = 1200 * Design.WindowScale;
        Height = 900 * Design.WindowScale;
        Background = Design.Canvas;
        powerButton = Design.Action("", power);
        powerButton.Height = Design.ActionHeight;
        powerButton.MinWidth = 180;
        // BeginInvoke queues the handlers on this window's dispatcher, so the controls are touched
        // on the thread that owns them whichever thread raises the events.
        repository.Changed += () => Dispatcher.BeginInvoke(Redraw);
        controller.Changed += () => Dispatcher.BeginInvoke(UpdateStatus);
        Redraw();
    }

    /// <summary>
    /// Read afresh on each access, so new pings or a new ordering take effect on the next read;
    /// with no ordering the catalog order is used as it is.
    /// </summary>
    private IEnumerable<Location> Ordered => repository.State.ServerOrdering?.Apply(repository.State.Locations, pings, false) ?? repository.State.Locations;

    /// <summary>The node the power action connects to: the pick, or the best ping.</summary>
    public string? Target => Selection.Choose(Ordered, picked, pings)?.NodeId;

    private void Redraw()
    {
        var state = repository.State;
        // Set on every redraw, so a language change to Persian flips the layout right to left.
        FlowDirection = text.Persian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Signing out also leaves the inbox and forgets the catalog, so after the next sign-in
        // home shows first and every location gets pinged.
        if (!state.SignedIn)
        {
            inbox = false;
            previousCatalog = null;
            Content = Scaled(SignInView(state));
            return;
        }
        // Runs before the sidebar is built, so the placeholder ping entries it writes are already
        // shown in this same drawing.
        CheckCatalog();
        var root = new DockPanel();
        var header = Row(Design.Logo(32), Design.Text(state.DisplayName, 16, weight: FontWeights.SemiBold));
        header.Margin = new(16, 12, 16, 12);
        header.Children.Add(Design.IconButton("bell", text["notifications"], OpenInbox));
        // The unread count appears only when it is above zero.
        if (state.UnreadNotifications > 0) header.Children.Add(Design.Text(state.UnreadNotifications.ToString(), 13, Design.PrimaryText, FontWeights.Bold));
        header.Children.Add(LanguageChoice());
        header.Children.Add(Design.IconButton("logout", text["sign_out"], SignOut));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        // The kept viewers leave the panel of the previous drawing first.
        foreach (var viewer in new[] { sidebar, body }) (viewer.Parent as Panel)?.Children.Remove(viewer);
        sidebar.Content = LocationList();
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);
        body.Content = inbox ? InboxView() : HomeView(state);
        root.Children.Add(body);
        Content = Scaled(root);
        // Needed on every redraw because the power button's enabled state also depends on the
        // repository state, whose changes trigger only Redraw.
        UpdateStatus();
    }

    private FrameworkElement Scaled(FrameworkElement content)
    {
        // A LayoutTransform rather than a RenderTransform, so layout measures the scaled size and
        // the content fits the window.
        content.LayoutTransform = new ScaleTransform(Design.UiScale, Design.UiScale);
        return content;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            // Each child gets a 10-unit gap on its trailing side and is centred vertically; a
            // child that is not a FrameworkElement is added unchanged.
            if (child is FrameworkElement element) { element.Margin = new(0, 0, 10, 0); element.VerticalAlignment = VerticalAlignment.Center; }
            row.Children.Add(child);
        }
        return row;
    }

    private static StackPanel Stack(params UIElement?[] children)
    {
        var stack = new StackPanel();
        // OfType drops null children, so callers can pass null for a section that is absent.
        foreach (var child in children.OfType<FrameworkElement>())
        {
            // The fields kept across redraws leave the panel of the previous drawing first.
            (child.Parent as Panel)?.Children.Remove(child);
            // Overwrites any margin the child had, so every stacked item ends with a 12-unit gap.
            child.Margin = new(0, 0, 0, 12);
            stack.Children.Add(child);
        }
        return stack;
    }

    private FrameworkElement SignInView(ClientState state)
    {
        // The state's issue is a localization key, translated here; a sign-in error takes its
        // place.
        var message = loginError ?? (state.Issue is { } issue ? text[issue] : null);
        var form = Stack(Design.Logo(96), Design.Text(Product.Name, 24, weight: FontWeights.SemiBold, alignment: TextAlignment.Center),
            Design.Text(text["username"], 13, Design.Secondary), username, Design.Text(text["password"], 13, Design.Secondary), password,
            message is null ? null : Design.Text(message, 13, Design.Error), Design.Action(text["sign_in"], SignIn));
        var card = Design.Card(form, 28);
        card.Width = 380;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        return card;
    }

    private async void SignIn()
    {
        // Cleared first, so an error from an earlier attempt disappears once an attempt succeeds.
        loginError = null;
        try
        {
            await repository.LoginAsync(username.Text, password.Password, default);
            // The password is cleared only after the login succeeds; a failed attempt keeps it for
            // a retry.
            password.Clear();
            // The tests show SyncAsync returning false rather than throwing on a network failure,
            // so a failed first sync shows through the state instead of loginError.
            await repository.SyncAsync(true, false);
        }
        catch (ArgumentException) { loginError = text["login_invalid"]; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException) { loginError = text["login_failed"]; }
        // Setting loginError raises no event, so this redraw is what shows the error or, after a
        // success, the home view.
        Redraw();
    }

    private async void SignOut()
    {
        // The tunnel is taken down before the session ends.
        await controller.DisconnectAsync();
        await repository.LogoutAsync();
        // No redraw is called here; the cleared pick shows on the next redraw.
        picked = null;
    }

    private ComboBox LanguageChoice()
    {
        string[] choices = ["system", "en", "fa"];
        // An unknown stored value gives index -1, which Math.Max turns into 0. For example, a file
        // holding "de" shows the system entry while the language field still keeps "de".
        var box = new ComboBox { ItemsSource = new[] { text["language_system"], "English", "فارسی" }, SelectedIndex = Math.Max(0, Array.IndexOf(choices, language)), MinWidth = 110 };
        box.SelectionChanged += (_, _) =>
        {
            language = choices[box.SelectedIndex];
            text.SetLanguage(language);
            // The folder of the language file is created first, so the first save works on a fresh
            // machine.
            Directory.CreateDirectory(Path.GetDirectoryName(languageFile)!);
            File.WriteAllText(languageFile, language);
            // Queued rather than called, because Redraw replaces this combo box while its own
            // event is still running.
            Dispatcher.BeginInvoke(Redraw);
        };
        return box;
    }

    private UIElement LocationList()
    {
        var list = new StackPanel { Margin = new(12) };
        list.Children.Add(Design.Text(text["locations"], 13, Design.Secondary));
        // The smart entry comes first and uses a null node, which matches the initial pick, so it
        // is the one highlighted at the start.
        list.Children.Add(LocationButton(null, text["smart_location"], ""));
        // Each detail line is the protocol label and a localized "ping_" plus grade key; a node
        // with no entry yet is graded from PingResult(null).
        foreach (var location in Ordered)
            list.Children.Add(LocationButton(location.NodeId, location.Name,
                location.ProtocolLabel + " · " + text["ping_" + pings.GetValueOrDefault(location.NodeId, new PingResult(null)).Grade]));
        return list;
    }

    private Button LocationButton(string? node, string name, string detail)
    {
        // A click stores the node and redraws, so the highlighted border moves to the new pick.
        var button = Design.Action(Stack(Design.Text(name, 14, weight: FontWeights.SemiBold), Design.Text(detail, 12, Design.Secondary)), () =>
        {
            picked = node;
            Redraw();
        }, true);
        button.Margin = new(0, 8, 0, 0);
        button.Padding = new(12, 8, 12, 0);
        if (picked == node) button.BorderBrush = Design.SelectionBorder;
        return button;
    }

    /// <summary>
    /// Pings every location at the first catalog and whenever a sync adds or updates one.
    /// </summary>
    private void CheckCatalog()
    {
        var current = repository.State.Locations;
        // An empty catalog leaves previousCatalog as it was, so the first non-empty one still
        // counts as entirely added.
        if (current.Length == 0) return;
        // The first catalog counts as all added; for example, five locations give (5 added, 0
        // updated).
        var changes = previousCatalog is null ? new ServerCatalogChanges(current.Length, 0) : ServerCatalogChanges.Between(previousCatalog, current);
        previousCatalog = current;
        // Removals alone, or no change, start no pings.
        if (changes.Added + changes.Updated == 0) return;
        // Every location is pinged again, not just the changed ones, and placeholders go in first
        // for all of them.
        foreach (var location in current) pings[location.NodeId] = new PingResult(null, true);
        // Not awaited; each ping ends with its own Redraw, so N locations cause N redraws.
        foreach (var location in current) _ = PingAsync(location);
    }

    private async Task PingAsync(Location location)
    {
        // Stays null unless a ping succeeds. The host below splits an AmneziaWG endpoint at its
        // last colon, so "awg.example.net:51820" pings "awg.example.net"; an endpoint with no
        // colon, or one at index 0, is used whole.
        long? milliseconds = null;
        // An AmneziaWG endpoint is host:port; the others are a bare host.
        var host = location.Protocol == "amneziawg" && location.Endpoint?.LastIndexOf(':') is > 0 and var colon
            ? location.Endpoint[..colon].Trim('[', ']') : location.Endpoint;
        try
        {
            using var ping = new Ping();
            // Times out after 3000 ms; any status other than Success leaves the result null.
            if (host is not null && await ping.SendPingAsync(host, 3000) is { Status: IPStatus.Success } reply) milliseconds = reply.RoundtripTime;
        }
        catch (PingException) { }
        pings[location.NodeId] = new PingResult(milliseconds);
        Redraw();
    }

    private UIElement HomeView(ClientState state)
    {
        // The tunnel card reuses the kept status fields and power button; Stack moves them out of
        // their previous parent.
        var tunnel = Stack(status, server, traffic, error, powerButton);
        UIElement? subscription = null, message = null, update = null;
        if (state.Subscription is { } plan)
        {
            // The plan name follows the current language and falls back to empty. The bar has a
            // maximum of 1, so Fraction is shown as a share: 0.25 fills a quarter.
            subscription = Design.Card(Stack(Design.Text(plan.LocalizedName(text.Language) ?? "", 16, weight: FontWeights.SemiBold),
                Design.Text(plan.TimeRemaining(DateTimeOffset.Now, text.Persian), 13, Design.Secondary),
                new ProgressBar { Maximum = 1, Value = plan.Fraction, Height = 8, Foreground = Design.Primary, Background = Design.Neutral, BorderThickness = new(0) }));
        }
        if (state.Message is { } words)
            message = Design.Card(Row(Design.Text(words, 14), Design.IconButton("close", text["dismiss"], () => _ = repository.DismissMessageAsync())));
        // A required update stands alone as a warning unless an update is also offered, in which
        // case the warning becomes the first line of the update card.
        if (state.UpdateRequired) update = Design.Text(text["update_required"], 14, Design.Warning);
        if (state.Update is { } available)
            update = Design.Card(Stack(update, Design.Text(available.Message ?? "", 14), Design.Action(text["update_action"], () => RunUpdate(available)), updateStatus));
        // Order from top to bottom: tunnel, issue, plan, message, update; null sections are
        // dropped by Stack.
        return Stack(Design.Card(tunnel), state.Issue is { } issue ? Design.Text(text[issue], 13, Design.Warning) : null, subscription, message, update);
    }

    private void UpdateStatus()
    {
        var tunnel = controller.Status;
        var state = repository.State;
        // Any phase other than the three named ones reads as disconnected.
        status.Text = text[tunnel.Phase switch
        {
            VpnPhase.Connected => "status_connected",
            VpnPhase.Connecting => "status_connecting",
            VpnPhase.Disconnecting => "status_disconnecting",
            _ => "status_disconnected"
        }];
        server.Text = tunnel.ServerName ?? "";
        // Traffic counters show only while connected.
        traffic.Text = tunnel.Phase == VpnPhase.Connected ? text.Format("received", Bytes(tunnel.Received)) + "   " + text.Format("sent", Bytes(tunnel.Sent)) : "";
        error.Text = tunnel.Error is { } code ? text[code] : "";
        // Connecting offers cancel, Idle offers connect, and every other phase offers disconnect.
        powerButton.Content = text[tunnel.Phase == VpnPhase.Connecting ? "power_cancel" : tunnel.Phase == VpnPhase.Idle ? "power_connect" : "power_disconnect"];
        // Disabled while disconnecting, while the account is inactive, or while an update is
        // required.
        powerButton.IsEnabled = tunnel.Phase != VpnPhase.Disconnecting && state.Active && !state.UpdateRequired;
    }

    /// <summary>
    /// Below 1 MiB the value is shown in KB with one decimal, below 1 GiB in MB, and above that in
    /// GB with two decimals. For example, 512 gives "0.5 KB", 1536 gives "1.5 KB", and 5242880
    /// gives "5 MB".
    /// </summary>
    private static string Bytes(long value) => value < 1 << 20 ? $"{value / 1024.0:0.#} KB" : value < 1 << 30 ? $"{value / 1048576.0:0.#} MB" : $"{value / 1073741824.0:0.##} GB";

    private async void RunUpdate(AppUpdate update)
    {
        // Runs on the UI thread, so checking and setting the flag cannot interleave between two
        // clicks.
        if (updating) return;
        updating = true;
        try
        {
            // The client lives only for the download and is disposed when the try block ends.
            using var http = new HttpClient(WindowsHttpTransport.Create());
            // Progress is created on the UI thread, so its callbacks run there and can write
            // updateStatus directly.
            var installer = await WindowsUpdater.DownloadAsync(update, Path.Combine(Path.GetTempPath(), Product.Name + "-update"), http,
                new Progress<int>(percent => updateStatus.Text = text.Format("update_progress", percent)), default);
            // quit runs only after the installer has started without throwing.
            WindowsUpdater.StartInstaller(installer, text.Persian);
            quit();
        }
        catch (Exception)
        {
            // Any failure, during the download or the installer start, shows the same message.
            updateStatus.Text = text["update_failed"];
        }
        finally
        {
            // Reset in finally, so a failed update can be tried again.
            updating = false;
        }
    }

    private async void OpenInbox()
    {
        // The flag is set before the load, so the redraw at the end of LoadPage shows the inbox.
        inbox = true;
        // Cleared so that page 0 starts a fresh list instead of appending to the last visit.
        notices.Clear();
        await LoadPage(0);
    }

    /// <summary>
    /// Shows a page of the history and marks the unseen items on it as seen.
    /// </summary>
    private async Task LoadPage(int page)
    {
        try
        {
            // A null answer returns at once and skips the redraw below.
            if (await repository.InboxAsync(true, page) is not { } result) return;
            // Appended, so each "more" click extends the list rather than replacing it.
            notices.AddRange(result.Items);
            nextPage = result.NextPage;
            // The unseen ids are marked by a second request for the same page. The notices already
            // added keep their old SeenAt, so they stay bold until the inbox is opened again.
            var unseen = result.Items.Where(x => x.SeenAt is null).Select(x => x.Id).ToArray();
            if (unseen.Length > 0) await repository.InboxAsync(true, page, unseen);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            // Modal, and the redraw after it still shows whatever pages loaded before the failure.
            MessageBox.Show(this, text["inbox_failed"], Product.Name);
        }
        // Reached after a page is added or after a failure message.
        Redraw();
    }

    private UIElement InboxView()
    {
        // The back button only flips the flag and redraws; the loaded notices stay until the next
        // OpenInbox.
        var list = Stack(Row(Design.IconButton("back", text["back"], () => { inbox = false; Redraw(); }), Design.Text(text["notifications"], 18, weight: FontWeights.SemiBold)), updateStatus);
        if (notices.Count == 0) list.Children.Add(Design.Text(text["inbox_empty"], 14, Design.Secondary));
        foreach (var notice in notices)
        {
            // Unseen notices are bold, and seen ones are semi-bold.
            var title = Design.Text(notice.Title, 14, weight: notice.SeenAt is null ? FontWeights.Bold : FontWeights.SemiBold);
            // Notices that can be read in place become cards showing their message; the others
            // become buttons.
            FrameworkElement item = notice.CanReadInPlace
                ? Design.Card(Stack(title, Design.Text(notice.Message, 13, Design.Secondary)), 14)
                : Design.Action(title, () =>
                {
                    // An update notice carrying an update starts the same download as the home
                    // card; any other notice opens in a message box.
                    if (notice is { Kind: "update", Update: { } update }) RunUpdate(update);
                    else MessageBox.Show(this, notice.Message, notice.Title);
                }, true);
            item.Margin = new(0, 0, 0, 8);
            list.Children.Add(item);
        }
        // Captures the current next page, so a click loads exactly that page and appends it.
        if (nextPage is { } next) list.Children.Add(Design.Action(text["inbox_more"], () => _ = LoadPage(next), true));
        return list;
    }
}
