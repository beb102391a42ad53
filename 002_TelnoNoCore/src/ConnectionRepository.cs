/*
 * Keeps the signed-in session and the provider data synced for it, with a one-slot semaphore so
 * that login, sync, inbox, logout and message dismissal never overlap. Saved state is loaded from
 * the store when the object is built, changed by each operation, and written back. Each change is
 * mirrored into an immutable ClientState that is published through Changed. Sync refreshes tokens
 * shortly before expiry or after a 401, then derives entitlement, valid leases and the location
 * catalog from the response. SendSyncAsync steps down through smaller sync-v2 payloads on a 400,
 * and switches to the older sync endpoint for five minutes after a 404.
 */
using System.Net;

namespace TelnoNo.Core;
public sealed class ConnectionRepository
    {
        private readonly ApiClient api;
        private readonly IStateStore store;
        /// <summary>
        /// Private helpers (RefreshAsync, Clear, SendSyncAsync) expect the caller to already hold
        /// this gate and never take it themselves. Taking it again would wait forever, because its
        /// count is one.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        /// <summary>
        /// Replaced wholesale on login and Clear, which keep only InstallationId. Elsewhere it is
        /// changed field by field and then passed to store.Save.
        /// </summary>
        private SavedState saved;
        /// <summary>
        /// Starts at DateTimeOffset.MinValue, so sync-v2 is tried first. After a 404 it is set five
        /// minutes ahead, and during that time only the older endpoint is used.
        /// </summary>
        private DateTimeOffset legacyUntil;
        /// <summary>
        /// Ensures the "opened" diagnostic is recorded once per login, not on every sync. It is
        /// reset by login and Clear.
        /// </summary>
        private bool opened;
        /// <summary>
        /// Only read here, when building the pending diagnostics report. Volatile so that a sync
        /// sees the latest value written from another thread.
        /// </summary>
        internal volatile bool TunnelRunning;
        internal SmartDiagnostics Diagnostics { get; } = new();
        public ClientState State { get; private set; }
        public event Action? Changed;
        public Uri ApiUri => api.BaseUri;
        public ConnectionRepository(ApiClient api, IStateStore store)
        {
            this.api = api;
            this.store = store;
            saved = store.Load();
            // Built from stored data alone, with no network call: signed in when a stored session
            // exists, but not online and not entitled until SyncAsync succeeds.
            State = new(saved.Session != null, false, false, saved.Session?.Username ?? "", saved.DisplayName, saved.Locations, null, saved.Subscription, saved.ProviderMessage, null, null, false, 0, saved.ServerOrdering);
        }

        /// <summary>
        /// Handlers run synchronously and see the new State. When called from a gated method, they
        /// run while the gate is still held.
        /// </summary>
        private void Publish(ClientState value)
        {
            State = value;
            Changed?.Invoke();
        }

        private void SaveSession(AuthResponse response, string username)
        {
            // Rejects empty tokens or a non-positive lifetime before anything is stored.
            if (string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.RefreshToken) || response.ExpiresIn <= 0) throw new InvalidDataException("Invalid session response");
            // Expiry uses the local clock, so ExpiresIn 3600 gives now plus one hour. If the
            // response has no username, the one supplied by the caller is kept.
            saved.Session = new(response.AccessToken, response.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn), response.Username ?? username);
            store.Save(saved);
        }

        public async Task LoginAsync(string username, string password, CancellationToken ct)
        {
            username = username.Trim();
            // Checked before waiting on the gate, so bad input fails at once. Example: " ab "
            // trims to 2 characters and is rejected.
            if (username.Length is < 3 or > 80 || password.Length is < 1 or > 128) throw new ArgumentException("Invalid login input");
            await gate.WaitAsync(ct);
            try
            {
                var response = await api.PostAsync<AuthResponse>("auth/login", new
                {
                    username,
                    password
                }, null, ct);
                // Starts fresh apart from InstallationId, so locations, catalog revision,
                // acknowledged commands and messages from an earlier account are dropped.
                saved = new SavedState { InstallationId = saved.InstallationId, DisplayName = response.DisplayName ?? "" };
                Diagnostics.Clear();
                opened = false;
                SaveSession(response, username);
                // Signed in but not yet online, with no catalog. The next SyncAsync fills these
                // in.
                Publish(new ClientState(true, false, false, saved.Session!.Username, saved.DisplayName, null, null, null, null, null, null, false, 0, null));
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task RefreshAsync(CancellationToken ct)
        {
            var session = saved.Session ?? throw new InvalidOperationException("No application session");
            var response = await api.PostAsync<AuthResponse>("auth/refresh", new
            {
                RefreshToken = session.RefreshToken
            }, null, ct);
            // Keeps the stored username, because the refresh response may not include one.
            SaveSession(response, session.Username);
        }

        /// <summary>
        /// Returns true when there is no session or the sync succeeded. Returns false when the
        /// session ended or a non-cancellation failure was turned into an offline state.
        /// </summary>
        public async Task<bool> SyncAsync(bool forceCatalog = false, bool requestLeases = false, CancellationToken ct = default)
        {
            await gate.WaitAsync(ct);
            try
            {
                if (saved.Session == null) return true;
                if (!opened)
                {
                    Diagnostics.Record("opened");
                    opened = true;
                }
                // The report is taken before any network call. The same object is handed to
                // Receive afterwards, together with what the server returned for it.
                var diagnostics = Diagnostics.Pending(TunnelRunning);
                // Refreshes early when fewer than 30 seconds of token life remain, which avoids a
                // predictable 401.
                if (saved.Session.ExpiresAt < DateTimeOffset.UtcNow.AddSeconds(30)) await RefreshAsync(ct);
                SyncResponse response;
                try
                {
                    response = await SendSyncAsync(forceCatalog, requestLeases, diagnostics, ct);
                }
                catch (ApiFailure failure) when (failure.Status == HttpStatusCode.Unauthorized)
                {
                    // Only one retry. A second 401 reaches the outer handler, which ends the
                    // session.
                    await RefreshAsync(ct);
                    response = await SendSyncAsync(forceCatalog, requestLeases, diagnostics, ct);
                }
                Diagnostics.Receive(response.Diagnostics, diagnostics);
                // A sign-out command ends the session before any of this response's data is saved.
                if (response.Commands.Any(x => x.Kind == "sign-out"))
                {
                    Clear("session-ended");
                    return false;
                }
                var entitled = response.Entitlement.Status == "active" && !response.UpdateRequired;
                var leases = entitled ? response.Entitlement.Servers.Where(IsValidLease).ToArray() : [];
                // When the response carries a catalog revision, locations come from the response:
                // only supported protocols with a node id, de-duplicated by NodeId, or the saved
                // list if the response has none. Without a revision, the catalog is derived from
                // the leases. Example: two leases on the same node yield a single location.
                var catalog = entitled
                    ? response.CatalogRevision != null
                        ? (response.Locations?
                            .Where(x => Product.Supports(x.Protocol) && !string.IsNullOrWhiteSpace(x.NodeId))
                            .DistinctBy(x => x.NodeId).ToArray() ?? saved.Locations)
                        : leases.Select(x => x.PublicLocation()).DistinctBy(x => x.NodeId).ToArray()
                    : [];
                // A refresh-servers command stores a null revision, so the next request omits it
                // the same way forceCatalog does.
                var purgeCatalog = response.Commands
                    .Any(x => x.Kind == "refresh-servers");
                // Every command id in this response is sent back as acknowledged on the next
                // request, replacing the previous list.
                saved.AcknowledgedCommandIds = response.Commands.Select(x => x.Id).Distinct().ToArray();
                // The last message command wins. If none arrives, the earlier message stays until
                // it is dismissed.
                saved.ProviderMessage = response.Commands.LastOrDefault(x => x.Kind == "message")?.Message
                    ?? saved.ProviderMessage;
                saved.DisplayName = response.DisplayName;
                saved.Subscription = response.Entitlement.Subscription;
                saved.CatalogRevision = purgeCatalog ? null : response.CatalogRevision;
                saved.Locations = catalog;
                saved.ServerOrdering = response.ServerOrdering ?? saved.ServerOrdering;
                store.Save(saved);
                // When leases were requested, or there is no catalog revision, the fresh leases
                // are used. Otherwise the current leases are kept, minus any whose SelectionKey no
                // longer matches a catalog NodeId.
                var selected = !entitled
                    ? Array.Empty<Lease>()
                    : (requestLeases || response.CatalogRevision == null)
                        ? leases
                        : State.Leases.Where(x => catalog.Any(l => l.NodeId == x.SelectionKey)).ToArray();
                Publish(new ClientState(
                    true,
                    true,
                    entitled,
                    saved.Session.Username,
                    saved.DisplayName,
                    catalog,
                    selected,
                    saved.Subscription,
                    saved.ProviderMessage,
                    null,
                    (response.Update?.DownloadUri != null) ? response.Update : null,
                    response.UpdateRequired,
                    Math.Clamp(response.UnreadNotifications ?? State.UnreadNotifications, 0, 100),
                    saved.ServerOrdering));
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation propagates. Other OperationCanceledExceptions
                // fall into the general handler below.
                throw;
            }
            catch (ApiFailure failure) when (failure.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                Clear("session-ended");
                return false;
            }
            catch
            {
                // Stays signed in but goes offline with a "reconnecting" issue. Credentials are
                // emptied if leases were requested; otherwise they take the current leases.
                Publish(State with
                {
                    Online = false,
                    Credentials = requestLeases ? [] : State.Leases,
                    Issue = "reconnecting"
                });
                return false;
            }
            finally
            {
                gate.Release();
            }
        }

        public static bool IsValidLease(Lease lease)
        {
            // A lease is valid only if it is current, uses a supported protocol, and its
            // configuration parses with that protocol's parser. Any parse exception makes it
            // invalid.
            if (!lease.IsCurrent(DateTimeOffset.UtcNow) || !Product.Supports(lease.Protocol)) return false;
            try
            {
                if (lease.Protocol == "amneziawg") AwgProfile.Parse(lease.Configuration);
                else ProxyProfile.Parse(lease.Protocol, lease.Configuration);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public async Task<AppInbox?> InboxAsync(bool history, int page = 0, IReadOnlyList<string>? seen = null, bool all = false, CancellationToken ct = default)
        {
            await gate.WaitAsync(ct);
            try
            {
                // With no session there is nothing to fetch, so null is returned without a network
                // call.
                if (saved.Session == null) return null;
                if (saved.Session.ExpiresAt < DateTimeOffset.UtcNow.AddSeconds(30))
                    await RefreshAsync(ct);
                // A null seen list is sent as an empty array.
                var payload = new { platform = "windows", versionCode = Product.VersionCode, history, page, seen = seen ?? Array.Empty<string>(), all };
                // Reads the access token each time it is invoked, so the retry after RefreshAsync
                // uses the new token.
                Task<AppInbox?> Call() => api.PostAsync<AppInbox?>(
                    "notifications",
                    payload,
                    saved.Session.AccessToken,
                    ct);
                AppInbox? info;
                try { info = await Call(); }
                catch (ApiFailure failure) when (failure.Status == HttpStatusCode.Unauthorized)
                {
                    await RefreshAsync(ct);
                    info = await Call();
                }
                // Only the unread count is published from the inbox. Other State fields are
                // untouched.
                Publish(State with { UnreadNotifications = Math.Clamp(info!.Unread, 0, 100) });
                return info;
            }
            finally
            {
                gate.Release();
            }
        }
        public async Task LogoutAsync(CancellationToken ct = default)
        {
            await gate.WaitAsync(ct);
            try
            {
                // Telling the server is best effort. Any error, including cancellation once the
                // gate is held, is swallowed so local sign-out always happens.
                try
                {
                    var session = saved.Session;
                    if (session != null) await api.PostAsync<object>("auth/logout", new { }, session.AccessToken, ct);
                }
                catch
                {
                }

                Clear(null);
            }
            finally
            {
                gate.Release();
            }
        }
        public async Task DismissMessageAsync()
        {
            // Takes no cancellation token, so it waits for the gate as long as needed.
            await gate.WaitAsync();
            try
            {
                saved.ProviderMessage = null;
                store.Save(saved);
                Publish(State with { Message = null });
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Resets to a signed-out state keeping only InstallationId. The issue string, such as
        /// "session-ended", tells the UI why it happened.
        /// </summary>
        private void Clear(string? issue)
        {
            Diagnostics.Clear();
            opened = false;
            saved = new SavedState { InstallationId = saved.InstallationId };
            store.Save(saved);
            Publish(new ClientState(false, false, false, "", "", null, null, null, null, issue, null, false, 0, null));
        }

        private async Task<SyncResponse> SendSyncAsync(bool forceCatalog, bool requestLeases, SmartDiagnostics.Report? diagnostics, CancellationToken ct)
        {
            var body = new
            {
                InstallationId = saved.InstallationId,
                name = Environment.MachineName,
                platform = "windows",
                appVersion = Product.Version,
                acknowledgedCommandIds = saved.AcknowledgedCommandIds,
                versionCode = Product.VersionCode,
                requestLeases,
                catalogRevision = forceCatalog ? null : saved.CatalogRevision
            };
            // Skipped entirely while the fallback window after a 404 is still open.
            if (DateTimeOffset.UtcNow >= legacyUntil)
            {
                try
                {
                    // The fullest payload, with diagnostics, is sent only when a report is
                    // pending. A 400 falls through to the next attempt.
                    if (diagnostics != null)
                    {
                        try
                        {
                            return await api.PostAsync<SyncResponse>(
                                "sync-v2",
                                new
                                {
                                    body.InstallationId,
                                    body.name,
                                    body.platform,
                                    body.appVersion,
                                    body.acknowledgedCommandIds,
                                    body.versionCode,
                                    body.requestLeases,
                                    body.catalogRevision,
                                    diagnostics,
                                    supportsServerOrdering = true,
                                    orderingRevision = saved.ServerOrdering?.Revision
                                },
                                saved.Session!.AccessToken,
                                ct);
                        }
                        catch (ApiFailure failure) when (failure.Status == HttpStatusCode.BadRequest)
                        {
                        }
                    }
                    // Second attempt without diagnostics but still offering server ordering. A 400
                    // drops to the plain body.
                    try
                    {
                        return await api.PostAsync<SyncResponse>(
                            "sync-v2",
                            new
                            {
                                body.InstallationId,
                                body.name, body.platform,
                                body.appVersion,
                                body.acknowledgedCommandIds,
                                body.versionCode,
                                body.requestLeases,
                                body.catalogRevision,
                                supportsServerOrdering = true,
                                orderingRevision = saved.ServerOrdering?.Revision
                            },
                            saved.Session!.AccessToken,
                            ct);
                    }
                    catch (ApiFailure failure) when (failure.Status == HttpStatusCode.BadRequest)
                    {
                        return await api.PostAsync<SyncResponse>("sync-v2", body, saved.Session!.AccessToken, ct);
                    }
                }
                catch (ApiFailure failure) when (failure.Status == HttpStatusCode.NotFound)
                {
                    legacyUntil = DateTimeOffset.UtcNow.AddMinutes(5);
                }
            }
            // The older endpoint receives only identity, version and acknowledged ids: no lease
            // request, catalog revision or ordering.
            return await api.PostAsync<SyncResponse>("sync", new
            {
                body.InstallationId,
                body.name,
                body.platform,
                body.appVersion,
                body.acknowledgedCommandIds
            }, saved.Session!.AccessToken, ct);
        }
    }
    public static class Product
    {
        public const string Name = "RenlaZo";
        public const string Version = "0.3.8";
        public const int VersionCode = 11;
        public const string ApiUrl = "https://api.vpn-provider.example/api/v1/apps/telnono";
        /// <summary>
        /// Used to filter both catalog locations and leases. Any other protocol is dropped from
        /// sync results.
        /// </summary>
        public static bool Supports(string protocol) => protocol is "amneziawg" or "vless-reality" or "vless-cdn" or "hysteria2";
        /// <summary>
        /// Web defaults mean camelCase names and case-insensitive property matching.
        /// </summary>
        public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
    }
    public sealed record Location(string NodeId, string Name, string Protocol, string? CountryCode = null, string? Endpoint = null, int? Revision = null)
    {
        /// <summary>
        /// Display text only, left out of JSON. An unknown protocol shows its raw string.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string ProtocolLabel => Protocol switch
        {
            "amneziawg" => "AmneziaWG",
            "vless-reality" => "VLESS · XHTTP · REALITY",
            "vless-cdn" => "VLESS · XHTTP · Cloudflare",
            "hysteria2" => "Hysteria 2 · Salamander",
            _ => Protocol
        };
    }
    public sealed record Lease(string Id, string Name, string Protocol, string Configuration, DateTimeOffset? ExpiresAt, string? NodeId = null, string? CountryCode = null)
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public string SelectionKey => string.IsNullOrWhiteSpace(NodeId) ? Id : NodeId;
        /// <summary>
        /// Current means expiring after now and within the next 30 minutes. Example: expiring in 10
        /// minutes is current, in 45 minutes is not. A null ExpiresAt makes both comparisons false,
        /// so the lease is not current.
        /// </summary>
        public bool IsCurrent(DateTimeOffset now) => ExpiresAt > now && ExpiresAt <= now.AddMinutes(30);
        /// <summary>
        /// Name and expiry are ignored, so a renewed lease with the same key, protocol and
        /// configuration counts as the same credentials.
        /// </summary>
        public bool SameCredentials(Lease other) => SelectionKey == other.SelectionKey && Protocol == other.Protocol && Configuration == other.Configuration;
        /// <summary>
        /// Parsing throws on a bad configuration. SyncAsync calls this only on leases that already
        /// passed IsValidLease.
        /// </summary>
        public Location PublicLocation()
        {
            var endpoint = Protocol == "amneziawg"
                ? AwgProfile.Parse(Configuration).Endpoint
                : ProxyProfile.Parse(Protocol, Configuration).Host;
            return new(SelectionKey, Name, Protocol, CountryCode, endpoint);
        }
        /// <summary>
        /// Leaves out Configuration, so credentials do not appear wherever a lease is printed.
        /// </summary>
        public override string ToString() => $"Lease({Id}, credentials=redacted)";
    }
