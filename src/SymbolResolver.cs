/*
 * Keeps, per API object, the broker's symbol names, counts of each dot suffix, and explicit
 * raw-to-resolved mappings, all guarded by that state's Gate lock. Prime and GetSnapshot fill the
 * names from the MT4 or MT5 collector, and UpdateSnapshot recounts suffixes and drops mappings
 * whose target vanished. MatchFromSnapshot tries an exact name, then same-normalized names ranked
 * by suffix count, and each resolution bumps that count until the next snapshot resets it.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

/// <summary>
/// Per-session broker symbol snapshot &amp; resolver: exact match first, then same base symbol
/// ranked by suffix frequency.
/// </summary>
internal static class SymbolResolver
{
    private sealed class State
    {
        public List<string> Snapshot = new();
        public DateTime PrimedAt = DateTime.MinValue;
        public readonly Dictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> SuffixFreq = new(StringComparer.OrdinalIgnoreCase);
        public readonly object Gate = new();
    }

    /// <summary>
    /// Keyed by the API object itself, so each session connection has its own state until Forget
    /// removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<object, State> States = new();
    private static readonly TimeSpan RefreshThrottle = TimeSpan.FromSeconds(30);

    public static void Forget(object? api)
    {
        if (api != null) States.TryRemove(api, out _);
    }

    public static void Prime(object api, string platform)
    {
        // Any platform other than the exact string "MT4" uses the MT5 collector.
        var list = platform == "MT4"
            ? CymeRoHost.CollectMt4Symbols(api)
            : CymeRoHost.CollectMt5Symbols(api);
        UpdateSnapshot(api, list);
        var st = States.GetOrAdd(api, _ => new State());
        string top;
        lock (st.Gate) top = string.Join(",", TopSuffixes(st, 4));
        Console.Error.WriteLine(
            $"[symbol-resolver] primed ({platform}): {list.Count} symbols, " +
            $"suffixes=[{top}]");
    }

    public static void UpdateSnapshot(object api, List<string> names)
    {
        // An empty collection leaves the previous snapshot, cache and counts untouched.
        if (names.Count == 0) return;
        var st = States.GetOrAdd(api, _ => new State());
        lock (st.Gate)
        {
            // Stores the caller's list itself, so callers should not modify it afterwards.
            st.Snapshot = names;
            st.PrimedAt = DateTime.UtcNow;
            // Drop cache entries whose target no longer in snapshot (broker may swap suffix).
            foreach (var k in st.Cache
                         .Where(kv => !names.Contains(kv.Value, StringComparer.OrdinalIgnoreCase))
                         .Select(kv => kv.Key).ToArray())
                st.Cache.Remove(k);
            // Re-derive suffix frequency from the snapshot.
            st.SuffixFreq.Clear();
            foreach (var n in names)
            {
                var dot = n.IndexOf('.');
                // Skips names with no dot, a leading dot or a trailing dot; e.g. "EURUSD.pro"
                // counts ".pro", while "EURUSD" and "EURUSD." count nothing.
                if (dot <= 0 || dot >= n.Length - 1) continue;
                var sfx = n[dot..].ToLowerInvariant();
                st.SuffixFreq[sfx] = st.SuffixFreq.TryGetValue(sfx, out var v) ? v + 1 : 1;
            }
        }
    }

    private static List<string> TopSuffixes(State st, int n)
        => st.SuffixFreq.OrderByDescending(kv => kv.Value).Take(n).Select(kv => kv.Key).ToList();

    private static List<string> GetSnapshot(object api, string platform, bool allowRefresh)
    {
        var st = States.GetOrAdd(api, _ => new State());
        lock (st.Gate)
        {
            // Reuses the snapshot when it is non-empty and either refresh is not allowed or it was
            // taken under 30 seconds ago; e.g. one primed 45 seconds ago with allowRefresh true
            // forces a new collection.
            if (st.Snapshot.Count > 0 &&
                (!allowRefresh || DateTime.UtcNow - st.PrimedAt < RefreshThrottle))
                return st.Snapshot;
        }
        // Collects outside the lock so a slow broker call does not block other users of this
        // state.
        var fresh = platform == "MT4"
            ? CymeRoHost.CollectMt4Symbols(api)
            : CymeRoHost.CollectMt5Symbols(api);
        if (fresh.Count == 0)
        {
            lock (st.Gate) return st.Snapshot;
        }
        UpdateSnapshot(api, fresh);
        lock (st.Gate) return st.Snapshot;
    }

    /// <summary>Returns the cached resolution for <paramref name="raw"/>, or null if not cached.</summary>
    public static string? Cached(object api, string raw)
    {
        if (!States.TryGetValue(api, out var st)) return null;
        lock (st.Gate)
            return st.Cache.TryGetValue(raw.Trim().ToUpperInvariant(), out var v) ? v : null;
    }

    /// <summary>
    /// Resolver: exact (case-insensitive) → same base, most frequent suffix first, then shortest name.
    /// Never returns a symbol with a different base (e.g. <c>XNGUSD.xx</c> never returns <c>EURUSD.xx</c>).
    /// </summary>
    public static string? MatchFromSnapshot(object api, string platform, string raw, bool allowRefresh = false)
    {
        var token = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(token)) return null;

        var rawU = token.ToUpperInvariant();
        var baseWant = CymeRoHost.NormalizeSymbolName(token);

        var snapshot = GetSnapshot(api, platform, allowRefresh);
        if (snapshot.Count == 0) return null;

        // Returns the snapshot's own casing; e.g. raw "eurusd" yields "EURUSD" when that name is
        // listed.
        foreach (var name in snapshot)
            if (string.Equals(name, rawU, StringComparison.OrdinalIgnoreCase))
                return name;

        // Compares normalized forms only, so a candidate whose normalized name differs is never
        // chosen.
        var bases = snapshot
            .Where(n => CymeRoHost.NormalizeSymbolName(n) == baseWant)
            .ToList();
        if (bases.Count == 0) return null;

        var st = States.GetOrAdd(api, _ => new State());
        string chosen;
        // Names without a suffix score zero; e.g. with counts .m=40 and .pro=3, candidates
        // EURUSD.pro and EURUSD.m give EURUSD.m, and equal scores fall back to the shorter name.
        lock (st.Gate)
        {
            // Pick by (suffix frequency desc, length asc) — most common broker naming convention,
            // and if tied, the shortest (no extra weird suffix).
            chosen = bases
                .OrderByDescending(c => st.SuffixFreq.TryGetValue(IndexOfSuffix(c), out var f) ? f : 0)
                .ThenBy(c => c.Length)
                .First();
        }
        // Does not write the mapping cache; only Remember does, and Cached reads it.
        LearnSuffix(api, token, chosen);
        return chosen;
    }

    private static string IndexOfSuffix(string symbol)
    {
        var dot = symbol.IndexOf('.');
        return dot < 0 ? "" : symbol[dot..].ToLowerInvariant();
    }

    /// <summary>Caller-side learn (e.g. after a successful broker call with a fallback symbol).</summary>
    public static void Remember(object api, string raw, string resolved)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(resolved)) return;
        var st = States.GetOrAdd(api, _ => new State());
        // Key is trimmed and upper-cased to match the lookup in Cached.
        lock (st.Gate) st.Cache[raw.Trim().ToUpperInvariant()] = resolved;
        LearnSuffix(api, raw, resolved);
    }

    private static void LearnSuffix(object api, string raw, string resolved)
    {
        var suffix = IndexOfSuffix(resolved);
        if (suffix.Length == 0) return;
        // Counts only suffixed results whose normalized name equals the raw input's, so a
        // mismatched fallback never skews the ranking.
        if (CymeRoHost.NormalizeSymbolName(resolved) != CymeRoHost.NormalizeSymbolName(raw)) return;
        var st = States.GetOrAdd(api, _ => new State());
        lock (st.Gate) st.SuffixFreq[suffix] = st.SuffixFreq.TryGetValue(suffix, out var v) ? v + 1 : 1;
    }
}
