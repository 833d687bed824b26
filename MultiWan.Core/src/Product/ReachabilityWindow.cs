/*
 * Reduces a link's reachability samples to a summary built from at most the six most recent by
 * timestamp. It reports the loss percentage, the mean latency of answered probes, the last success
 * time and a state.
 */
using System.Linq;

namespace MultiWan.Core.Product;

public static class ReachabilityWindow
{
    public static LinkReachabilitySummary Summarize(
        IEnumerable<ReachabilitySample> samples)
    {
        // Ordering must come before TakeLast so the window keeps the newest samples rather than
        // the last ones supplied.
        ReachabilitySample[] orderedSamples = samples
            .OrderBy(sample => sample.TimestampUtc)
            .TakeLast(6)
            .ToArray();

        if (orderedSamples.Length == 0)
        {
            return new LinkReachabilitySummary(
                ReachabilityState.NotChecked,
                SmoothedLatencyMilliseconds: null,
                PacketLossPercent: null,
                LastSuccessUtc: null,
                SampleCount: 0);
        }

        ReachabilitySample[] answered = orderedSamples
            .Where(sample => sample.Succeeded)
            .ToArray();
        // For example, 6 samples with 4 answered gives 100 × 2 / 6 ≈ 33.3 percent loss.
        double lossPercent = 100.0 * (orderedSamples.Length - answered.Length) / orderedSamples.Length;
        double? averageLatency = answered.Length == 0
            ? null
            : answered.Average(sample => sample.Latency!.Value.TotalMilliseconds);
        DateTimeOffset? lastSuccess = answered.Length == 0
            ? null
            : answered.Max(sample => sample.TimestampUtc);
        // Without any answer, fewer than 3 samples still counts as NotChecked rather than Unreachable.
        ReachabilityState state = answered.Length > 0
            ? ReachabilityState.Reachable
            : orderedSamples.Length >= 3
                ? ReachabilityState.Unreachable
                : ReachabilityState.NotChecked;

        // SampleCount is the windowed count, so it never exceeds 6.
        return new LinkReachabilitySummary(
            state,
            averageLatency,
            lossPercent,
            lastSuccess,
            orderedSamples.Length);
    }
}
