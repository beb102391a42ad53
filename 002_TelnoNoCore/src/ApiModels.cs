using System.Text.Json.Serialization;

namespace TelnoNo.Core;

/// <summary>
/// The subscription the app shows: what plan the user has, when it ends, and how
/// much of its traffic they have used.
/// </summary>
public sealed record Subscription(
    string? PlanName,
    DateTimeOffset? ExpiresAt,
    string TrafficBytes,
    string UsedBytes,
    // Every language's name for the plan, keyed by code. The client picks its
    // own, so switching language never has to ask the server again.
    Dictionary<string, string>? PlanNames = null,
    DateTimeOffset? StartedAt = null)
{
    /// <summary>Bytes used so far, zero while unknown.</summary>
    public long Used => long.TryParse(UsedBytes, out var u) ? Math.Max(0, u) : 0;

    /// <summary>Total bytes the plan includes, or <c>null</c> when unlimited.</summary>
    public long? Total =>
        long.TryParse(TrafficBytes, out var t) && t >= 0 ? t : null;

    /// <summary>Bytes left, or <c>null</c> when the plan is unlimited.</summary>
    public long? Remaining => Total is { } t ? Math.Max(0, t - Used) : null;

    /// <summary>
    /// The share of the traffic that has been used, between 0 and 1. Zero when
    /// the plan is unlimited, so the bar rests instead of emptying on arrival.
    /// </summary>
    public double Fraction =>
        Total is > 0 ? Math.Clamp((double)Used / Total.Value, 0, 1) : 0;

    /// <summary>
    /// The share of the period that is still ahead of the user, measured from
    /// <see cref="StartedAt"/> to <see cref="ExpiresAt"/>. Full when the plan
    /// has no end; zero when the start is unknown or not before the end.
    /// </summary>
    public double RemainingTimeFraction(DateTimeOffset now)
    {
        // With no end the whole period is still ahead, matching the unlimited wording in
        // TimeRemaining.
        if (ExpiresAt is null)
        {
            return 1;
        }
        // This guard keeps the divisor below positive, so it never divides by zero or flips sign.
        if (StartedAt is not { } started || ExpiresAt.Value <= started)
        {
            return 0;
        }

        // For example, starting on day 0, ending on day 30 and asking on day 20 gives 10/30 ≈
        // 0.33. The clamp gives 1 before the start and 0 after the end.
        return Math.Clamp(
            (ExpiresAt.Value - now).TotalSeconds
                / (ExpiresAt.Value - started).TotalSeconds,
            0,
            1);
    }

    /// <summary>The plan's name in the user's language, in either scheme.</summary>
    public string? LocalizedName(string language) =>
        PlanNames?.GetValueOrDefault(language) ?? PlanNames?.GetValueOrDefault("en") ?? PlanName;

    /// <summary>
    /// The time left, the way a person says it. The caller passes "now", so it
    /// can ask again when a minute has passed. An ended plan says so.
    /// </summary>
    public string TimeRemaining(DateTimeOffset now, bool persian = false)
    {
        if (ExpiresAt is not { } expires)
        {
            return persian ? "بدون محدودیت زمانی" : "No expiry";
        }

        var remaining = expires - now;
        // The exact moment of expiry already counts as ended.
        if (remaining <= TimeSpan.Zero)
        {
            return persian ? "منقضی شده" : "Expired";
        }
        // Units are checked from largest down, so hours only show for 1 to 23 and minutes only for
        // 1 to 59.
        if (remaining.TotalDays >= 1)
        {
            // The cast truncates, so 47 hours left reads as 1 day, not 2.
            var days = (int)remaining.TotalDays;
            return persian ? $"{days} روز باقی\u200Cمانده" : $"{days} days remaining";
        }
        if (remaining.TotalHours >= 1)
        {
            var hours = (int)remaining.TotalHours;
            return persian ? $"{hours} ساعت باقی\u200Cمانده" : $"{hours} hours remaining";
        }
        if (remaining.TotalMinutes >= 1)
        {
            var minutes = (int)remaining.TotalMinutes;
            return persian ? $"{minutes} دقیقه باقی\u200Cمانده" : $"{minutes} minutes remaining";
        }

        // Reached only when something between zero and one minute is left.
        return persian ? "کمتر از یک دقیقه" : "Less than a minute";
    }
}

/// <summary>
/// A notice the backend pushes down the live channel.
/// </summary>
public sealed record DeviceCommand(string Id, string Kind, string Message);

/// <summary>
/// A release as the backend describes it: the number the client compares and
/// where to get it.
/// </summary>
public sealed record ReleaseArtifact(int VersionCode, string VersionName, string DownloadUrl);

/// <summary>
/// An instruction that a newer client is ready: the release to fetch and a
/// message the window can show as text.
/// </summary>
public sealed record AppUpdate(string? Id, ReleaseArtifact? Apk, string? Message)
{
    /// <summary>
    /// The address to fetch, or <c>null</c> when this isn't a usable HTTPS
    /// address above the installed version.
    /// </summary>
    [JsonIgnore]
    public Uri? DownloadUri =>
        Apk is not null &&
        Uri.TryCreate(Apk.DownloadUrl, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" &&
        uri.UserInfo.Length == 0 &&
        Apk.VersionCode > Product.VersionCode
            ? uri
            : null;
}

/// <summary>
/// The client's view of the account, in the backend's own words. Field names
/// are the backend's.
/// </summary>
public sealed record Entitlement(string? Status, Lease[]? Servers, Subscription Subscription);

/// <summary>A device's own diagnostics setting, and whether a choice is pending.</summary>
public sealed record DiagnosticsStatus(bool Enabled, bool? Accepted);
