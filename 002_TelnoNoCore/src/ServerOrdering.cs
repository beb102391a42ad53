namespace TelnoNo.Core;

/// <summary>
/// How clients order equally-good servers; a rule kind without built-in scoring is scored from Ratings, so more kinds need no client release
/// </summary>
public sealed record ServerOrdering(string Revision, ServerOrderRule[] Rules, Dictionary<string, Dictionary<string, int>> Ratings)
    {
        /// <summary>
        /// Orders locations by the rules, in order; checking leaves pings out since each candidate is measured on its own
        /// </summary>
        public IEnumerable<Location> Apply(IEnumerable<Location> locations, IReadOnlyDictionary<string, PingResult> pings, bool checking)
        {
            if (Rules.Length == 0)
            {
                // Unmeasured servers sort last; while checking, input order stays.
                return checking ? locations : locations.OrderBy(location => pings.GetValueOrDefault(location.NodeId)?.Milliseconds ?? long.MaxValue);
            }

            IOrderedEnumerable<Location>? ordered = null;
            foreach (ServerOrderRule rule in Rules)
            {
                // Matching protocol sorts first unless Placement is "last"; unmeasured pings
                // always sort last; ratings are negated so higher wins, unrated scoring 0.
                long Key(Location location) => rule.Kind switch
                {
                    "protocol" => (location.Protocol == rule.Protocol) == (rule.Placement != "last") ? 0 : 1,
                    "ping" when checking => 0,
                    "ping" => pings.GetValueOrDefault(location.NodeId)?.Milliseconds is { } milliseconds
                        ? rule.Direction == "highest" ? -milliseconds : milliseconds : long.MaxValue,
                    _ => -(Ratings.GetValueOrDefault(rule.Kind)?.GetValueOrDefault(location.NodeId) ?? 0),
                };
                // Later rules only break ties left by earlier ones; stable sorting keeps input
                // order on full ties.
                ordered = ordered is null ? locations.OrderBy(Key) : ordered.ThenBy(Key);
            }

            return ordered ?? locations;
        }
    }
