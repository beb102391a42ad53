// A stand-in for the provider's backend (accounts, sign-in, catalog, leases, notices), which cannot be
// had here. It does the work from data.json beside it; nothing is canned. Run:
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelnoNo.Core;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "data.json")), Product.Json)!;
var state = new Backend(data);
var api = app.MapGroup("/api/v1/apps/telnono");

api.MapPost("/auth/login", (JsonObject body) => state.Login(Text(body, "username"), Text(body, "password")));
api.MapPost("/auth/refresh", (JsonObject body) => state.Refresh(Text(body, "refreshToken")));
api.MapPost("/auth/logout", (HttpRequest request) => state.Logout(Bearer(request)));
api.MapPost("/sync-v2", (HttpRequest request, JsonObject body) => state.Sync(Bearer(request), body));
api.MapPost("/notifications", (HttpRequest request, JsonObject body) => state.Notifications(Bearer(request), body));
// Queues a device command for an account, so the message, refresh-servers and sign-out commands can be tried.
app.MapPost("/admin/commands", (JsonObject body) => state.Queue(Text(body, "username"), Text(body, "kind"), Text(body, "message")));
app.Run();

static string Text(JsonObject body, string key) => body[key]?.GetValue<string>() ?? "";
static string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;

sealed record Account(string Username, string Password, string DisplayName, string? PlanName, Dictionary<string, string>? PlanNames,
    string TrafficBytes, string UsedBytes, DateTimeOffset StartedAt, DateTimeOffset ExpiresAt, CommandData[]? Commands);
sealed record CommandData(string Kind, string Message);
/// <summary>A location and the lease settings it hands out: ProxyProfile keys as an object, or wg-quick text.</summary>
sealed record LocationData(string NodeId, string Name, string Protocol, string? CountryCode, JsonNode Lease)
{
    public string Configuration => Lease is JsonValue value ? value.GetValue<string>() : Lease.ToJsonString();
}
sealed record UpdateData(string Id, ReleaseArtifact Apk, string Message, bool Required);
sealed record Data(int AccessTokenSeconds, Account[] Accounts, LocationData[] Locations, AppNotice[] Notices,
    ServerOrdering? ServerOrdering, UpdateData? Update);
sealed record Token(string Username, string Access, string Refresh, DateTimeOffset ExpiresAt);

sealed class Backend(Data data)
{
    private readonly object gate = new();
    private readonly List<Token> tokens = [];
    private readonly Dictionary<string, List<DeviceCommand>> commands = data.Accounts.ToDictionary(
        x => x.Username, x => (x.Commands ?? []).Select(c => new DeviceCommand(Guid.NewGuid().ToString(), c.Kind, c.Message)).ToList());
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> seen = data.Accounts.ToDictionary(x => x.Username, _ => new Dictionary<string, DateTimeOffset>());
    /// <summary>The catalog as clients see it; the revision is derived from its contents, once, since the catalog never changes.</summary>
    private readonly Location[] catalog = data.Locations
        .Select(x => new Lease(x.NodeId, x.Name, x.Protocol, x.Configuration, null, x.NodeId, x.CountryCode).PublicLocation()).ToArray();
    private string? catalogRevision;
    private string CatalogRevision => catalogRevision ??= Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(catalog, Product.Json)))[..16];

    private static string Mint() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private IResult Issue(Account account)
    {
        var token = new Token(account.Username, Mint(), Mint(), DateTimeOffset.UtcNow.AddSeconds(data.AccessTokenSeconds));
        tokens.Add(token);
        return Results.Ok(new AuthResponse(token.Access, token.Refresh, data.AccessTokenSeconds, account.Username, account.DisplayName));
    }

    /// <summary>The account behind a valid access token, or null for a missing, unknown or expired one.</summary>
    private Account? Authorized(string? access) =>
        tokens.FirstOrDefault(x => x.Access == access && x.ExpiresAt > DateTimeOffset.UtcNow) is { } token
            ? data.Accounts.First(x => x.Username == token.Username) : null;

    public IResult Login(string username, string password)
    {
        lock (gate)
        {
            var account = data.Accounts.FirstOrDefault(x => x.Username == username && x.Password == password);
            return account is null ? Results.Unauthorized() : Issue(account);
        }
    }

    public IResult Refresh(string refresh)
    {
        lock (gate)
        {
            var token = tokens.FirstOrDefault(x => x.Refresh == refresh);
            if (token is null) return Results.Unauthorized();
            // The old pair stops working once a new one is issued.
            tokens.Remove(token);
            return Issue(data.Accounts.First(x => x.Username == token.Username));
        }
    }

    public IResult Logout(string? access)
    {
        lock (gate)
        {
            return tokens.RemoveAll(x => x.Access == access) == 0 ? Results.Unauthorized() : Results.Ok();
        }
    }

    public IResult Queue(string username, string kind, string message)
    {
        lock (gate)
        {
            if (!commands.TryGetValue(username, out var queue) || kind is not ("message" or "refresh-servers" or "sign-out")) return Results.BadRequest();
            var command = new DeviceCommand(Guid.NewGuid().ToString(), kind, message);
            queue.Add(command);
            return Results.Ok(command);
        }
    }

    public IResult Sync(string? access, JsonObject body)
    {
        lock (gate)
        {
            if (Authorized(access) is not { } account) return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            // Commands stay queued until the client sends their ids back.
            var acknowledged = body["acknowledgedCommandIds"]?.AsArray().Select(x => x?.GetValue<string>()).ToHashSet() ?? [];
            commands[account.Username].RemoveAll(x => acknowledged.Contains(x.Id));
            var active = now >= account.StartedAt && now < account.ExpiresAt;
            var leases = active && body["requestLeases"]?.GetValue<bool>() == true
                ? data.Locations.Select(x => new Lease(Guid.NewGuid().ToString(), x.Name, x.Protocol, x.Configuration, now.AddMinutes(20), x.NodeId, x.CountryCode)).ToArray()
                : [];
            var revision = CatalogRevision;
            var versionCode = body["versionCode"]?.GetValue<int>() ?? 0;
            var update = data.Update is { } u && u.Apk.VersionCode > versionCode ? u : null;
            return Results.Ok(new SyncResponse(
                account.DisplayName,
                new Entitlement(active ? "active" : "expired", leases,
                    new Subscription(account.PlanName, account.ExpiresAt, account.TrafficBytes, account.UsedBytes, account.PlanNames, account.StartedAt)),
                commands[account.Username].ToArray(),
                revision,
                body["catalogRevision"]?.GetValue<string>() == revision ? null! : catalog,
                now,
                20,
                update is null ? null : new AppUpdate(update.Id, update.Apk, update.Message),
                update?.Required ?? false,
                new DiagnosticsStatus(true, body["diagnostics"] is not null),
                data.Notices.Count(x => !seen[account.Username].ContainsKey(x.Id)),
                body["orderingRevision"]?.GetValue<string>() is { } ordering && ordering == data.ServerOrdering?.Revision ? null : data.ServerOrdering));
        }
    }

    public IResult Notifications(string? access, JsonObject body)
    {
        const int pageSize = 10;
        lock (gate)
        {
            if (Authorized(access) is not { } account) return Results.Unauthorized();
            var marks = seen[account.Username];
            var now = DateTimeOffset.UtcNow;
            var marked = body["all"]?.GetValue<bool>() == true
                ? data.Notices.Select(x => x.Id)
                : body["seen"]?.AsArray().Select(x => x!.GetValue<string>()) ?? [];
            foreach (var id in marked) marks.TryAdd(id, now);
            var page = Math.Max(0, body["page"]?.GetValue<int>() ?? 0);
            // History lists every notice; otherwise only unseen ones. Newest first.
            var list = data.Notices.Where(x => body["history"]?.GetValue<bool>() == true || !marks.ContainsKey(x.Id))
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => x with { SeenAt = marks.TryGetValue(x.Id, out var at) ? at : null }).ToArray();
            return Results.Ok(new AppInbox(list.Skip(page * pageSize).Take(pageSize).ToArray(),
                data.Notices.Count(x => !marks.ContainsKey(x.Id)), list.Length > (page + 1) * pageSize ? page + 1 : null));
        }
    }
}
