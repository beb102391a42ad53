/*
 * Immutable records hold the client's session state, VPN connection status, tunnel traffic counts
 * and ping results. ClientState stores a nullable catalog and credentials, exposes non-null array
 * views of them, offers explicit positional deconstruction, and leaves credentials out of its
 * string form. PingResult turns a measured latency into a label.
 */
namespace TelnoNo.Core;

public sealed record ClientState
{
    /// <summary>
    /// Every parameter has a default, so new ClientState() gives a signed-out, offline state with
    /// empty names and no catalog.
    /// </summary>
    public ClientState(
        bool SignedIn = false,
        bool Online = false,
        bool Active = false,
        string Username = "",
        string DisplayName = "",
        Location[]? Catalog = null,
        Lease[]? Credentials = null,
        Subscription? Subscription = null,
        string? Message = null,
        string? Issue = null,
        AppUpdate? Update = null,
        bool UpdateRequired = false,
        int UnreadNotifications = 0,
        ServerOrdering? ServerOrdering = null)
    {
        this.SignedIn = SignedIn;
        this.Online = Online;
        this.Active = Active;
        this.Username = Username;
        this.DisplayName = DisplayName;
        this.Catalog = Catalog;
        this.Credentials = Credentials;
        this.Subscription = Subscription;
        this.Message = Message;
        this.Issue = Issue;
        this.Update = Update;
        this.UpdateRequired = UpdateRequired;
        this.UnreadNotifications = UnreadNotifications;
        this.ServerOrdering = ServerOrdering;
    }

    public bool SignedIn { get; init; }
    public bool Online { get; init; }
    public bool Active { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    public Location[]? Catalog { get; init; }
    public Lease[]? Credentials { get; init; }
    public Subscription? Subscription { get; init; }
    public string? Message { get; init; }
    public string? Issue { get; init; }
    public AppUpdate? Update { get; init; }
    public bool UpdateRequired { get; init; }
    public int UnreadNotifications { get; init; }
    public ServerOrdering? ServerOrdering { get; init; }
    /// <summary>
    /// A null Catalog or Credentials reads as an empty array, so callers can enumerate these
    /// without null checks.
    /// </summary>
    public Location[] Locations => Catalog ?? [];
    public Lease[] Leases => Credentials ?? [];

    /// <summary>
    /// Deconstructs in constructor order and returns the raw nullable Catalog and Credentials, not
    /// the array views.
    /// </summary>
    public void Deconstruct(
        out bool SignedIn,
        out bool Online,
        out bool Active,
        out string Username,
        out string DisplayName,
        out Location[]? Catalog,
        out Lease[]? Credentials,
        out Subscription? Subscription,
        out string? Message,
        out string? Issue,
        out AppUpdate? Update,
        out bool UpdateRequired,
        out int UnreadNotifications,
        out ServerOrdering? ServerOrdering)
    {
        SignedIn = this.SignedIn;
        Online = this.Online;
        Active = this.Active;
        Username = this.Username;
        DisplayName = this.DisplayName;
        Catalog = this.Catalog;
        Credentials = this.Credentials;
        Subscription = this.Subscription;
        Message = this.Message;
        Issue = this.Issue;
        Update = this.Update;
        UpdateRequired = this.UpdateRequired;
        UnreadNotifications = this.UnreadNotifications;
        ServerOrdering = this.ServerOrdering;
    }

    /// <summary>
    /// Overrides the record-generated ToString, which would print every property, so leases,
    /// usernames and messages are not printed.
    /// </summary>
    public override string ToString() =>
        $"ClientState(signedIn={SignedIn}, online={Online}, credentials=redacted)";
}

/// <summary>
/// The defaults describe an idle connection with no server, zero counters and no error.
/// </summary>
public sealed record VpnStatus(
    VpnPhase Phase = VpnPhase.Idle,
    string? ServerName = null,
    long Received = 0,
    long Sent = 0,
    string? Error = null);

public sealed record TunnelStats(bool Verified, long Received, long Sent);

public sealed record PingResult(long? Milliseconds, bool Checking = false)
{
    /// <summary>
    /// Checking takes precedence over any value, and the thresholds are strict: 99 ms is excellent,
    /// 100 is good and 250 is low.
    /// </summary>
    public string Grade => Checking ? "checking" :
        Milliseconds is null ? "no-signal" :
        Milliseconds < 100 ? "excellent" :
        Milliseconds < 250 ? "good" : "low";
}
