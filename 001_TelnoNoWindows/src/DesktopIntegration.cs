/*
 * Puts the app in the Windows notification area, with a right-click menu to open the window,
 * toggle the tunnel or quit. The status delegates are re-read on demand rather than cached. Menu
 * labels are refreshed each time the menu opens, and Update keeps the tooltip current and shows a
 * balloon for selected phase changes. Menu actions are queued onto the window's dispatcher, and
 * Dispose hides the icon before releasing it.
 */
namespace TelnoNo.Windows;

using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Core;
using WinApplication = System.Windows.Application;

internal sealed class DesktopIntegration : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu = new();
    private readonly ToolStripMenuItem open = new(), connect = new(), exit = new();
    private readonly Icon drawingIcon;
    private readonly Window window;
    private readonly Func<ClientState> client;
    private readonly Func<VpnStatus> tunnel;
    private readonly Localization text;
    private VpnPhase? notified;
    private bool backgroundNotice;

    public DesktopIntegration(Window window, Func<ClientState> client, Func<VpnStatus> tunnel, Localization text, Action power, Action quit)
    {
        this.window = window;
        this.client = client;
        this.tunnel = tunnel;
        this.text = text;
        // The resource lookup result is dereferenced with !, so a missing icon resource makes the
        // constructor fail.
        using var stream = WinApplication.GetResourceStream(new Uri("pack://application:,,,/RenlaZo;component/Assets/RabbitTune.ico"))!.Stream;
        drawingIcon = new Icon(stream);
        icon = new NotifyIcon { Icon = drawingIcon, Text = "RabbitTune", ContextMenuStrip = menu, Visible = true };
        menu.Items.Add(open);
        menu.Items.Add(connect);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);
        open.Click += (_, _) => Show();
        // Power and quit are queued on the WPF window's dispatcher with BeginInvoke rather than
        // run inside the tray menu's click handler.
        connect.Click += (_, _) => window.Dispatcher.BeginInvoke(power);
        exit.Click += (_, _) => window.Dispatcher.BeginInvoke(quit);
        icon.DoubleClick += (_, _) => Show();
        icon.BalloonTipClicked += (_, _) => Show();
        menu.Opening += (_, _) => UpdateMenu();
    }

    /// <summary>
    /// Queued on the dispatcher so it can be called from tray events. The window is restored from
    /// minimized before Activate, so it actually comes to the front.
    /// </summary>
    public void Show() => window.Dispatcher.BeginInvoke(() =>
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    });

    private void UpdateMenu()
    {
        open.Text = text.Persian ? "باز کردن RabbitTune" : "Open RabbitTune";
        // The label follows the phase: Connecting shows cancel, Idle shows connect, and every
        // other phase shows disconnect.
        connect.Text = text[tunnel().Phase == VpnPhase.Connecting ? "power_cancel" : tunnel().Phase == VpnPhase.Idle ? "power_connect" : "power_disconnect"];
        // Disabled while signed out, and while a disconnect is already in progress.
        connect.Enabled = client().SignedIn && tunnel().Phase != VpnPhase.Disconnecting;
        exit.Text = text.Persian ? "خروج از RabbitTune" : "Quit RabbitTune";
    }
    public void Update()
    {
        var status = tunnel();
        var state = text[status.Phase == VpnPhase.Connected ? "status_connected" : status.Phase == VpnPhase.Connecting ? "status_connecting" : status.Phase == VpnPhase.Disconnecting ? "status_disconnecting" : "status_disconnected"];
        // Caps the tooltip at 63 characters. The "RabbitTune · " prefix is 13 characters, so a
        // 60-character status gives 73 and is cut to 63, keeping 50 of the status.
        icon.Text = $"RabbitTune · {state}"[..Math.Min(63, "RabbitTune · ".Length + state.Length)];
        // notified holds the last phase handled here. It starts as null, so the first call always
        // gets past this check, and a first Connected status shows a balloon.
        if (notified == status.Phase) return;
        if (status.Phase == VpnPhase.Connected) Notify(state, (status.ServerName ?? text["smart_location"]) + "\n" + (text.Persian ? "برای قطع اتصال، از منوی کنار ساعت استفاده کنید." : "Use the tray menu to disconnect."));
        else if (status.Phase == VpnPhase.Idle && notified == VpnPhase.Disconnecting) Notify(state, text.Persian ? "برای اتصال دوباره، منوی کنار ساعت را باز کنید." : "Open the tray menu to connect again.");
        notified = status.Phase;
    }
    public void NotifyBackground()
    {
        // Shows its balloon at most once per instance.
        if (backgroundNotice) return;
        backgroundNotice = true;
        Notify("RabbitTune", text.Persian ? "برنامه کنار ساعت فعال است. از منو برای باز کردن یا خروج استفاده کنید." : "RabbitTune is running in the tray. Use its menu to open or quit the app.");
    }
    private void Notify(string title, string body) => icon.ShowBalloonTip(3000, title, body, ToolTipIcon.Info);
    public void Dispose()
    {
        // Hides the icon before disposing it, then releases the menu and the icon image.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        drawingIcon.Dispose();
    }
}
