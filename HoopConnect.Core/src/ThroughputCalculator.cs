namespace HoopConnect.Core;

public sealed class ThroughputCalculator
{
    // Counter deltas are meaningful only across a short, contiguous presentation
    // interval. Longer gaps can be resumes, clock correction, VPN churn, or a
    // fresh interface; emitting an average would invent an instantaneous rate.
    public static readonly TimeSpan MaximumGap = TimeSpan.FromSeconds(10);

    private (DateTimeOffset At, InterfaceCounters Counters)? _previous;

    public void Reset() => _previous = null;

    public ThroughputRate? Update(InterfaceCounters counters, DateTimeOffset at)
    {
        var previous = _previous;
        // The sample is stored before validation so a rejected interval still becomes the baseline
        // for the next one.
        _previous = (at, counters);
        if (previous is not { } prior)
        {
            return null;
        }

        // Zero or backward elapsed time, a gap over MaximumGap, or a counter going down all yield
        // no rate instead of a bogus value.
        TimeSpan elapsed = at - prior.At;
        if (
            elapsed <= TimeSpan.Zero
            || elapsed > MaximumGap
            || counters.Received < prior.Counters.Received
            || counters.Sent < prior.Counters.Sent
        )
        {
            return null;
        }

        // Example: 5000 more bytes sent over 2 seconds gives an upload of 2500 bytes per second.
        return new ThroughputRate(
            (counters.Sent - prior.Counters.Sent) / elapsed.TotalSeconds,
            (counters.Received - prior.Counters.Received) / elapsed.TotalSeconds);
    }
}
