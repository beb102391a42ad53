/*
 * Tests that drive ConnectionRepository through a real ApiClient over FakeBackend. Answer decides
 * each reply from the request path and JSON body, and Calls records every request's path, bearer
 * token and body. Samples.SignedIn gives a repository already signed in with access token
 * "access-1", so Calls[0] is the login and later checks index from the end or skip past it. The
 * store is checked both directly through Saved and by building a second repository on it, which
 * shows what survives a restart.
 */
using System.Net;
using TelnoNo.Core;

namespace TelnoNo.Tests;

public class ConnectionRepositoryTests
{
    [Fact]
    public async Task SignInSavesTheSessionAndTheInputCheckRefusesAShortName()
    {
        var (repository, backend, store) = await Samples.SignedIn();
        Assert.True(repository.State.SignedIn);
        Assert.Equal("alice", repository.State.Username);
        Assert.Equal("access-1", store.Saved.Session!.AccessToken);
        // The password is sent exactly as typed.
        Assert.Equal("password", backend.Calls[0].Body["password"]!.GetValue<string>());

        // Assert.Single below shows that no request went out for " al ", so the input check runs
        // before any network call.
        await Assert.ThrowsAsync<ArgumentException>(() => repository.LoginAsync(" al ", "password", default));
        Assert.Single(backend.Calls);
    }

    [Fact]
    public async Task AWrongPasswordIsAnApiFailure()
    {
        // Every request gets a 401 with no body; the login's own 401 surfaces as ApiFailure with
        // that status.
        var backend = new FakeBackend { Answer = (_, _) => (HttpStatusCode.Unauthorized, null) };
        var repository = new ConnectionRepository(new ApiClient(FakeBackend.Base, backend), new MemoryStore());
        var failure = await Assert.ThrowsAsync<ApiFailure>(() => repository.LoginAsync("alice", "wrong", default));
        Assert.Equal(HttpStatusCode.Unauthorized, failure.Status);
        Assert.False(repository.State.SignedIn);
    }

    /// <summary>
    /// An empty access token, or a lifetime of 0 seconds, each counts as an incomplete session.
    /// </summary>
    [Theory]
    [InlineData("", 3600)]
    [InlineData("access-1", 0)]
    public async Task SignInRefusesAnIncompleteSessionAndKeepsNone(string token, int lifetime)
    {
        var backend = new FakeBackend { Answer = (_, _) => (HttpStatusCode.OK, FakeBackend.Auth(token, lifetime)) };
        var store = new MemoryStore();
        var repository = new ConnectionRepository(new ApiClient(FakeBackend.Base, backend), store);

        // The refusal is InvalidDataException, and no session is kept or saved.
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.LoginAsync("alice", "password", default));
        Assert.False(repository.State.SignedIn);
        Assert.Null(store.Saved.Session);
    }

    [Fact]
    public async Task SyncPublishesTheFilteredCatalogValidLeasesPlanUpdateAndOrdering()
    {
        var (repository, backend, _) = await Samples.SignedIn();
        var update = new AppUpdate("u", new ReleaseArtifact(12, "0.4.0", "https://updates.example/release"), "New");
        // Of the five leases only l1 and l4 survive, and of the five catalog entries only One and
        // Four. The assertions below fix exactly which ones are filtered out.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(
            [Samples.Lease("l1", "n1"), Samples.Lease("l2", "n2", minutes: 45), Samples.Lease("l3", "n3", "vless-reality", "{}"), Samples.Lease("l4", "n4", "amneziawg", Samples.Awg()),
                Samples.Lease("l5", "n4", "amneziawg", "[Interface]")],
            [new("n1", "One", "vless-reality"), new("n1", "Copy", "vless-reality"), new("n5", "Old", "openvpn"), new(" ", "Blank", "hysteria2"), new("n4", "Four", "amneziawg")])
            with { Update = update, ServerOrdering = new("o1", [], new()) });

        // With a second argument of true, the request body carries requestLeases set to true, as
        // checked below.
        Assert.True(await repository.SyncAsync(false, true));

        var state = repository.State;
        Assert.True(state.Online && state.Active);
        Assert.Equal(["One", "Four"], state.Locations.Select(x => x.Name));
        Assert.Equal(["l1", "l4"], state.Leases.Select(x => x.Id));
        Assert.Equal("access-1", backend.Calls[^1].Token);
        Assert.True(backend.Calls[^1].Body["requestLeases"]!.GetValue<bool>());
        Assert.Equal(3, state.UnreadNotifications);
        Assert.Equal("250", state.Subscription!.UsedBytes);
        Assert.Equal(update, state.Update);

        // A sync that asks for no leases keeps those whose node is still listed, and the ordering it leaves out.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync());
        await repository.SyncAsync();
        Assert.Equal(["l1"], repository.State.Leases.Select(x => x.Id));
        Assert.Equal("o1", repository.State.ServerOrdering!.Revision);
    }

    [Fact]
    public async Task SyncWithoutARevisionBuildsTheCatalogFromTheLeases()
    {
        var (repository, backend, _) = await Samples.SignedIn();
        // A null revision means the catalog is built from the leases.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync([Samples.Lease("l1", "n1"), Samples.Lease("l4", "n4", "amneziawg", Samples.Awg())], revision: null));

        await repository.SyncAsync();

        // Endpoints are derived from the leases; the AmneziaWG one keeps its port, which PingAsync
        // in the window strips before pinging.
        Assert.Equal([("n1", "edge.example.net"), ("n4", "awg.example.net:51820")], repository.State.Locations.Select(x => (x.NodeId, x.Endpoint!)));
        Assert.Equal(2, repository.State.Leases.Length);
    }

    [Fact]
    public async Task DeviceCommandsSetTheMessagePurgeTheRevisionAndSignOut()
    {
        var (repository, backend, store) = await Samples.SignedIn();
        // Two message commands in one batch: the later one, "Hello", wins.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(commands: [new("c1", "message", "first"), new("c2", "message", "Hello"), new("c3", "refresh-servers", "")]));
        await repository.SyncAsync();
        Assert.Equal("Hello", repository.State.Message);
        // refresh-servers drops the saved revision, so the next request carries none (checked
        // below).
        Assert.Null(store.Saved.CatalogRevision);
        // The ids wait in the store until the next sync sends them back.
        Assert.Equal(["c1", "c2", "c3"], store.Saved.AcknowledgedCommandIds);

        // The next sync acknowledges the batch and, with no message command, keeps the message.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync());
        await repository.SyncAsync();
        // All three ids go back on the next request.
        Assert.Equal(3, backend.Calls[^1].Body["acknowledgedCommandIds"]!.AsArray().Count);
        Assert.Null(backend.Calls[^1].Body["catalogRevision"]);
        Assert.Equal("Hello", repository.State.Message);

        var installation = store.Saved.InstallationId;
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(commands: [new("c4", "sign-out", "")]));
        // A sign-out command makes the sync return false and ends the session, though the reply
        // itself was a 200.
        Assert.False(await repository.SyncAsync());
        Assert.False(repository.State.SignedIn);
        Assert.Equal("session-ended", repository.State.Issue);
        Assert.Null(store.Saved.Session);
        // The installation id outlives the session.
        Assert.Equal(installation, store.Saved.InstallationId);
    }

    [Fact]
    public async Task ARequiredUpdateOrAnEndedPlanWithholdsLeasesAndCatalog()
    {
        var (repository, backend, _) = await Samples.SignedIn();
        // The default sync answer is used, but with a required update flagged, so no leases or
        // locations are kept.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(updateRequired: true));
        await repository.SyncAsync(false, true);
        Assert.True(repository.State.UpdateRequired);
        Assert.False(repository.State.Active);
        Assert.Empty(repository.State.Leases);
        Assert.Empty(repository.State.Locations);

        // An expired status keeps no leases even when they are asked for.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(status: "expired"));
        await repository.SyncAsync(false, true);
        Assert.False(repository.State.Active);
        Assert.Empty(repository.State.Leases);
    }

    [Fact]
    public async Task An401RefreshesTheTokenAndRetriesAndASessionAboutToEndIsRefreshedFirst()
    {
        var (repository, backend, store) = await Samples.SignedIn();
        // The refreshed session has 10 s left, so the next sync refreshes it before it is sent.
        backend.Answer = (path, body) => path switch
        {
            "auth/refresh" when body["refreshToken"]!.GetValue<string>() == "refresh-" + store.Saved.Session!.AccessToken => (HttpStatusCode.OK, FakeBackend.Auth("access-2", 10)),
            "sync-v2" when backend.Calls[^1].Token == "access-2" => (HttpStatusCode.OK, Samples.Sync()),
            _ => (HttpStatusCode.Unauthorized, null),
        };

        // The first sync sends access-1, which is refused. The refresh is accepted because its
        // token is "refresh-" plus the saved access-1, so access-2 is stored and the sync is sent
        // again.
        Assert.True(await repository.SyncAsync());
        Assert.Equal(["auth/login", "sync-v2", "auth/refresh", "sync-v2"], backend.Calls.Select(x => x.Path));
        Assert.Equal("access-2", store.Saved.Session!.AccessToken);

        Assert.True(await repository.SyncAsync());
        // access-2 has only 10 s left, so it is refreshed before the sync and no refused attempt
        // comes first.
        Assert.Equal(["auth/refresh", "sync-v2"], backend.Calls.Skip(4).Select(x => x.Path));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task ARefusalThatNoRefreshMendsEndsTheSession(HttpStatusCode status)
    {
        var (repository, backend, store) = await Samples.SignedIn();
        // Every request, the refresh included, gets this status.
        backend.Answer = (_, _) => (status, null);

        Assert.False(await repository.SyncAsync());
        Assert.False(repository.State.SignedIn);
        Assert.Equal("session-ended", repository.State.Issue);
        Assert.Null(store.Saved.Session);
    }

    [Fact]
    public async Task A400StepsDownToSmallerBodiesAndA404FallsBackToLegacySync()
    {
        var (repository, backend, _) = await Samples.SignedIn();
        // The first answer turns diagnostics on, so the next request carries a report.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(diagnostics: new DiagnosticsStatus(true, null)));
        await repository.SyncAsync();
        // Any body carrying supportsServerOrdering is refused with a 400.
        backend.Answer = (_, body) => body.ContainsKey("supportsServerOrdering") ? (HttpStatusCode.BadRequest, null) : (HttpStatusCode.OK, Samples.Sync());

        Assert.True(await repository.SyncAsync());
        // After skipping the login and the first sync: the first step carries diagnostics and is
        // refused, the second drops diagnostics but keeps supportsServerOrdering and is refused,
        // and the third drops both and succeeds.
        var steps = backend.Calls.Skip(2).ToArray();
        Assert.True(steps[0].Body.ContainsKey("diagnostics"));
        Assert.False(steps[1].Body.ContainsKey("diagnostics"));
        Assert.True(steps[1].Body.ContainsKey("supportsServerOrdering"));
        Assert.False(steps[2].Body.ContainsKey("supportsServerOrdering"));
        Assert.Equal(3, steps.Length);

        // Anything other than the legacy "sync" path gets a 404, so sync-v2 fails first and then
        // falls back.
        backend.Answer = (path, _) => path == "sync" ? (HttpStatusCode.OK, Samples.Sync()) : (HttpStatusCode.NotFound, null);
        Assert.True(await repository.SyncAsync());
        Assert.Equal("sync", backend.Calls[^1].Path);
        Assert.False(backend.Calls[^1].Body.ContainsKey("requestLeases"));
        // For the next minutes the legacy endpoint is asked at once.
        var count = backend.Calls.Count;
        await repository.SyncAsync();
        Assert.Equal(["sync"], backend.Calls.Skip(count).Select(x => x.Path));
    }

    [Fact]
    public async Task ANetworkFailureKeepsTheLastLeasesAndSaysReconnecting()
    {
        var (repository, backend, _) = await Samples.SignedIn();
        await repository.SyncAsync(false, true);
        // Every request now throws, as a dropped connection would.
        backend.Answer = (_, _) => throw new HttpRequestException("offline");

        Assert.False(await repository.SyncAsync());
        Assert.False(repository.State.Online);
        Assert.Equal("reconnecting", repository.State.Issue);
        // A sync that asks for no leases keeps the last ones while offline.
        Assert.Equal(["l1"], repository.State.Leases.Select(x => x.Id));

        // A failed lease request keeps none.
        await repository.SyncAsync(false, true);
        Assert.Empty(repository.State.Leases);
    }

    [Fact]
    public async Task TheInboxPagesMarksSeenAndPublishesTheUnreadCount()
    {
        var (repository, backend, _) = await Samples.SignedIn();
        var notice = new AppNotice("a1", "Title", "Body", DateTimeOffset.UtcNow, null);
        // A 401 refreshes the token, and the same request is sent again with the new one.
        backend.Answer = (path, _) => path == "auth/refresh" ? (HttpStatusCode.OK, FakeBackend.Auth("access-2"))
            : backend.Calls[^1].Token == "access-2" ? (HttpStatusCode.OK, new AppInbox([notice], 7, 2)) : (HttpStatusCode.Unauthorized, null);

        // Page 1 is requested with "a0" marked seen; the first attempt is refused, and the retry
        // carries the same page and ids.
        var inbox = await repository.InboxAsync(true, 1, ["a0"]);

        Assert.Equal("a1", inbox!.Items.Single().Id);
        Assert.Equal(2, inbox.NextPage);
        // The unread count from the inbox answer is copied into the state.
        Assert.Equal(7, repository.State.UnreadNotifications);
        var call = backend.Calls[^1];
        Assert.Equal(["auth/login", "notifications", "auth/refresh", "notifications"], backend.Calls.Select(x => x.Path));
        Assert.Equal(1, call.Body["page"]!.GetValue<int>());
        Assert.Equal("a0", call.Body["seen"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task SignOutHappensEvenWhenTheServerLogoutFails()
    {
        var (repository, backend, store) = await Samples.SignedIn();
        var installation = store.Saved.InstallationId;
        // The server's logout fails with a 500.
        backend.Answer = (_, _) => (HttpStatusCode.InternalServerError, null);

        await repository.LogoutAsync();

        // The logout request still carries access-1 before the local session is dropped.
        Assert.Equal(("auth/logout", "access-1"), (backend.Calls[^1].Path, backend.Calls[^1].Token));
        Assert.False(repository.State.SignedIn);
        Assert.Null(repository.State.Issue);
        Assert.Null(store.Saved.Session);
        Assert.Equal(installation, store.Saved.InstallationId);
    }

    [Fact]
    public async Task DismissingTheMessageClearsItForGood()
    {
        var (repository, backend, store) = await Samples.SignedIn();
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(commands: [new("c1", "message", "Hello")]));
        await repository.SyncAsync();

        await repository.DismissMessageAsync();

        Assert.Null(repository.State.Message);
        // A second repository on the same store also has no message, so the dismissal was saved.
        Assert.Null(new ConnectionRepository(new ApiClient(FakeBackend.Base, backend), store).State.Message);
    }

    [Fact]
    public async Task ARestartOnTheSameStoreComesBackSignedInAndOfflineWithWhatWasSaved()
    {
        var (repository, backend, store) = await Samples.SignedIn();
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync(commands: [new("c1", "message", "Hello")]) with { ServerOrdering = new("o1", [], new()) });
        await repository.SyncAsync();

        // A new repository on the same store, with no sync, stands in for a restart.
        var state = new ConnectionRepository(new ApiClient(FakeBackend.Base, backend), store).State;

        Assert.True(state.SignedIn);
        // Restored signed in, but neither online nor active until the next sync.
        Assert.False(state.Online || state.Active);
        Assert.Equal(["Node one"], state.Locations.Select(x => x.Name));
        Assert.Equal(repository.State.Subscription, state.Subscription);
        Assert.Equal("Hello", state.Message);
        Assert.Equal("o1", state.ServerOrdering!.Revision);
    }
}
