/*
 * Test doubles and sample data for the client tests. FakeBackend stands in for the HTTP backend:
 * it records each request's path, JSON body and bearer token, then asks its replaceable Answer
 * function for a status and body, which it serialises with Product.Json. MemoryStore keeps state
 * only as a JSON string, so anything that does not survive serialisation is lost, as with a real
 * file. SignedIn joins an ApiClient over the fake backend with a MemoryStore and logs in, and
 * tests that need an authenticated repository start from it.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelnoNo.Core;

namespace TelnoNo.Tests;

/// <summary>Plays the backend: each request is recorded, and the test's function answers it.</summary>
internal sealed class FakeBackend : HttpMessageHandler
{
    /// <summary>
    /// Base URL handed to ApiClient; SendAsync removes it and the separator after it, so a request
    /// to Base + "/auth/login" is recorded as "auth/login".
    /// </summary>
    public const string Base = "https://backend.test/api/v1/apps/telnono";
    /// <summary>
    /// Each entry is path, parsed body and bearer parameter; Token is null when no Authorization
    /// header was sent. Adds are locked because requests can run on several tasks.
    /// </summary>
    public readonly List<(string Path, JsonObject Body, string? Token)> Calls = [];
    /// <summary>
    /// By default every request gets 404 with an empty body; tests replace the function, even
    /// between requests of one run.
    /// </summary>
    public Func<string, JsonObject, (HttpStatusCode Status, object? Body)> Answer = (_, _) => (HttpStatusCode.NotFound, null);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Assumes every URI starts with Base plus one separator character and keeps the remainder.
        var path = request.RequestUri!.AbsoluteUri[(Base.Length + 1)..];
        // Every request must carry a JSON object body; a missing body or a non-object throws here
        // and fails the call.
        var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
        lock (Calls) Calls.Add((path, body, request.Headers.Authorization?.Parameter));
        var (status, answer) = Answer(path, body);
        // A null answer becomes an empty body, not the JSON literal null, still labelled
        // application/json.
        return new HttpResponseMessage(status) { Content = new StringContent(answer is null ? "" : JsonSerializer.Serialize(answer, Product.Json), Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// The refresh token is built from the access token, so "access-1" gives "refresh-access-1" and
    /// each access token has its own refresh token.
    /// </summary>
    public static AuthResponse Auth(string token = "access-1", int expiresIn = 3600) => new(token, "refresh-" + token, expiresIn, "alice", "Alice");
}

/// <summary>Keeps its own JSON copy, as a file does, so only what was saved comes back.</summary>
internal sealed class MemoryStore : IStateStore
{
    /// <summary>
    /// Starts as an empty object, so the first Load returns whatever SavedState deserialises from
    /// {}.
    /// </summary>
    private string json = "{}";
    /// <summary>
    /// Deserialises afresh on every read, so assertions see only what Save wrote and never an
    /// object shared with the repository.
    /// </summary>
    public SavedState Saved => Load();
    public SavedState Load() => JsonSerializer.Deserialize<SavedState>(json, Product.Json)!;
    public void Save(SavedState state) => json = JsonSerializer.Serialize(state, Product.Json);
}

/// <summary>
/// Valid payloads; tests build invalid ones by replacing exact substrings such as "\"port\":443",
/// so changing these strings changes those tests.
/// </summary>
internal static class Samples
{
    public const string Reality = """{"host":"edge.example.net","port":443,"serverName":"www.example.com","uuid":"0f8fad5b-d9cb-469f-a165-70867728950e","path":"/xh","mode":"auto","fingerprint":"chrome","publicKey":"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ","shortId":"0a1b"}""";
    public const string Cdn = """{"host":"cdn.example.net","port":443,"serverName":"cdn.example.net","uuid":"0f8fad5b-d9cb-469f-a165-70867728950e","path":"/c","mode":"packet-up","fingerprint":"firefox","httpHost":"front.example.net"}""";
    public const string Hysteria = """{"host":"hy.example.net","port":8443,"serverName":"hy.example.net","auth":"secret-auth","obfsPassword":"obfs-pass"}""";
    /// <summary>
    /// Thirty-two bytes counting 1 to 32, base64-encoded, used for both the private and the peer
    /// public key.
    /// </summary>
    public static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(x => (byte)x).ToArray());
    /// <summary>
    /// Text in extra lands just before [Peer], so tests can add Interface keys. The raw string's
    /// common indentation is removed, so every line starts at column zero.
    /// </summary>
    public static string Awg(string extra = "") => $"""
        [Interface]
        PrivateKey = {Key}
        Address = 10.8.0.2/32, fd00::2/128
        DNS = 1.1.1.1, 2606:4700:4700::1111
        Jc = 4
        Jmin = 40
        Jmax = 70
        S1 = 20
        S2 = 30
        H1 = 11
        H2 = 22
        H3 = 33
        H4 = 44
        {extra}
        [Peer]
        PublicKey = {Key}
        Endpoint = awg.example.net:51820
        AllowedIPs = 0.0.0.0/0, ::/0
        PersistentKeepalive = 25
        """;

    /// <summary>
    /// Expiry defaults to 20 minutes ahead, inside the window in which a lease counts as current;
    /// the display name is "Lease " plus the node id.
    /// </summary>
    public static Lease Lease(string id, string node, string protocol = "vless-reality", string? configuration = null, double minutes = 20) =>
        new(id, "Lease " + node, protocol, configuration ?? Reality, DateTimeOffset.UtcNow.AddMinutes(minutes), node);

    /// <summary>
    /// Defaults give lease l1 on node n1, location n1, no commands, revision rev-1, three unread
    /// notifications and 250 used of 1000.
    /// </summary>
    public static SyncResponse Sync(Lease[]? leases = null, Location[]? locations = null, DeviceCommand[]? commands = null,
        string status = "active", bool updateRequired = false, string? revision = "rev-1", DiagnosticsStatus? diagnostics = null) =>
        new("Alice", new Entitlement(status, leases ?? [Lease("l1", "n1")], new Subscription("Plan", null, "1000", "250")),
            commands ?? [], revision!, locations ?? [new Location("n1", "Node one", "vless-reality")], DateTimeOffset.UtcNow,
            UpdateRequired: updateRequired, Diagnostics: diagnostics, UnreadNotifications: 3);

    /// <summary>A repository signed in through the fake backend, as a program joins them.</summary>
    public static async Task<(ConnectionRepository Repository, FakeBackend Backend, MemoryStore Store)> SignedIn()
    {
        var backend = new FakeBackend();
        // Login gets a token response and every other path a default sync, so the repository can
        // sync straight after sign-in.
        backend.Answer = (path, _) => path == "auth/login" ? (HttpStatusCode.OK, FakeBackend.Auth()) : (HttpStatusCode.OK, Sync());
        var store = new MemoryStore();
        var repository = new ConnectionRepository(new ApiClient(FakeBackend.Base, backend), store);
        await repository.LoginAsync("alice", "password", default);
        return (repository, backend, store);
    }
}
