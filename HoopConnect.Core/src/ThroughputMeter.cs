/*
 * Turns phase notices and interface counter samples into a ThroughputState for display. A phase
 * change clears all sampling, so a rate never spans phases. Counter samples go to a
 * ThroughputCalculator, which yields a rate only from two samples that are close enough in time. A
 * failed or incomplete reply clears the calculator, so the next good sample starts a fresh pair.
 * State combines the phase, the kind of the last reading and whether a rate has appeared since the
 * last reset.
 */
namespace HoopConnect.Core;

public sealed class ThroughputMeter
{
    private readonly ThroughputCalculator _calculator = new();
    /// <summary>
    /// Starts as "unknown", so before any NotePhase call State reports StatusUnknown rather than
    /// NotConnected.
    /// </summary>
    private string _phase = "unknown";
    private Reading _reading;
    private ThroughputRate? _rate;
    /// <summary>
    /// Set once any rate has appeared since the last Reset; this lets a later missing rate read as
    /// Resynchronizing instead of the initial AwaitingCounters.
    /// </summary>
    private bool _showedRate;

    public bool IsConnected => _phase == "connected";

    public void NotePhase(string? value)
    {
        // Lowercasing lets "Connected" match; null becomes empty, which is neither "connected" nor
        // "unknown", so State then reports NotConnected.
        string phase = (value ?? string.Empty).ToLowerInvariant();
        if (phase == _phase)
        {
            return;
        }
        _phase = phase;
        Reset();
    }

    public void NoteCounters(InterfaceCounters counters, DateTimeOffset at)
    {
        _reading = Reading.Counters;
        _rate = _calculator.Update(counters, at);
        if (_rate is not null)
        {
            _showedRate = true;
        }
    }

    /// <summary>
    /// A reply that is not ok counts as a missing interface, while an ok reply lacking either
    /// counter counts as unreadable.
    /// </summary>
    public void NoteReply(bool ok, ulong? received, ulong? sent, DateTimeOffset at)
    {
        if (ok && received.HasValue && sent.HasValue)
        {
            NoteCounters(new InterfaceCounters(received.Value, sent.Value), at);
        }
        else if (!ok)
        {
            NoteMissingInterface();
        }
        else
        {
            NoteUnreadable();
        }
    }

    public void NoteMissingInterface()
    {
        _calculator.Reset();
        _rate = null;
        _reading = Reading.MissingInterface;
    }

    public void NoteUnreadable()
    {
        _calculator.Reset();
        _rate = null;
        _reading = Reading.Unreadable;
    }

    public void Reset()
    {
        _calculator.Reset();
        _rate = null;
        _reading = Reading.None;
        _showedRate = false;
    }

    public ThroughputState State
    {
        get
        {
            if (!IsConnected)
            {
                return _phase == "unknown" ? ThroughputState.StatusUnknown : ThroughputState.NotConnected;
            }
            return _reading switch
            {
                Reading.None => ThroughputState.AwaitingCounters,
                Reading.MissingInterface => ThroughputState.InterfaceMissing,
                Reading.Unreadable => ThroughputState.Unreadable,
                _ => _rate is { } rate
                    ? ThroughputState.Live(rate)
                    : _showedRate ? ThroughputState.Resynchronizing : ThroughputState.AwaitingCounters,
            };
        }
    }

    private enum Reading
    {
        None,
        Counters,
        MissingInterface,
        Unreadable,
    }
}
