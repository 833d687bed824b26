/*
 * Compares two network snapshots and returns one sorted list of changes. Interfaces and routes are
 * keyed by their Identity strings. Keys found on only one side become Removed or Added, and shared
 * keys whose pipe-joined descriptions differ become Modified. For interfaces present on both
 * sides, addresses, gateways and DNS servers are also compared as case-insensitive sets, and the
 * IPv4/IPv6 metrics as one combined string. Every helper appends to a shared list, which Compare
 * then sorts so the output order does not depend on dictionary enumeration.
 */
using System.Globalization;

namespace MultiWan.Core.Diff;

public static class SnapshotDiffer
{
    public static SnapshotDifference Compare(NetworkSnapshot before, NetworkSnapshot after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var changes = new List<SnapshotChange>();
        CompareInterfaces(before.Interfaces, after.Interfaces, changes);
        // IPv4 and IPv6 routes share one key space, so a duplicate identity across the two
        // families makes ToDictionary throw.
        CompareRoutes(before.Routes.IPv4.Concat(before.Routes.IPv6), after.Routes.IPv4.Concat(after.Routes.IPv6), changes);

        // The ordinal category order is address, dns, gateway, interface, metric, route. Ties are
        // broken by identity and then by the enum value of the change type.
        return new SnapshotDifference([.. changes
            .OrderBy(change => change.Category, StringComparer.Ordinal)
            .ThenBy(change => change.Identity, StringComparer.Ordinal)
            .ThenBy(change => change.ChangeType)]);
    }

    private static void CompareInterfaces(
        IEnumerable<NetworkLink> before,
        IEnumerable<NetworkLink> after,
        List<SnapshotChange> changes)
    {
        // Keys are case-sensitive here, and a snapshot with two links of the same identity throws
        // ArgumentException.
        var beforeByIdentity = before.ToDictionary(link => link.Identity, StringComparer.Ordinal);
        var afterByIdentity = after.ToDictionary(link => link.Identity, StringComparer.Ordinal);
        CompareKeys("interface", beforeByIdentity, afterByIdentity, changes, DescribeLink);

        // Only links present in both snapshots get the detailed comparison. Added or removed links
        // are reported once above, with their full description.
        foreach (var identity in beforeByIdentity.Keys.Intersect(afterByIdentity.Keys, StringComparer.Ordinal))
        {
            var left = beforeByIdentity[identity];
            var right = afterByIdentity[identity];
            // Addresses and gateways are compared by their text form, so two values that print
            // identically count as equal.
            CompareSet("address", identity, left.Addresses.Select(address => address.ToString()), right.Addresses.Select(address => address.ToString()), changes);
            CompareSet("gateway", identity, left.Gateways.Select(gateway => gateway.ToString()), right.Gateways.Select(gateway => gateway.ToString()), changes);
            CompareSet("dns", identity, left.DnsServers, right.DnsServers, changes);

            // Metrics are kept out of DescribeLink and reported under their own category, for
            // example "ipv4=25,ipv6=unknown" when the IPv6 metric is null.
            var leftMetric = DescribeMetrics(left);
            var rightMetric = DescribeMetrics(right);
            if (!string.Equals(leftMetric, rightMetric, StringComparison.Ordinal))
            {
                changes.Add(new SnapshotChange("metric", SnapshotChangeType.Modified, identity, leftMetric, rightMetric));
            }
        }
    }

    private static void CompareRoutes(
        IEnumerable<NetworkRoute> before,
        IEnumerable<NetworkRoute> after,
        List<SnapshotChange> changes)
    {
        var beforeByIdentity = before.ToDictionary(route => route.Identity, StringComparer.Ordinal);
        var afterByIdentity = after.ToDictionary(route => route.Identity, StringComparer.Ordinal);
        // Routes get no per-field breakdown. A Modified route means its metric, interface metric,
        // protocol, origin or persistence text changed.
        CompareKeys("route", beforeByIdentity, afterByIdentity, changes, DescribeRoute);
    }

    private static void CompareKeys<T>(
        string category,
        IReadOnlyDictionary<string, T> before,
        IReadOnlyDictionary<string, T> after,
        List<SnapshotChange> changes,
        Func<T, string> describe)
    {
        // Emission order here is irrelevant because Compare re-sorts the whole list.
        foreach (var removed in before.Keys.Except(after.Keys, StringComparer.Ordinal))
        {
            changes.Add(new SnapshotChange(category, SnapshotChangeType.Removed, removed, describe(before[removed]), null));
        }

        foreach (var added in after.Keys.Except(before.Keys, StringComparer.Ordinal))
        {
            changes.Add(new SnapshotChange(category, SnapshotChangeType.Added, added, null, describe(after[added])));
        }

        foreach (var shared in before.Keys.Intersect(after.Keys, StringComparer.Ordinal))
        {
            var left = describe(before[shared]);
            var right = describe(after[shared]);
            // Descriptions are compared ordinally, so a case-only change in a name still counts as
            // Modified.
            if (!string.Equals(left, right, StringComparison.Ordinal))
            {
                changes.Add(new SnapshotChange(category, SnapshotChangeType.Modified, shared, left, right));
            }
        }
    }

    private static void CompareSet(
        string category,
        string parentIdentity,
        IEnumerable<string> before,
        IEnumerable<string> after,
        List<SnapshotChange> changes)
    {
        // Case-insensitive sets collapse duplicates and treat "FE80::1" and "fe80::1" as the same
        // item, so neither produces a change.
        var left = before.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var right = after.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in left.Except(right, StringComparer.OrdinalIgnoreCase))
        {
            changes.Add(new SnapshotChange(category, SnapshotChangeType.Removed, parentIdentity + "|" + item, item, null));
        }

        foreach (var item in right.Except(left, StringComparer.OrdinalIgnoreCase))
        {
            changes.Add(new SnapshotChange(category, SnapshotChangeType.Added, parentIdentity + "|" + item, null, item));
        }
    }

    /// <summary>
    /// Null nullable fields print as "unknown" so that null and a real value always differ.
    /// Booleans print as "True" or "False".
    /// </summary>
    private static string DescribeLink(NetworkLink link) => string.Join('|',
        link.FriendlyName,
        link.Description,
        link.InterfaceIndex.ToString(CultureInfo.InvariantCulture),
        link.Luid.ToString(CultureInfo.InvariantCulture),
        link.InterfaceType,
        link.OperationalStatus,
        link.IsPhysical?.ToString() ?? "unknown",
        link.Capabilities.ToString(),
        link.Mtu.ToString(CultureInfo.InvariantCulture),
        link.TransmitLinkSpeedBitsPerSecond?.ToString(CultureInfo.InvariantCulture) ?? "unknown",
        link.ReceiveLinkSpeedBitsPerSecond?.ToString(CultureInfo.InvariantCulture) ?? "unknown");

    private static string DescribeMetrics(NetworkLink link) => string.Join(',',
        "ipv4=" + (link.Ipv4Metric?.ToString(CultureInfo.InvariantCulture) ?? "unknown"),
        "ipv6=" + (link.Ipv6Metric?.ToString(CultureInfo.InvariantCulture) ?? "unknown"));

    /// <summary>
    /// The identity is identical for any shared key, so a mismatch always comes from a later field.
    /// </summary>
    private static string DescribeRoute(NetworkRoute route) => string.Join('|',
        route.Identity,
        route.Metric.Route.ToString(CultureInfo.InvariantCulture),
        route.Metric.Interface?.ToString(CultureInfo.InvariantCulture) ?? "unknown",
        route.Protocol,
        route.Origin,
        route.IsPersistent?.ToString() ?? "unknown");
}
