/*
 * Data shapes for talking to the server and for local storage: a sync reply with entitlement,
 * commands, locations and catalog revision; login tokens with their lifetime; and mutable saved
 * state holding the session, locations and acknowledged command ids.
 */
namespace TelnoNo.Core;

public sealed record SyncResponse(
    string DisplayName,
    Entitlement Entitlement,
    DeviceCommand[] Commands,
    string CatalogRevision,
    Location[] Locations,
    DateTimeOffset ServerTime,
    int SyncIntervalSeconds = 20,
    AppUpdate? Update = null,
    bool UpdateRequired = false,
    DiagnosticsStatus? Diagnostics = null,
    int? UnreadNotifications = null,
    ServerOrdering? ServerOrdering = null);

public sealed record AuthResponse(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    string Username,
    string DisplayName)
{
    /// <summary>
    /// Overrides the generated record ToString, which would otherwise print both tokens.
    /// </summary>
    public override string ToString() => "AuthResponse(credentials=redacted)";
}
public sealed record Session(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string Username)
{
    /// <summary>
    /// Same redaction as AuthResponse, so logging a session never shows its tokens.
    /// </summary>
    public override string ToString() => "Session(credentials=redacted)";
}

public sealed class SavedState
{
    public override string ToString() => "SavedState(credentials=redacted)";

    /// <summary>
    /// Each new instance starts with a fresh GUID string, which a stored value can replace through
    /// the setter.
    /// </summary>
    public string InstallationId { get; set; } = Guid.NewGuid().ToString();
    public Session? Session { get; set; }
    public Location[] Locations { get; set; } = [];
    public string CatalogRevision { get; set; }
    public string[] AcknowledgedCommandIds { get; set; } = [];
    public string ProviderMessage { get; set; }
    public string DisplayName { get; set; } = "";
    public Subscription? Subscription { get; set; }
    public ServerOrdering? ServerOrdering { get; set; }
}
