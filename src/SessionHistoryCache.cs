/*
 * Keeps two per-account, case-insensitive maps with separate lifetimes: raw order lists stored by
 * StoreRaw and served by TryGetRaw for two minutes, and warm markers set by MarkSqliteWarm and
 * checked by IsSqliteWarm for five minutes. Both record the requested day span clamped to 1..365
 * and answer only when that span covers the caller's minimum. Expired entries are removed when
 * they are next read, and Forget and Clear drop both maps together.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

/// <summary>
/// Short-lived order history cache for MT sessions.
/// </summary>
internal static class SessionHistoryCache
{
    private const int TtlMs = 120_000;
    private const int SqliteWarmTtlMs = 300_000;

    private sealed class Entry
    {
        public List<object> Orders = new();
        public int Days;
        /// <summary>
        /// Environment.TickCount64 milliseconds, which never go backwards, so wall-clock changes do
        /// not affect expiry.
        /// </summary>
        public long AtMs;
    }

    private sealed class WarmEntry
    {
        public int Days;
        public long AtMs;
    }

    private static readonly ConcurrentDictionary<string, Entry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, WarmEntry> SqliteWarm = new(StringComparer.OrdinalIgnoreCase);

    public static void StoreRaw(string accountId, int days, List<object> orders)
    {
        if (string.IsNullOrWhiteSpace(accountId) || orders == null) return;

        // Replaces any previous entry and keeps the caller's list itself, not a copy; e.g. days 0
        // is stored as 1 and 400 as 365.
        Cache[accountId] = new Entry
        {
            AtMs = Environment.TickCount64,
            Days = Math.Clamp(days, 1, 365),
            Orders = orders,
        };
    }

    public static void MarkSqliteWarm(string accountId, int days)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        SqliteWarm[accountId] = new WarmEntry
        {
            AtMs = Environment.TickCount64,
            Days = Math.Clamp(days, 1, 365),
        };
    }

    public static bool IsSqliteWarm(string accountId, int minDays)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return false;
        if (!SqliteWarm.TryGetValue(accountId, out var e)) return false;
        if (Environment.TickCount64 - e.AtMs > SqliteWarmTtlMs)
        {
            SqliteWarm.TryRemove(accountId, out _);
            return false;
        }
        return e.Days >= minDays;
    }

    public static bool TryGetRaw(string accountId, int minDays, out List<object> orders, out int cachedDays)
    {
        orders = new List<object>();
        cachedDays = 0;
        if (string.IsNullOrWhiteSpace(accountId)) return false;

        if (!Cache.TryGetValue(accountId, out var e)) return false;
        if (Environment.TickCount64 - e.AtMs > TtlMs)
        {
            Cache.TryRemove(accountId, out _);
            return false;
        }

        // An empty cached list counts as a miss so callers fetch again; e.g. 30 cached days with
        // minDays 60 also misses.
        if (e.Days < minDays || e.Orders.Count == 0) return false;

        cachedDays = e.Days;
        orders = e.Orders;
        return true;
    }

    public static void Forget(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        Cache.TryRemove(accountId, out _);
        SqliteWarm.TryRemove(accountId, out _);
    }

    public static void Clear()
    {
        Cache.Clear();
        SqliteWarm.Clear();
    }
}
