// The Core library used as a caller would: sign in, sync, show the account and its locations,
// the provider message and the inbox, then sign out.
//   TELNONO_API_URL=<api base> dotnet run --project examples/CoreExample -- <username> <password>
using TelnoNo.Core;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: CoreExample <username> <password>");
    return 2;
}
// The API base comes from TELNONO_API_URL when it is set and from Product.ApiUrl otherwise; the
// client is disposed when the program ends.
using var api = new ApiClient(Environment.GetEnvironmentVariable("TELNONO_API_URL") ?? Product.ApiUrl, new SocketsHttpHandler());
// Nothing is written to disk, so every run starts from an empty SavedState.
var repository = new ConnectionRepository(api, new MemoryStore());
try
{
    await repository.LoginAsync(args[0], args[1], default);
}
catch (ApiFailure failure)
{
    Console.Error.WriteLine($"Sign-in refused: {(int)failure.Status} {failure.Status}");
    return 1;
}
catch (ArgumentException failure)
{
    Console.Error.WriteLine($"Sign-in refused: {failure.Message}");
    return 1;
}

// As the tests show, a failed sync returns false and leaves its reason as a key in State.Issue.
if (!await repository.SyncAsync(true, true))
{
    Console.Error.WriteLine($"Sync failed: {repository.State.Issue}");
    return 1;
}
var state = repository.State;
Console.WriteLine($"Signed in as {state.DisplayName} ({(state.Active ? "active" : "not active")})");
if (state.Subscription is { } plan)
    Console.WriteLine($"Plan: {plan.LocalizedName("en")}, {plan.TimeRemaining(DateTimeOffset.UtcNow)}, {plan.Fraction:P0} of the traffic used");
// No pings are measured here, so the ordering and the choice below get an empty table.
var pings = new Dictionary<string, PingResult>();
// ToArray makes both branches an array, so the sequence is built once and then reused for printing
// and for choosing.
var ordered = state.ServerOrdering?.Apply(state.Locations, pings, false).ToArray() ?? state.Locations;
Console.WriteLine("Locations:");
foreach (var location in ordered) Console.WriteLine($"  {location.Name} [{location.CountryCode}] {location.ProtocolLabel}");
Console.WriteLine($"Chosen: {Selection.Choose(ordered, null, pings)?.Name ?? "none"}");
Console.WriteLine($"Leases: {string.Join(", ", state.Leases.Select(x => x.Name))}");

if (state.Message is { } message)
{
    Console.WriteLine($"Message: {message}");
    // The dismissal is also saved in the store, as the tests show for a second repository on the
    // same store.
    await repository.DismissMessageAsync();
}
var inbox = await repository.InboxAsync(true);
Console.WriteLine($"Inbox ({inbox!.Unread} unread):");
foreach (var notice in inbox.Items) Console.WriteLine($"  {notice.Title}: {notice.Message.ReplaceLineEndings(" ")}");

await repository.LogoutAsync();
Console.WriteLine("Signed out.");
return 0;

/// <summary>The saved state, kept in memory for this run.</summary>
sealed class MemoryStore : IStateStore
{
    /// <summary>
    /// Load hands back whatever Save last stored.
    /// </summary>
    private SavedState saved = new();
    public SavedState Load() => saved;
    public void Save(SavedState state) => saved = state;
}
