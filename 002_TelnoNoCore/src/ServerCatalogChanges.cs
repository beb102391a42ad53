namespace TelnoNo.Core;

/// <summary>
/// The number of relays a refreshed catalog added or updated; counted by NodeId, so a rename counts as an update
/// </summary>
public readonly record struct ServerCatalogChanges(int Added, int Updated)
    {
        /// <summary>
        /// Compares catalogs by NodeId
        /// </summary>
        public static ServerCatalogChanges Between(IEnumerable<Location> before, IEnumerable<Location> after)
        {
            // DistinctBy keeps the first entry per NodeId, so duplicates cannot make ToDictionary
            // throw.
            Dictionary<string, Location> previous = before.DistinctBy(location => location.NodeId).ToDictionary(location => location.NodeId);

            int added = 0, updated = 0;
            // Relays missing from after are not counted, and duplicates in after count once.
            foreach (Location location in after.DistinctBy(location => location.NodeId))
            {
                // Revision counts only when both sides have one, so gaining or losing a Revision
                // alone is no update.
                if (!previous.TryGetValue(location.NodeId, out Location? was))
                {
                    added++;
                }
                else if (was.Name != location.Name || was.Protocol != location.Protocol || was.CountryCode != location.CountryCode
                    || was.Endpoint != location.Endpoint || was.Revision is not null && location.Revision is not null && was.Revision != location.Revision)
                {
                    updated++;
                }
            }

            return new ServerCatalogChanges(added, updated);
        }
    }
