/*
 * Pins the pure rules behind server lists and status screens: choosing a server, ordering servers,
 * counting catalogue changes, subscription usage and time, ping grades, whether an update may be
 * downloaded, showing notices in place, and whether a lease is current. The shared locations have
 * distinct protocols, and only A and B have pings, so C stands throughout for a node without a
 * measurement.
 */
using TelnoNo.Core;

namespace TelnoNo.Tests;

public class RulesTests
{
    private static readonly Location A = new("a", "A", "vless-reality"), B = new("b", "B", "amneziawg"), C = new("c", "C", "hysteria2");
    private static readonly Dictionary<string, PingResult> Pings = new() { ["a"] = new(200), ["b"] = new(50) };

    [Fact]
    public void SelectionTakesThePickedNodeOrTheLowestPing()
    {
        // With no pick the lowest ping wins, so B at 50 beats A at 200 and the unpinged C. A pick
        // missing from the list gives null rather than a fallback, and with no pings at all the
        // first listed location is chosen.
        Assert.Equal(B, Selection.Choose([C, A, B], null, Pings));
        Assert.Equal(C, Selection.Choose([C, A, B], "c", Pings));
        Assert.Null(Selection.Choose([A, B], "c", Pings));
        Assert.Equal(C, Selection.Choose([C, A], null, new Dictionary<string, PingResult>()));
    }

    [Fact]
    public void ServerOrderingAppliesItsRulesInTurn()
    {
        var none = new ServerOrdering("r", [], []);
        // Without rules, the list sorts by ping with unpinged nodes last (B 50, A 200, C); while
        // checking, the input order is kept.
        Assert.Equal([B, A, C], none.Apply([C, A, B], Pings, false));
        Assert.Equal([C, A, B], none.Apply([C, A, B], Pings, true));

        var protocolLast = new ServerOrdering("r", [new("protocol", "amneziawg", Placement: "last"), new("ping", Direction: "highest")], []);
        // Rules run in turn: amneziawg B goes last, then the rest sort highest ping first, and C
        // still follows A because it has no ping.
        Assert.Equal([A, C, B], protocolLast.Apply([C, B, A], Pings, false));
        // While checking, pings tie and input order stays.
        Assert.Equal([C, A, B], protocolLast.Apply([C, B, A], Pings, true));

        var rated = new ServerOrdering("r", [new("speed")], new() { ["speed"] = new() { ["c"] = 5, ["a"] = 1 } });
        // The speed table sorts by score, highest first (c 5, a 1), and B, which has no score,
        // comes last.
        Assert.Equal([C, A, B], rated.Apply([A, B, C], Pings, false));
    }

    [Fact]
    public void CatalogChangesCountAdditionsAndUpdatesByNodeId()
    {
        Location[] before = [A, A with { Name = "dup" }, B with { Revision = 1 }, C];
        Location[] after = [A with { Name = "renamed" }, B with { Revision = 2 }, C with { Revision = 9 }, new("d", "D", "hysteria2"), new("d", "D", "hysteria2")];
        // Counting is per distinct node id, so the duplicate a and the duplicate d count once. d
        // is one addition; b and c raised their revision, which makes two updates, and a rename
        // with an unchanged revision is not an update. The second line shows that removals are not
        // counted.
        Assert.Equal(new ServerCatalogChanges(1, 2), ServerCatalogChanges.Between(before, after));
        Assert.Equal(new ServerCatalogChanges(0, 0), ServerCatalogChanges.Between([A, B], [A]));
    }

    [Fact]
    public void SubscriptionFigures()
    {
        var plan = new Subscription("Gold", null, "1000", "250", new() { ["fa"] = "طلایی", ["en"] = "Gold EN" });
        // 250 used of 1000 leaves 750 and a fraction of 0.25; an unknown language falls back to
        // the en name, and with no table the plain name is used.
        Assert.Equal((250L, 1000L, 750L, 0.25), (plan.Used, plan.Total!.Value, plan.Remaining!.Value, plan.Fraction));
        Assert.Equal("طلایی", plan.LocalizedName("fa"));
        Assert.Equal("Gold EN", plan.LocalizedName("de"));
        Assert.Equal("Gold", (plan with { PlanNames = null }).LocalizedName("fa"));

        var unlimited = new Subscription(null, null, "-1", "garbage");
        // A total of -1 gives no total and so no remaining amount; an unparsable used value reads
        // as 0, and with no total the fraction is 0.
        Assert.Equal((0L, null, null, 0.0), (unlimited.Used, unlimited.Total, unlimited.Remaining, unlimited.Fraction));
        // Use beyond the total clamps the fraction to 1 and the remaining amount to 0.
        Assert.Equal(1.0, (plan with { UsedBytes = "5000" }).Fraction);
        Assert.Equal(0L, (plan with { UsedBytes = "5000" }).Remaining);
    }

    [Fact]
    public void SubscriptionTimeFractionAndWording()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var plan = new Subscription("P", start.AddDays(30), "0", "0", StartedAt: start);
        // On a 30-day plan, 20 days in leaves 10 of 30 days, which is 1/3. Before the start the
        // value clamps to 1 and after expiry to 0; with no start it is 0, and with no expiry it is
        // 1.
        Assert.Equal(1.0 / 3, plan.RemainingTimeFraction(start.AddDays(20)), 6);
        Assert.Equal(1.0, plan.RemainingTimeFraction(start.AddDays(-1)));
        Assert.Equal(0.0, plan.RemainingTimeFraction(start.AddDays(40)));
        Assert.Equal(0.0, (plan with { StartedAt = null }).RemainingTimeFraction(start));
        Assert.Equal(1.0, (plan with { ExpiresAt = null }).RemainingTimeFraction(start));

        var end = start.AddDays(30);
        Assert.Equal("No expiry", (plan with { ExpiresAt = null }).TimeRemaining(start));
        Assert.Equal("Expired", plan.TimeRemaining(end));
        // Counts are rounded down to whole units, so 47 hours reads as 1 day, 23.5 hours as 23
        // hours and 59.5 minutes as 59 minutes, and under a minute has its own text. Passing true
        // gives the Persian wording, which contains a zero-width non-joiner.
        Assert.Equal("1 days remaining", plan.TimeRemaining(end.AddHours(-47)));
        Assert.Equal("23 hours remaining", plan.TimeRemaining(end.AddHours(-23.5)));
        Assert.Equal("59 minutes remaining", plan.TimeRemaining(end.AddMinutes(-59.5)));
        Assert.Equal("Less than a minute", plan.TimeRemaining(end.AddSeconds(-30)));
        Assert.Equal("2 روز باقی\u200Cمانده", plan.TimeRemaining(end.AddDays(-2), true));
    }

    [Fact]
    public void PingGrades()
    {
        // The checking flag wins over any value and null means no signal; under 100 is excellent,
        // 100 to 249 is good, and 250 and above is low.
        Assert.Equal(["checking", "no-signal", "excellent", "good", "good", "low"],
            new PingResult[] { new(10, true), new(null), new(99), new(100), new(249), new(250) }.Select(x => x.Grade));
    }

    [Fact]
    public void UpdateDownloadNeedsHttpsWithoutUserInfoAndANewerVersion()
    {
        // Version 12 passes as newer, but an artifact at Product.VersionCode does not; plain http,
        // user info in the URL, or no artifact each give null.
        static Uri? Of(string url, int version = 12) => new AppUpdate("u", new ReleaseArtifact(version, "0.4", url), null).DownloadUri;
        Assert.NotNull(Of("https://updates.example/x"));
        Assert.Null(Of("http://updates.example/x"));
        Assert.Null(Of("https://user@updates.example/x"));
        Assert.Null(Of("https://updates.example/x", Product.VersionCode));
        Assert.Null(new AppUpdate("u", null, null).DownloadUri);
    }

    [Fact]
    public void NoticesReadInPlaceOnlyWhenShortAndNotAnUpdate()
    {
        var notice = new AppNotice("n", "Title", "Short", DateTimeOffset.UtcNow, null);
        Assert.True(notice.CanReadInPlace);
        Assert.False((notice with { Kind = "update" }).CanReadInPlace);
        Assert.False((notice with { Message = "two\nlines" }).CanReadInPlace);
        // A multi-line message, a 121-character message, a 71-character title or the update kind
        // each stop reading in place.
        Assert.False((notice with { Message = new string('x', 121) }).CanReadInPlace);
        Assert.False((notice with { Title = new string('x', 71) }).CanReadInPlace);
    }

    [Fact]
    public void ALeaseIsCurrentForTheNextHalfHourOnly()
    {
        var now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var lease = new Lease("l", "L", "hysteria2", Samples.Hysteria, now.AddMinutes(20));
        Assert.True(lease.IsCurrent(now));
        // Current means expiring after now and within the half hour: 20 minutes ahead qualifies,
        // but 45 ahead, one minute past or no expiry do not.
        Assert.False((lease with { ExpiresAt = now.AddMinutes(45) }).IsCurrent(now));
        Assert.False((lease with { ExpiresAt = now.AddMinutes(-1) }).IsCurrent(now));
        Assert.False((lease with { ExpiresAt = null }).IsCurrent(now));
        Assert.Equal("Hysteria 2 · Salamander", lease.PublicLocation().ProtocolLabel);
    }
}
