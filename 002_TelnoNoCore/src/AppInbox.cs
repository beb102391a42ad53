/*
 * Records for in-app notices and an inbox page carrying an unread count and optional next page.
 */
namespace TelnoNo.Core;

public sealed record AppNotice(
    string Id,
    string Title,
    string Message,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SeenAt,
    string? Kind = null,
    AppUpdate? Update = null)
{
    /// <summary>
    /// Left out of JSON; true only for non-update notices with a title of at most 70 characters and
    /// a single-line message of at most 120.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanReadInPlace => Kind != "update" && Title.Length <= 70 && Message.Length <= 120 && !Message.Contains('\n');
}

public sealed record AppInbox(AppNotice[] Items, int Unread, int? NextPage);
