/*
 * Computes how each interface's traffic and error counters changed between two snapshots.
 * Interfaces are matched by their identity string. An entry is produced only for an interface that
 * appears in both snapshots and has counters in both. Each counter is diffed through
 * CounterDelta.Between, which reports a decrease as a reset instead of a value. Results are sorted
 * by the later friendly name, ignoring case, and then by identity.
 */
namespace MultiWan.Core.Measurements;

/// <summary>
/// Value is null exactly when CounterResetObserved is true, so consumers must check the flag before
/// using the number.
/// </summary>
public sealed record CounterDelta(ulong? Value, bool CounterResetObserved)
{
    public static CounterDelta Between(ulong before, ulong after)
    {
        // Without this check, unsigned subtraction would wrap to a huge value. For example, before
        // 500 and after 120 gives (null, true), while before 100 and after 250 gives (150, false).
        if (after < before)
        {
            return new CounterDelta(null, true);
        }

        return new CounterDelta(after - before, false);
    }
}

public sealed record InterfaceTrafficDelta(
    string InterfaceIdentity,
    Guid InterfaceGuid,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    string BeforeFriendlyName,
    string AfterFriendlyName,
    InterfaceClassification Classification,
    CounterDelta BytesReceived,
    CounterDelta BytesSent,
    CounterDelta PacketsReceived,
    CounterDelta PacketsSent,
    CounterDelta ReceiveErrors,
    CounterDelta TransmitErrors,
    CounterDelta ReceiveDiscards,
    CounterDelta TransmitDiscards);

public static class TrafficDeltaCalculator
{
    public static IReadOnlyList<InterfaceTrafficDelta> Calculate(NetworkSnapshot before, NetworkSnapshot after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // ToDictionary throws if one snapshot lists two interfaces with the same identity.
        Dictionary<string, NetworkLink> beforeLinks = before.Interfaces.ToDictionary(
            static link => link.Identity,
            StringComparer.Ordinal);
        Dictionary<string, NetworkLink> afterLinks = after.Interfaces.ToDictionary(
            static link => link.Identity,
            StringComparer.Ordinal);

        // Intersect drops any interface that appeared or disappeared between the snapshots. The
        // Where and Cast steps remove the null results from CreateDelta and narrow the type to
        // non-nullable.
        return [.. beforeLinks.Keys
            .Intersect(afterLinks.Keys, StringComparer.Ordinal)
            .Select(identity => CreateDelta(identity, beforeLinks[identity], afterLinks[identity]))
            .Where(static delta => delta is not null)
            .Cast<InterfaceTrafficDelta>()
            .OrderBy(static delta => delta.AfterFriendlyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static delta => delta.InterfaceIdentity, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Returns null when either side lacks counters. The identifiers and the classification are
    /// taken from the later snapshot, and both friendly names are kept so that a rename stays
    /// visible.
    /// </summary>
    private static InterfaceTrafficDelta? CreateDelta(string identity, NetworkLink before, NetworkLink after)
    {
        InterfaceTrafficCounters? beforeCounters = before.TrafficCounters;
        InterfaceTrafficCounters? afterCounters = after.TrafficCounters;
        if (beforeCounters is null || afterCounters is null)
        {
            return null;
        }

        return new InterfaceTrafficDelta(
            identity,
            after.InterfaceGuid,
            after.Luid,
            after.InterfaceIndex,
            before.FriendlyName,
            after.FriendlyName,
            after.Classification,
            CounterDelta.Between(beforeCounters.BytesReceived, afterCounters.BytesReceived),
            CounterDelta.Between(beforeCounters.BytesSent, afterCounters.BytesSent),
            CounterDelta.Between(beforeCounters.PacketsReceived, afterCounters.PacketsReceived),
            CounterDelta.Between(beforeCounters.PacketsSent, afterCounters.PacketsSent),
            CounterDelta.Between(beforeCounters.ReceiveErrors, afterCounters.ReceiveErrors),
            CounterDelta.Between(beforeCounters.TransmitErrors, afterCounters.TransmitErrors),
            CounterDelta.Between(beforeCounters.ReceiveDiscards, afterCounters.ReceiveDiscards),
            CounterDelta.Between(beforeCounters.TransmitDiscards, afterCounters.TransmitDiscards));
    }
}
