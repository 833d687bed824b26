/*
 * Assigns each prefix to one weighted candidate so that address counts split roughly in proportion
 * to the weights. Prefixes are taken in order of starting address. Each goes to the candidate
 * whose ideal share of the running total, after × weight / totalWeight, most exceeds what it
 * already holds, with ties going to the lowest index. With weights [1,1] and two /24s, the first
 * sees deficits 128 and 128 and goes to 0, and the second sees deficits 0 and 256 and goes to 1.
 */
using MultiWan.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiWan.Core.Routing;

internal static class WeightedPrefixAllocator
{
    internal static IReadOnlyList<(NetworkPrefix Prefix, int CandidateIndex)> Allocate(
        IEnumerable<NetworkPrefix> prefixes, IReadOnlyList<int> weights)
    {
        ArgumentNullException.ThrowIfNull(prefixes);
        ArgumentNullException.ThrowIfNull(weights);
        // An empty weight list, or any zero or negative weight, is rejected.
        if (weights.Count == 0 || weights.Any(weight => weight <= 0))
            throw new ArgumentException("At least one positive weight is required.", nameof(weights));
        long totalWeight = weights.Sum(weight => (long)weight);
        ulong[] assigned = new ulong[weights.Count];
        ulong assignedTotal = 0;
        var result = new List<(NetworkPrefix Prefix, int CandidateIndex)>();
        foreach (var prefix in prefixes.OrderBy(prefix => Ipv4PrefixMath.ToRange(prefix).Start))
        {
            ulong count = Ipv4PrefixMath.ToRange(prefix).AddressCount;
            // The checked addition throws OverflowException instead of wrapping around.
            ulong after = checked(assignedTotal + count);
            int selected = Enumerable.Range(0, weights.Count)
                .OrderByDescending(index => (decimal)after * weights[index] / totalWeight - assigned[index])
                .ThenBy(index => index).First();
            assigned[selected] += count;
            assignedTotal = after;
            result.Add((prefix, selected));
        }
        return result;
    }
}
