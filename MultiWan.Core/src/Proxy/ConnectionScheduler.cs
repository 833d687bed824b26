/*
 * Picks connection targets in weighted rotation. The constructor validates the list and builds
 * mutable per-target state. SelectNext updates that state under one lock and returns the chosen
 * target with an increasing sequence number. Excluded IDs are skipped only for that call: their
 * accumulated weights stay as they were and take part again on later calls.
 */
namespace MultiWan.Core.Proxy;

public sealed record ConnectionScheduleTarget(string Id, int Weight);

public sealed record ConnectionScheduleDecision(long Sequence, ConnectionScheduleTarget Target);

/// <summary>
/// Smooth weighted round-robin selection: every call advances the current
/// weight of all eligible targets, chooses the maximum, then penalizes that
/// target by the eligible total. This gives long-horizon weighted shares while
/// spreading equal targets instead of delivering an entire weight batch at once.
/// </summary>
public sealed class ConnectionScheduler
{
    private readonly TargetState[] targets;
    private readonly object sync = new();
    private long sequence;

    public ConnectionScheduler(IEnumerable<ConnectionScheduleTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // The enumerable is read once, so validation and state building see the same items.
        var snapshot = targets.ToArray();
        if (snapshot.Length < 2)
        {
            throw new ArgumentException("At least two connection targets are required.", nameof(targets));
        }

        if (snapshot.Any(target => string.IsNullOrWhiteSpace(target.Id) || target.Weight <= 0))
        {
            throw new ArgumentException("Every target requires a non-empty ID and a positive weight.", nameof(targets));
        }

        if (snapshot.Select(target => target.Id).Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
        {
            throw new ArgumentException("Connection target IDs must be unique.", nameof(targets));
        }

        // This only proves that the weight sum fits in a long, throwing OverflowException
        // otherwise; the sum itself is discarded.
        _ = snapshot.Aggregate(0L, (sum, target) => checked(sum + target.Weight));
        this.targets = snapshot.Select(target => new TargetState(target)).ToArray();
    }

    public ConnectionScheduleDecision SelectNext(IReadOnlySet<string>? excludedTargetIds = null)
    {
        lock (sync)
        {
            var eligible = targets.Where(target =>
                excludedTargetIds is null || !excludedTargetIds.Contains(target.Target.Id)).ToArray();
            if (eligible.Length == 0)
            {
                throw new InvalidOperationException("No eligible connection target remains.");
            }

            // The penalty uses only the eligible targets' total. For weights 2 and 1, the current
            // weights start at 0,0 and go to 2,1, so A is picked (-1,1). Next they are 1,2, so B
            // is picked (1,-1). Then they are 3,0, so A is picked (0,0), and the order A,B,A
            // repeats.
            var total = eligible.Aggregate(0L, (sum, target) => checked(sum + target.Target.Weight));
            TargetState? selected = null;
            foreach (var candidate in eligible)
            {
                candidate.CurrentWeight = checked(candidate.CurrentWeight + candidate.Target.Weight);
                // Because the comparison is strict, ties go to the earliest target in constructor
                // order.
                if (selected is null || candidate.CurrentWeight > selected.CurrentWeight)
                {
                    selected = candidate;
                }
            }

            selected!.CurrentWeight -= total;
            // The sequence starts at 1 and advances only when a target is chosen.
            return new ConnectionScheduleDecision(checked(++sequence), selected.Target);
        }
    }

    private sealed class TargetState(ConnectionScheduleTarget target)
    {
        public ConnectionScheduleTarget Target { get; } = target;

        public long CurrentWeight { get; set; }
    }
}
