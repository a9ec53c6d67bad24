/*
 * Keeps a per-account local cache of closed orders and cashflow summaries in one SQLite file,
 * tracks cancellation of long per-account work, and starts the console host. Every store call runs
 * EnsureDb, opens its own short-lived connection, and turns any failure into a logged miss rather
 * than an exception. SaveMapped writes orders together with a meta row recording how many days
 * were covered and when. TryLoadMapped returns orders only while that meta row covers the
 * requested days and is still inside the expiry window. Cashflow snapshots use a separate table,
 * and flag keys stop a snapshot that was just loaded from being saved again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// All members are static and share one database file, so every caller in the process reads and
/// writes the same cache.
/// </summary>
internal static class HistorySqliteStore
{
    /// <summary>
    /// Together with _ready this gives double-checked schema creation, so concurrent first calls
    /// run the create script only once.
    /// </summary>
    private static readonly object InitLock = new();
    private static string? _dbPath;
    private static bool _ready;

    /// <summary>
    /// Read from the environment on every access and clamped to 1..168 hours, so "500" gives 168,
    /// "0" gives 1, and a missing or non-numeric value gives 24.
    /// </summary>
    public static int TtlHours
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("QUAVERIA_HISTORY_DB_TTL_HOURS");
            if (int.TryParse(env, out var h)) return Math.Clamp(h, 1, 168);
            return 24;
        }
    }

    /// <summary>
    /// Computed on first use and cached afterwards; the cache directory is created on that first
    /// call, before any connection opens.
    /// </summary>
    private static string DbPath
    {
        get
        {
            if (_dbPath != null) return _dbPath;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUAVERIA", "cache");
            Directory.CreateDirectory(dir);
            _dbPath = Path.Combine(dir, "history_orders.db");
            return _dbPath;
        }
    }

    /// <summary>
    /// _ready is set only after the script succeeds, so a failed create is tried again on the next
    /// call; IF NOT EXISTS lets the script run against an existing file.
    /// </summary>
    private static void EnsureDb()
    {
        if (_ready) return;
        lock (InitLock)
        {
            if (_ready) return;
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"CREATE TABLE IF NOT EXISTS meta (
  account_id TEXT PRIMARY KEY,
  days INTEGER NOT NULL,
  synced_at TEXT NOT NULL,
  order_count INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS orders (
  account_id TEXT NOT NULL,
  ticket INTEGER NOT NULL,
  payload TEXT NOT NULL,
  close_time TEXT,
  PRIMARY KEY (account_id, ticket)
);
CREATE INDEX IF NOT EXISTS idx_orders_acct_close ON orders(account_id, close_time);
CREATE TABLE IF NOT EXISTS cashflow (
  account_id TEXT PRIMARY KEY,
  synced_at TEXT NOT NULL,
  payload TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();
            _ready = true;
        }
    }

    private static Microsoft.Data.Sqlite.SqliteConnection Open()
    {
        var b = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = DbPath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Shared,
        };
        var conn = new Microsoft.Data.Sqlite.SqliteConnection(b.ToString());
        conn.Open();
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            pragma.ExecuteNonQuery();
        }
        return conn;
    }

    /// <summary>
    /// Returns true only when a meta row exists, its sync time parses, it covers at least minDays,
    /// and it is still fresh. The out values are reset first, but storedDays is filled before the
    /// coverage check, so a false result can still carry the stored day count.
    /// </summary>
    public static bool TryLoadMapped(string accountId, int minDays, out List<Dictionary<string, object?>> orders, out DateTime syncedAt, out int storedDays)
    {
        orders = new List<Dictionary<string, object?>>();
        syncedAt = default;
        storedDays = 0;
        if (string.IsNullOrWhiteSpace(accountId)) return false;
        try
        {
            EnsureDb();
            using var conn = Open();
            using (var meta = conn.CreateCommand())
            {
                meta.CommandText = "SELECT days, synced_at, order_count FROM meta WHERE account_id=$id LIMIT 1";
                meta.Parameters.AddWithValue("$id", accountId);
                using var r = meta.ExecuteReader();
                if (!r.Read()) return false;
                storedDays = r.GetInt32(0);
                if (!DateTime.TryParse(r.GetString(1), null, DateTimeStyles.RoundtripKind, out syncedAt))
                    return false;
                if (storedDays < minDays) return false;
                // A zero-order sync is trusted for at most two hours: with a TTL of 24 it expires
                // after 2 hours, and with a TTL of 1 after 1 hour.
                var orderCount = r.IsDBNull(2) ? -1 : r.GetInt32(2);
                var effectiveTtlHours = orderCount == 0 ? Math.Min(TtlHours, 2) : TtlHours;
                if (DateTime.UtcNow - syncedAt.ToUniversalTime() > TimeSpan.FromHours(effectiveTtlHours))
                    return false;
            }

            // minDays of 0 or less is treated as 1, so the cutoff always falls at least one day
            // back.
            var cut = DateTime.UtcNow.AddDays(-Math.Max(1, minDays));
            using var sel = conn.CreateCommand();
            sel.CommandText = "SELECT payload, close_time FROM orders WHERE account_id=$id";
            sel.Parameters.AddWithValue("$id", accountId);
            using var rdr = sel.ExecuteReader();
            while (rdr.Read())
            {
                var payload = rdr.GetString(0);
                var closeRaw = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                // Close times have '.' replaced with '-' before parsing; rows whose close time is
                // missing or does not parse are always kept.
                if (!string.IsNullOrWhiteSpace(closeRaw) &&
                    DateTime.TryParse(closeRaw.Replace('.', '-'), out var ct) &&
                    ct.ToUniversalTime() < cut)
                    continue;
                // The serializer leaves values as JsonElement, and normalizing turns them into
                // plain values under case-insensitive keys, which the closeTime lookup in the sort
                // depends on.
                var row = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(payload);
                if (row != null) orders.Add(NormalizeJsonDict(row));
            }

            // Sorts newest first by ordinal comparison of the closeTime text, with b and a swapped
            // to reverse the order; rows with no closeTime sort last.
            orders.Sort((a, b) =>
                string.Compare(b.GetValueOrDefault("closeTime")?.ToString(), a.GetValueOrDefault("closeTime")?.ToString(), StringComparison.Ordinal));
            return true;
        }
        catch (Exception ex)
        {
            // Any exception becomes a cache miss; orders may already hold some rows at that point,
            // so callers should rely on the returned bool.
            Console.Error.WriteLine($"[history-db] load failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns 0 for a blank id, a missing row, or any error, so a caller cannot tell these cases
    /// apart.
    /// </summary>
    public static int PeekStoredDays(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return 0;
        try
        {
            EnsureDb();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT days FROM meta WHERE account_id=$id LIMIT 1";
            cmd.Parameters.AddWithValue("$id", accountId);
            var v = cmd.ExecuteScalar();
            if (v == null || v is DBNull) return 0;
            return Convert.ToInt32(v);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Orders, pruning, and the meta update all happen in one transaction. Rows are keyed by
    /// ticket, so saving the same order again replaces its payload instead of adding a duplicate.
    /// </summary>
    public static void SaveMapped(string accountId, int days, List<Dictionary<string, object?>> orders, bool claimCoverageWindow = true)
    {
        if (string.IsNullOrWhiteSpace(accountId) || orders == null) return;
        try
        {
            EnsureDb();
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // Requested days are clamped to 1..365 before they are compared or stored.
            var syncDays = Math.Clamp(days, 1, 365);

            var storedBefore = 0;
            using (var m0 = conn.CreateCommand())
            {
                m0.Transaction = tx;
                m0.CommandText = "SELECT days FROM meta WHERE account_id=$id LIMIT 1";
                m0.Parameters.AddWithValue("$id", accountId);
                var d0 = m0.ExecuteScalar();
                if (d0 != null && d0 is not DBNull) storedBefore = Convert.ToInt32(d0);
            }

            // Coverage is claimed only when there is no earlier coverage or this sync reaches at
            // least as far back. For example, stored 90 and new 30 gives false: orders are merged,
            // but nothing is pruned and the 90-day window and its sync time are kept.
            var claimCoverage = claimCoverageWindow && (storedBefore <= 0 || syncDays >= storedBefore);

            using (var upsert = conn.CreateCommand())
            {
                upsert.Transaction = tx;
                upsert.CommandText =
                    @"INSERT INTO orders(account_id, ticket, payload, close_time)
VALUES($id,$ticket,$payload,$close)
ON CONFLICT(account_id, ticket) DO UPDATE SET
  payload=excluded.payload,
  close_time=excluded.close_time";
                // The parameters are created once and reused for each row; only the account id
                // stays fixed across the loop.
                var pId = upsert.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Text);
                var pTk = upsert.Parameters.Add("$ticket", Microsoft.Data.Sqlite.SqliteType.Integer);
                var pPl = upsert.Parameters.Add("$payload", Microsoft.Data.Sqlite.SqliteType.Text);
                var pCl = upsert.Parameters.Add("$close", Microsoft.Data.Sqlite.SqliteType.Text);
                pId.Value = accountId;
                foreach (var o in orders)
                {
                    // Orders whose ticket is missing or does not parse to a positive long are
                    // skipped without being counted as errors.
                    long ticket = 0;
                    if (o.TryGetValue("ticket", out var tv) && tv != null)
                        long.TryParse(tv.ToString(), out ticket);
                    if (ticket <= 0) continue;
                    pTk.Value = ticket;
                    pPl.Value = System.Text.Json.JsonSerializer.Serialize(o);
                    // A missing closeTime is stored as NULL; such rows escape the age pruning
                    // below and always pass the load filter.
                    pCl.Value = o.GetValueOrDefault("closeTime")?.ToString() ?? (object)DBNull.Value;
                    upsert.ExecuteNonQuery();
                }
            }

            {
                if (claimCoverage)
                {
                    // The cutoff is plain text compared as text against close_time with '.' read
                    // as '-', as the load filter does, so it sorts by date for close times written
                    // with year, month and day in that leading order.
                    var cut = DateTime.UtcNow.AddDays(-syncDays).ToString("yyyy-MM-dd");
                    using var del = conn.CreateCommand();
                    del.Transaction = tx;
                    del.CommandText =
                        @"DELETE FROM orders
WHERE account_id=$id
  AND close_time IS NOT NULL
  AND REPLACE(close_time, '.', '-') < $cut";
                    del.Parameters.AddWithValue("$id", accountId);
                    del.Parameters.AddWithValue("$cut", cut);
                    del.ExecuteNonQuery();
                }

                // The count covers every row left for the account after pruning, not just this
                // batch, and is what TryLoadMapped later uses for the shortened expiry.
                int total;
                using (var cnt = conn.CreateCommand())
                {
                    cnt.Transaction = tx;
                    cnt.CommandText = "SELECT COUNT(*) FROM orders WHERE account_id=$id";
                    cnt.Parameters.AddWithValue("$id", accountId);
                    total = Convert.ToInt32(cnt.ExecuteScalar());
                }

                using var meta = conn.CreateCommand();
                meta.Transaction = tx;
                // On a claim, days, sync time and count are all replaced, which restarts the
                // expiry window for the new coverage.
                if (claimCoverage)
                {
                    meta.CommandText =
                        @"INSERT INTO meta(account_id, days, synced_at, order_count)
VALUES($id,$days,$at,$n)
ON CONFLICT(account_id) DO UPDATE SET
  days=excluded.days,
  synced_at=excluded.synced_at,
  order_count=excluded.order_count";
                    meta.Parameters.AddWithValue("$id", accountId);
                    meta.Parameters.AddWithValue("$days", syncDays);
                    meta.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
                    meta.Parameters.AddWithValue("$n", total);
                }
                else
                {
                    // Without a claim, an existing row changes only order_count, so the earlier
                    // wider window and its sync time still decide freshness; a new row gets
                    // max(stored, requested) days.
                    meta.CommandText =
                        @"INSERT INTO meta(account_id, days, synced_at, order_count)
VALUES($id,$days,$at,$n)
ON CONFLICT(account_id) DO UPDATE SET
  order_count=excluded.order_count";
                    meta.Parameters.AddWithValue("$id", accountId);
                    meta.Parameters.AddWithValue("$days", Math.Max(storedBefore, syncDays));
                    meta.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
                    meta.Parameters.AddWithValue("$n", total);
                }

                meta.ExecuteNonQuery();
                // Disposing an uncommitted transaction rolls it back, so a failure before this
                // point leaves neither the orders nor the meta changed.
                tx.Commit();
                Console.Error.WriteLine(
                    $"[history-db] upsert account={accountId} days={syncDays} claim={claimCoverage} batch={orders.Count} total={total} storedWas={storedBefore}");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[history-db] save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Skips data that came from this cache (cashflowSqliteHit true), so reloading never refreshes
    /// synced_at and stretches its lifetime. Also skips when cashflowLoaded is explicitly false;
    /// when the flag is absent, the snapshot is saved.
    /// </summary>
    public static void SaveCashflowSnapshot(string accountId, Dictionary<string, object?> account)
    {
        if (string.IsNullOrWhiteSpace(accountId) || account == null) return;
        if (account.GetValueOrDefault("cashflowSqliteHit") is bool sqlHit && sqlHit) return;
        if (account.GetValueOrDefault("cashflowLoaded") is bool loaded && !loaded) return;
        try
        {
            EnsureDb();
            // Only these keys are stored, and any key the account lacks is written as null.
            var pack = new Dictionary<string, object?>
            {
                ["totalDeposit"] = account.GetValueOrDefault("totalDeposit"),
                ["totalWithdrawal"] = account.GetValueOrDefault("totalWithdrawal"),
                ["netDeposit"] = account.GetValueOrDefault("netDeposit"),
                ["closedProfit"] = account.GetValueOrDefault("closedProfit"),
                ["cashflowOrderCount"] = account.GetValueOrDefault("cashflowOrderCount"),
                ["cashflowRecords"] = account.GetValueOrDefault("cashflowRecords"),
                ["registration"] = account.GetValueOrDefault("registration"),
                ["firstDepositDate"] = account.GetValueOrDefault("firstDepositDate"),
                ["cashflowLoaded"] = true,
            };
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"INSERT INTO cashflow(account_id, synced_at, payload)
VALUES($id,$at,$payload)
ON CONFLICT(account_id) DO UPDATE SET
  synced_at=excluded.synced_at, payload=excluded.payload";
            cmd.Parameters.AddWithValue("$id", accountId);
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("$payload", System.Text.Json.JsonSerializer.Serialize(pack));
            cmd.ExecuteNonQuery();
            Console.Error.WriteLine($"[history-db] cashflow saved account={accountId}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[history-db] cashflow save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the full TTL with no short-order rule, copies into info only the listed keys found in
    /// the payload, and sets the two flags that SaveCashflowSnapshot checks.
    /// </summary>
    public static bool TryApplyCashflowSnapshot(string accountId, Dictionary<string, object?> info)
    {
        if (string.IsNullOrWhiteSpace(accountId) || info == null) return false;
        try
        {
            EnsureDb();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT synced_at, payload FROM cashflow WHERE account_id=$id LIMIT 1";
            cmd.Parameters.AddWithValue("$id", accountId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return false;
            if (!DateTime.TryParse(r.GetString(0), null, DateTimeStyles.RoundtripKind, out var at)) return false;
            if (DateTime.UtcNow - at.ToUniversalTime() > TimeSpan.FromHours(TtlHours)) return false;
            var json = r.GetString(1);
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
            // An empty or null payload counts as a miss, so info is left untouched.
            if (dict == null || dict.Count == 0) return false;
            var norm = NormalizeJsonDict(dict);
            foreach (var key in new[]
                     {
                         "totalDeposit", "totalWithdrawal", "netDeposit", "closedProfit",
                         "cashflowOrderCount", "cashflowRecords", "registration", "firstDepositDate",
                     })
            {
                if (norm.TryGetValue(key, out var v)) info[key] = v;
            }

            info["cashflowLoaded"] = true;
            info["cashflowSqliteHit"] = true;
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[history-db] cashflow load failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears the account from all three tables in one transaction; errors are swallowed, and a
    /// failure rolls back, leaving every row in place.
    /// </summary>
    public static void Forget(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        try
        {
            EnsureDb();
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var sql in new[]
            {
                "DELETE FROM orders WHERE account_id=$id",
                "DELETE FROM meta WHERE account_id=$id",
                "DELETE FROM cashflow WHERE account_id=$id",
            })
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$id", accountId);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Returns an anonymous object listing the path, the TTL, and every meta row; on error it
    /// returns the path and the message instead of throwing.
    /// </summary>
    public static object Snapshot()
    {
        try
        {
            EnsureDb();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT account_id, days, synced_at, order_count FROM meta";
            var rows = new List<object>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                rows.Add(new
                {
                    accountId = r.GetString(0),
                    days = r.GetInt32(1),
                    syncedAt = r.GetString(2),
                    orderCount = r.GetInt32(3),
                });
            }

            return new
            {
                path = DbPath,
                ttlHours = TtlHours,
                accounts = rows,
            };
        }
        catch (Exception ex)
        {
            return new { path = DbPath, error = ex.Message };
        }
    }

    /// <summary>
    /// Whole JSON numbers become long and the rest become double, so 5 becomes 5L and 5.5 becomes
    /// 5.5. Nested objects are normalized recursively. Keys become case-insensitive, and when two
    /// source keys differ only by case, the later one wins.
    /// </summary>
    private static Dictionary<string, object?> NormalizeJsonDict(Dictionary<string, object?> src)
    {
        var outDict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, val) in src)
        {
            if (val is System.Text.Json.JsonElement je)
            {
                outDict[key] = je.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => je.GetString(),
                    System.Text.Json.JsonValueKind.Number => je.TryGetInt64(out var l) ? l : je.GetDouble(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Null => null,
                    System.Text.Json.JsonValueKind.Array => DeserializeArray(je),
                    System.Text.Json.JsonValueKind.Object => NormalizeJsonDict(
                        System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(je.GetRawText()) ?? new()),
                    _ => je.ToString(),
                };
            }
            else
            {
                outDict[key] = val;
            }
        }

        return outDict;
    }

    /// <summary>
    /// Only objects, numbers and strings are kept; booleans, nulls and nested arrays are dropped,
    /// so the result can be shorter than the source array.
    /// </summary>
    private static List<object?> DeserializeArray(System.Text.Json.JsonElement je)
    {
        var arr = new List<object?>();
        foreach (var el in je.EnumerateArray())
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var d = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(el.GetRawText());
                if (d != null) arr.Add(NormalizeJsonDict(d));
            }
            else if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                arr.Add(el.TryGetInt64(out var l) ? l : el.GetDouble());
            }
            else if (el.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                arr.Add(el.GetString());
            }
        }

        return arr;
    }
}

/// <summary>Per-account cancellation for long-running work.</summary>
internal static class HeavyWorkCancel
{
    /// <summary>
    /// Holds at most one source per account, with account ids compared case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Tokens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Replace any prior heavy-work token for this account.</summary>
    public static CancellationToken Begin(string accountId)
    {
        // A blank id gets a token that can never be cancelled, and nothing is recorded for it.
        if (string.IsNullOrWhiteSpace(accountId)) return CancellationToken.None;
        var cts = new CancellationTokenSource();
        // When a source already exists, it is cancelled and disposed before the new one replaces
        // it, so work still running under the old token sees cancellation.
        Tokens.AddOrUpdate(accountId, cts, (_, prev) =>
        {
            try
            {
                prev.Cancel();
                prev.Dispose();
            }
            catch
            {
                /* ignore */
            }

            return cts;
        });
        return cts.Token;
    }

    /// <summary>
    /// Cancels without removing the entry; it stays counted until End or the next Begin replaces
    /// it.
    /// </summary>
    public static void Cancel(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        if (Tokens.TryGetValue(accountId, out var cts))
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Removes the entry only when the caller's token is the current one. For example, Begin gives
    /// t1, a second Begin gives t2, and then End with t1 does nothing while End with t2 removes the
    /// entry.
    /// </summary>
    public static void End(string accountId, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        if (Tokens.TryGetValue(accountId, out var cts) && cts.Token == token)
        {
            Tokens.TryRemove(new KeyValuePair<string, CancellationTokenSource>(accountId, cts));
            try
            {
                cts.Dispose();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Counts every entry still in the dictionary, including ones already cancelled but not yet
    /// ended.
    /// </summary>
    public static int ActiveCount => Tokens.Count;
}

internal class Program
{
    static async Task Main(string[] args)
    {
        var utf8NoBom = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Registering the code-pages provider makes legacy encodings available by name to any
        // later Encoding lookups.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), utf8NoBom));
        Console.OutputEncoding = utf8NoBom;

        // Only this writer reaches real standard output, and it is handed to the host for its
        // replies.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8NoBom) { AutoFlush = true };
        Console.SetError(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardError(), utf8NoBom) { AutoFlush = true }));
        // Console.Out is pointed at standard error, so stray Console.Write calls, including the
        // store's logs, never mix into the host's stdout stream; the synchronized wrapper
        // serializes writes from several threads.
        Console.SetOut(TextWriter.Synchronized(Console.Error));
        var host = new CymeRoHost(stdout);

        await host.RunAsync();
        // Exits explicitly once the host returns, ending the process even if other threads are
        // still running.
        Environment.Exit(0);
    }
}
