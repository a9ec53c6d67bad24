/*
 * Collects price bars delivered in batches by Ingest or AddDedupByTime into one shared list under
 * a single lock, and lets a thread block in Wait until the download is done. A batch holding one
 * bar whose time is in 1970 or earlier, or zero or negative, counts as an end marker and sets the
 * done event; SignalDone sets it directly. Only AddDedupByTime removes duplicates, while Ingest
 * appends every valid bar.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

/// <summary>Accumulates bars received from a bar-history API.</summary>
internal sealed class QuoteHistoryWaiter
{
    /// <summary>
    /// Read it through SnapshotBars or BarCount, which take the lock that all writers also hold.
    /// </summary>
    public List<object> Bars { get; } = new();

    // Tracks seen bar keys so bars added through AddDedupByTime are not duplicated.
    private readonly HashSet<long> _seenTimes = new();
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _done = new(initialState: false);
    // Number of end-of-download markers received (a single bar with an epoch or invalid time).
    private int _endMarkers;
    public int BarCount { get { lock (_gate) return Bars.Count; } }

    public List<object> SnapshotBars()
    {
        lock (_gate) return Bars.ToList();
    }

    /// <summary>Adds bars, skipping any whose time key was already seen.</summary>
    public void AddDedupByTime(IEnumerable<object?> bars, Func<object, DateTime?>? barTime)
    {
        var added = 0;
        lock (_gate)
        {
            foreach (var bar in bars)
            {
                if (bar == null) continue;
                long key;
                try
                {
                    var t = barTime?.Invoke(bar);
                    // Key is the bar time's ticks; without a usable time (no function, a null
                    // result or an exception) the object's identity hash is used instead.
                    key = t.HasValue ? t.Value.Ticks : RuntimeHelpers.GetHashCode(bar);
                }
                catch
                {
                    key = RuntimeHelpers.GetHashCode(bar);
                }

                if (!_seenTimes.Add(key)) continue;
                Bars.Add(bar);
                added++;
            }
        }

        // Logging happens after the lock is released, and BarCount takes it again.
        if (added > 0)
            Console.Error.WriteLine($"[quote-history] +{added} bars (total={BarCount})");
    }

    public void Ingest(object? args)
    {
        try
        {
            if (args == null) return;
            var barsObj = GetMemberValue(args, "Bars");
            if (barsObj is not Array barsArray || barsArray.Length == 0) return;

            // Only a lone bar can end the download; a marker-timed bar inside a larger batch is
            // just skipped below.
            if (barsArray.Length == 1)
            {
                var marker = barsArray.GetValue(0);
                if (marker != null && IsEpochOrInvalidBar(marker))
                {
                    // End-of-download marker: count it, log only the first two, and signal done.
                    Interlocked.Increment(ref _endMarkers);
                    if (_endMarkers <= 2)
                        Console.Error.WriteLine($"[quote-history] end marker (bars so far={BarCount})");
                    _done.Set();
                    return;
                }
            }

            var added = 0;
            lock (_gate)
            {
                foreach (var bar in barsArray)
                {
                    if (bar == null) continue;
                    if (IsEpochOrInvalidBar(bar)) continue; // intermediate marker inside a batch
                    Bars.Add(bar);
                    added++;
                }
            }

            if (added > 0)
                Console.Error.WriteLine($"[quote-history] +{added} bars (total={BarCount})");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[quote-history] ingest error: " + ex.Message);
        }
    }

    public bool Wait(int timeoutMs)
    {
        // Once the event is set, true needs bars or an end marker, so SignalDone with nothing
        // received returns false; on timeout any bars received still give true.
        if (_done.Wait(timeoutMs)) return BarCount > 0 || Volatile.Read(ref _endMarkers) > 0;
        return BarCount > 0;
    }

    public void SignalDone() => _done.Set();

    // End-of-download marker: a bar whose Time falls in or before 1970 (Unix epoch),
    // or whose numeric time is zero or negative.
    private static bool IsEpochOrInvalidBar(object bar)
    {
        // Looks up Time, then time, then OpenTime, taking the first non-null; any other value
        // type, such as a double or string, or no member at all, is never a marker, and a DateTime
        // in 1971 is a real bar.
        var time = GetMemberValue(bar, "Time") ?? GetMemberValue(bar, "time")
                 ?? GetMemberValue(bar, "OpenTime");
        if (time is DateTime dt)
            return dt.Year <= 1970;
        if (time is long l)
            return l <= 0;
        if (time is int i)
            return i <= 0;
        return false;
    }

    internal static object? GetMemberValue(object value, string name)
        => Refl.GetMemberValue(value, name);
}
