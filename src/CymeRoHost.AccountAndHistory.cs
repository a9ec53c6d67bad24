/*
 * Serves a trading-account host's history and account-figure requests, pulling data from platform
 * API objects mostly through reflection and returning dictionaries that callers wrap with Ok or
 * Error. History requests first try the SQLite store, then fetch live through the "MT4" or MT5
 * path, and save the result only when the fetch succeeded. Heavy work runs between
 * HeavyWorkCancel.Begin and End, so a cancellation request ends it early with a "cancelled: trade
 * priority" error. The MT4 history path checks a session cache, widens the date range, retries in
 * 90-day windows, and may open a second, short-lived client. It then merges orders with a dedup
 * key. Every payload can carry server time, Beijing time and the offset between them.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks.Sources;

internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Builds the connect reply from the given connection fields, then passes it through
    /// BuildServerTimePayload, which adds the server-time fields and "ts" from the same api object.
    /// </summary>
    private static Dictionary<string, object?> BuildConnectPayload(
        string accountId,
        string platform,
        string server,
        string host,
        int port,
        string endpointSource,
        string login,
        bool connected,
        List<string> tried,
        object? api) =>
        BuildServerTimePayload(api, new Dictionary<string, object?>
        {
            ["accountId"] = accountId,
            ["platform"] = platform,
            ["server"] = server,
            ["host"] = host,
            ["port"] = port,
            ["endpointSource"] = endpointSource,
            ["login"] = login,
            ["connected"] = connected,
            ["tried"] = tried,
        });

    /// <summary>
    /// Reads the server time once and uses that one value for both the server-time fields and "ts",
    /// so the two always agree. AppendServerTimeFields may skip its fields, but "ts" is set either
    /// way.
    /// </summary>
    private static Dictionary<string, object?> BuildServerTimePayload(object? api, Dictionary<string, object?> payload)
    {
        var serverTime = ReadServerTime(api);
        AppendServerTimeFields(payload, serverTime);
        payload["ts"] = WallClockUnixSeconds(serverTime);
        return payload;
    }

    private object? GetHistoryOrders(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString() ?? "";
        // The 90-day default applies when "days" is absent or not an Int32. An explicit value is
        // clamped to 1..3650 and passed to the live fetchers unchanged.
        var days = 90;
        if (root.TryGetProperty("days", out var daysEl) && daysEl.TryGetInt32(out var parsed))
        {
            days = Math.Clamp(parsed, 1, 3650);
        }

        // Only a JSON literal true counts as force. A string "true" or the number 1 leaves force
        // false.
        var force = root.TryGetProperty("force", out var forceEl) && forceEl.ValueKind == JsonValueKind.True;
        // The cache is used by default. It is skipped only if force is set or "preferCache" is the
        // literal false. For example, {"preferCache":"no"} still reads the cache.
        var preferCache = !force && (!root.TryGetProperty("preferCache", out var preferEl) || preferEl.ValueKind != JsonValueKind.False);
        // Cache keys use a 1..365 window. For example, days=1000 fetches 1000 days live but loads
        // and saves under 365.
        var normDays = Math.Clamp(days, 1, 365);

        if (preferCache
            && HistorySqliteStore.TryLoadMapped(accountId, normDays, out var diskOrders, out var diskSyncedAt, out var diskStoredDays))
        {
            // Marks the session cache as warm from the stored day count after a disk hit, so later
            // cache checks know how much history SQLite holds.
            SessionHistoryCache.MarkSqliteWarm(accountId, diskStoredDays);
            Console.Error.WriteLine(
                $"[get_history_orders] sqliteHit account={accountId} days={normDays} storedDays={diskStoredDays} orders={diskOrders.Count} syncedAt={diskSyncedAt:o}");
            return Ok(new
            {
                orders = diskOrders,
                fromCache = true,
                syncedAt = diskSyncedAt.ToString("o"),
                storedDays = diskStoredDays,
            });
        }

        var session = Session(accountId);
        // Begin returns a token that a trade operation on the same account can cancel. The finally
        // block always pairs it with End, including on early cancellation.
        var cancel = HeavyWorkCancel.Begin(accountId);
        try
        {
            cancel.ThrowIfCancellationRequested();
            List<Dictionary<string, object?>> orders;
            bool fetchOk;
            if (session.Platform == "MT4")
            {
                orders = Mt4GetHistoryOrders(session, days, accountId, cancel, out fetchOk);
            }
            else
            {
                try
                {
                    // The MT5 fetch gets the raw API and the unclamped days value. The MT4 path
                    // reports success itself through fetchOk.
                    orders = Mt5GetHistoryOrders(session.Api, days, cancel);
                    fetchOk = true;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer handler can turn it into the "cancelled: trade
                    // priority" error instead of logging it as a failed fetch.
                    throw;
                }
                catch (Exception ex)
                {
                    fetchOk = false;
                    // A failed fetch yields an empty list with fetchOk false. The caller still
                    // gets a reply, and the save step below is skipped, so stored history is not
                    // replaced by an empty result.
                    orders = [];
                    Console.Error.WriteLine("[get_history_orders] MT5 fetch failed: " + ex.Message);
                }
            }

            // Checked again after the fetch, so a cancellation that arrives during a slow fetch
            // stops the write to SQLite.
            cancel.ThrowIfCancellationRequested();
            if (fetchOk)
            {
                var priorStored = HistorySqliteStore.PeekStoredDays(accountId);
                // Marks the save as full range when force is set, when nothing is stored yet, or
                // when this request covers at least the stored span. For example, stored 30 and
                // requested 90 gives true, while stored 180 and requested 90 gives false.
                var fullRange = force || priorStored <= 0 || normDays >= priorStored;
                HistorySqliteStore.SaveMapped(accountId, normDays, orders, fullRange);
            }
            else
            {
                Console.Error.WriteLine($"[get_history_orders] skip sqlite save (fetchOk=false) account={accountId} days={normDays}");
            }

            Console.Error.WriteLine(
                $"[get_history_orders] {session.Platform} days={days} orders={orders.Count} fromCache=false fetchOk={fetchOk}");
            return Ok(new
            {
                orders,
                fromCache = false,
                fetchOk,
            });
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("[get_history_orders] cancelled account=" + accountId);
            return Error("cancelled: trade priority");
        }
        finally
        {
            HeavyWorkCancel.End(accountId, cancel);
        }
    }

    private object? GetAccountInfo(JsonElement root)
    {
        // accountId may be null here. It is passed as-is to Session and the readers, while the
        // cancellation calls substitute an empty string.
        var accountId = root.GetProperty("accountId").GetString();
        var session = Session(accountId);
        var includeCashflow = root.TryGetProperty("includeCashflow", out var cfEl) && cfEl.ValueKind == JsonValueKind.True;
        var force = root.TryGetProperty("force", out var forceEl) && forceEl.ValueKind == JsonValueKind.True;
        // Without "includeCashflow": true, the request takes the fast path. It uses no
        // cancellation token, does no cashflow work and writes nothing to SQLite.
        if (!includeCashflow)
        {
            // 热路径：立即返回
            var quick = session.Platform == "MT4"
                ? ReadMt4AccountInfo(session, false, accountId)
                : ReadMt5AccountInfo(session.Api, false, accountId);
            Console.Error.WriteLine(
                $"[get_account_info] {session.Platform} quick=True balance={quick.GetValueOrDefault("balance")} equity={quick.GetValueOrDefault("equity")} profit={quick.GetValueOrDefault("profit")}");
            return Ok(new { account = quick });
        }

        // Only the cashflow path can be interrupted by trade priority, because it may make extra
        // network calls for commission and deposit data.
        var cancel = HeavyWorkCancel.Begin(accountId ?? "");
        try
        {
            cancel.ThrowIfCancellationRequested();
            var info = session.Platform == "MT4"
                ? ReadMt4AccountInfo(session, true, accountId, cancel, !force)
                : ReadMt5AccountInfo(session.Api, true, accountId, cancel, !force);
            cancel.ThrowIfCancellationRequested();
            // The snapshot is saved unless "cashflowSqliteHit" is exactly boolean true, which
            // marks data that was just read from SQLite. Writing that data back would only repeat
            // it. A missing or non-boolean flag still saves.
            if (!string.IsNullOrWhiteSpace(accountId)
                && (!info.TryGetValue("cashflowSqliteHit", out var hit) || hit is not bool b || !b))
            {
                HistorySqliteStore.SaveCashflowSnapshot(accountId, info);
            }
            Console.Error.WriteLine(
                $"[get_account_info] {session.Platform} quick=False force={force} sqliteHit={info.GetValueOrDefault("cashflowSqliteHit")} balance={info.GetValueOrDefault("balance")} equity={info.GetValueOrDefault("equity")} profit={info.GetValueOrDefault("profit")}");
            return Ok(new { account = info });
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("[get_account_info] cashflow cancelled account=" + accountId);
            return Error("cancelled: trade priority");
        }
        finally
        {
            HeavyWorkCancel.End(accountId ?? "", cancel);
        }
    }

    private static void EnableMt4AccountMetrics(object quoteClient)
    {
        // Sets both spellings of the bool switch, matched case-insensitively. Each setter failure
        // is swallowed, so a client that lacks or rejects one name still gets the other.
        foreach (var propName in new[] { "CalculateTradeProps", "CalculateTradeProperties" })
        {
            var prop = quoteClient.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop is { CanWrite: true } && prop.PropertyType == typeof(bool))
            {
                try
                {
                    prop.SetValue(quoteClient, true);
                }
                catch
                {
                    // ignored
                }
            }
        }

        // Then calls any public parameterless method with one of these three names, so the client
        // recomputes its account figures before they are read. Methods that take arguments are
        // skipped, and errors are ignored.
        foreach (var mi in quoteClient.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (mi.GetParameters().Length != 0)
            {
                continue;
            }

            if (mi.Name is not ("CalculateTradeProperties" or "CalculateTradeProps" or "RefreshAccount"))
            {
                continue;
            }

            try
            {
                mi.Invoke(quoteClient, null);
            }
            catch
            {
                // ignored
            }
        }
    }

    private Dictionary<string, object?> ReadMt4AccountInfo(
        SessionHandle session,
        bool includeCashflow,
        string? accountId = null,
        CancellationToken cancel = default,
        bool preferSqliteCashflow = true)
    {
        // The session's Api object is used as the MT4 quote client. Every figure is read from it
        // by member name, so client types with different member names still work.
        var quoteClient = session.Api;
        // cashflow=True：预热并拉佣金/充提；=False：仅读内存 balance/equity，不发额外网络请求
        if (includeCashflow)
            Mt4WarmupAccountMetrics(quoteClient);
        else
            EnableMt4AccountMetrics(quoteClient);
        // Each figure tries its member names in order. marginLevel starts as null and is filled in
        // only at the end, after the fallbacks.
        Dictionary<string, object?> info = new()
        {
            ["balance"] = ReadNumericMember(quoteClient, "AccountBalance", "Balance"),
            ["equity"] = ReadNumericMember(quoteClient, "AccountEquity", "Equity"),
            ["profit"] = ReadNumericMember(quoteClient, "AccountProfit", "Profit"),
            ["margin"] = ReadNumericMember(quoteClient, "AccountMargin", "Margin"),
            ["marginFree"] = ReadNumericMember(quoteClient, "AccountFreeMargin", "FreeMargin"),
            ["marginLevel"] = null,
            ["leverage"] = ReadIntMember(quoteClient, "AccountLeverage", "Leverage"),
            ["currency"] = ReadStringMember(quoteClient, "AccountName", "AccountCurrency", "Currency"),
            ["login"] = ReadStringMember(quoteClient, "User", "Login", "Account"),
            ["registration"] = FormatAccountDate(
                GetMemberValue(quoteClient, "AccountRegistration")
                ?? GetMemberValue(quoteClient, "Registration")
                ?? GetMemberValue(quoteClient, "RegDate")
                ?? GetMemberValue(quoteClient, "ConnectTime")),
        };
        // QuoteClient 直读失效时回退 Account 子对象
        if (string.IsNullOrEmpty(info["registration"] as string) && GetMemberValue(quoteClient, "Account") is { } mt4Acct)
        {
            // The registration date is read again from the "Account" sub-object, but only when the
            // direct reads produced no text.
            info["registration"] = FormatAccountDate(
                GetMemberValue(mt4Acct, "Registration") ?? GetMemberValue(mt4Acct, "RegDate"));
        }
        Console.Error.WriteLine($"[get_account_info] MT4 registration='{info["registration"]}'");
        // Uses the broader substring scan only for figures the named reads left null. For example,
        // a property named "CurrentAccountBalance" would be found here.
        if (info["balance"] is null)
            info["balance"] = ScanNumericProperty(quoteClient, "AccountBalance", "Balance");
        if (info["equity"] is null)
            info["equity"] = ScanNumericProperty(quoteClient, "AccountEquity", "Equity");
        if (info["profit"] is null)
            info["profit"] = ScanNumericProperty(quoteClient, "AccountProfit", "Profit");
        if (includeCashflow)
        {
            cancel.ThrowIfCancellationRequested();
            // Cancellation is checked just before the cashflow stats, which can make network
            // requests. "cashflowLoaded" is set only if they finish without throwing.
            AppendMt4CashflowStats(session, info, accountId, cancel, preferSqliteCashflow);
            info["cashflowLoaded"] = true;
        }
        else
        {
            info["cashflowLoaded"] = false;
        }
        // The balance fallbacks run before marginLevel, so the ratio uses whatever equity and
        // margin values they leave.
        ApplyAccountBalanceFallbacks(info);
        AppendServerTimeFields(info, ReadServerTime(quoteClient));
        // Margin level is equity divided by margin, as a percentage rounded to two places. For
        // example, equity 1500 and margin 500 give 300.0. A missing, non-double or zero margin
        // gives 0.0 rather than dividing by zero.
        if (info.GetValueOrDefault("equity") is double mt4Eq && info.GetValueOrDefault("margin") is double mt4Mg && mt4Mg > 0)
            info["marginLevel"] = Math.Round(mt4Eq / mt4Mg * 100.0, 2);
        else
            info["marginLevel"] = 0.0;
        return info;
    }

    private static void AppendServerTimeFields(Dictionary<string, object?> info, DateTime serverTime)
    {
        // A server time at or before 2000-01-01 counts as not available, and then none of the
        // three fields is added.
        if (serverTime <= new DateTime(2000, 1, 1))
        {
            return;
        }

        info["serverTime"] = serverTime.ToString("yyyy-MM-dd HH:mm:ss");
        DateTime bj;
        try
        {
            // The zone is looked up by ID. If the lookup throws, a fixed UTC+8 offset is used
            // instead, which matches that zone because it has no daylight saving.
            bj = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "China Standard Time");
        }
        catch
        {
            bj = DateTime.UtcNow.AddHours(8);
        }

        // The offset is server time minus Beijing time in hours, rounded to two places. For
        // example, server 10:00 and Beijing 16:00 give -6.0.
        var offset = Math.Round((serverTime - bj).TotalHours, 2);
        info["serverTimeOffsetHours"] = offset;
        info["beijingTime"] = bj.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// CalculateTradeProps + 订阅报价；并触发 CalculateTradeProperties（若存在）。
    /// </summary>
    private static void Mt4WarmupAccountMetrics(object quoteClient)
    {
        EnableMt4AccountMetrics(quoteClient);
        try
        {
            // Picks a single symbol to subscribe. For a string array, the first entry is taken
            // as-is. For other sequences, the first non-blank string is used, or else the first
            // item with a non-blank Name or Symbol member.
            var symsMember = GetMemberValue(quoteClient, "Symbols");
            string? sym = null;
            if (symsMember is string[] arr && arr.Length > 0)
            {
                sym = arr[0];
            }
            else if (symsMember is IEnumerable en)
            {
                foreach (var item in en)
                {
                    if (item is string s && !string.IsNullOrWhiteSpace(s))
                    {
                        sym = s.Trim();
                        break;
                    }

                    sym = GetMemberValue(item, "Name")?.ToString() ?? GetMemberValue(item, "Symbol")?.ToString();
                    if (!string.IsNullOrWhiteSpace(sym))
                    {
                        break;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(sym))
            {
                // Subscribing to one quote is enough to start price updates, so the account
                // figures that depend on prices can be computed.
                Mt4WarmupQuote(quoteClient, sym!);
            }

            // The short pause gives the quote time to arrive before the second call recomputes the
            // metrics. Without it, the recomputation could still see stale figures.
            Thread.Sleep(180);
            EnableMt4AccountMetrics(quoteClient);
        }
        catch
        {
            // 未连接 / Symbols 为空时仍返回当前快照
        }
    }

    private static double? ScanNumericProperty(object target, params string[] nameHints)
    {
        // Looks only at non-indexed double, float or decimal properties whose names contain a
        // hint, ignoring case. It returns the first finite value, in reflection order.
        foreach (var prop in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (prop.GetIndexParameters().Length != 0)
                continue;
            if (prop.PropertyType != typeof(double) && prop.PropertyType != typeof(float)
                && prop.PropertyType != typeof(decimal))
                continue;
            if (!nameHints.Any(h => prop.Name.Contains(h, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                var v = ToDouble(prop.GetValue(target));
                // NaN and infinity are skipped, so the scan moves on to the next matching property
                // instead of returning an unusable figure.
                if (v is not null && double.IsFinite(v.Value))
                    return v;
            }
            catch
            {
                // ignored
            }
        }

        return null;
    }

    /// <summary>配置 MT4 侧拉单超时。</summary>
    private static void ConfigureMt4HistoryClient(object? quoteClient)
    {
        try
        {
            // Sets an 8000 ms history timeout if the client has a writable property with that
            // name. Each setting has its own try, so a failure on one still lets the other apply.
            // A null client simply throws into the catch.
            var timeoutProp = quoteClient!.GetType().GetProperty("OrderHistoryTimeoutMs");
            if (timeoutProp != null && timeoutProp.CanWrite)
            {
                timeoutProp.SetValue(quoteClient, 8000);
            }
        }
        catch
        {
        }

        try
        {
            var connectTimeoutProp = quoteClient!.GetType().GetProperty("ConnectTimeout");
            if (connectTimeoutProp != null && connectTimeoutProp.CanWrite)
            {
                // Sets the connect timeout to 20000 ms, applied the same way.
                connectTimeoutProp.SetValue(quoteClient, 20000);
            }
        }
        catch
        {
        }
    }

    /// <summary>合并去重键：单号缺失时回退时间+盈亏+注释+类型。</summary>
    private static long ResolveMt4HistoryKey(object? order)
    {
        // A positive ticket, from "Ticket" or else "Order", is the key. Zero or a missing ticket
        // falls back to a hash of time, profit, comment and operation code.
        var ticket = Convert.ToInt64(GetMemberValue(order, "Ticket") ?? GetMemberValue(order, "Order") ?? 0L);
        if (ticket > 0)
            return ticket;
        var when = GetOrderEventTime(order).GetValueOrDefault();
        var profit = ReadNumericMember(order, "Profit").GetValueOrDefault();
        var comment = GetMemberValue(order, "Comment")?.ToString() ?? "";
        var op = ResolveMt4OrderOp(order);
        // This is the 17/31 hash-combine pattern, and its long arithmetic wraps silently on
        // overflow. string.GetHashCode is randomized per process in .NET, so fallback keys only
        // match within the current run.
        var key = 17L;
        key = key * 31 + when.GetHashCode();
        key = key * 31 + profit.GetHashCode();
        key = key * 31 + comment.GetHashCode();
        key = key * 31 + op;
        // Zero is mapped to -1, so a hashed key can never equal the zero ticket value.
        return key == 0 ? -1 : key;
    }

    /// <summary>Adds each order of source whose dedup key is not yet in seen.</summary>
    private static void MergeMt4ClosedOrders(ref List<object> merged, HashSet<long> seen, object? source)
    {
        foreach (var order in EnumerateOrders(source))
        {
            if (seen.Add(ResolveMt4HistoryKey(order)))
                merged.Add(order);
        }
    }

    private bool DownloadMt4HistoryRange(
        object quoteClient,
        DateTime from,
        DateTime to,
        List<object> merged,
        HashSet<long> seen,
        CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        var downloaded = false;
        // Checks cancellation before every merge, so a long download is not merged after a trade
        // has claimed priority.
        void MergeOrders(object? source)
        {
            cancel.ThrowIfCancellationRequested();
            MergeMt4ClosedOrders(ref merged, seen, source);
        }

        try
        {
            // Prefers the overload sorted by close time. When that overload exists, the method
            // returns true right after it, even if no orders came back, and the ClosedOrders merge
            // below is skipped.
            var sortType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.OrderSort");
            if (sortType != null && _mt4QuoteClientType != null)
            {
                var detailed = Refl.Method(_mt4QuoteClientType, "DownloadOrderHistory", typeof(DateTime), typeof(DateTime), sortType, typeof(bool));
                if (detailed != null)
                {
                    var closeTime = Enum.Parse(sortType, "CloseTime");
                    MergeOrders(detailed.Invoke(quoteClient, [from, to, closeTime, false]));
                    return true;
                }
            }

            var plain = Refl.Method(_mt4QuoteClientType, "DownloadOrderHistory", typeof(DateTime), typeof(DateTime));
            if (plain != null)
            {
                MergeOrders(plain.Invoke(quoteClient, [from, to]));
                downloaded = true;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown by the invoked method, so the inner message is
            // logged when there is one.
            Console.Error.WriteLine($"[history] DownloadOrderHistory {from:yyyy-MM-dd}..{to:yyyy-MM-dd}: {ex.InnerException?.Message ?? ex.Message}");
        }

        try
        {
            // The current ClosedOrders collection counts as a download only if it added orders
            // that were not already merged.
            var before = merged.Count;
            MergeOrders(GetMemberValue(quoteClient, "ClosedOrders"));
            if (merged.Count > before)
                downloaded = true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // ignored
        }

        return downloaded;
    }

    /// <summary>专用拉单连接。</summary>
    private object? CreateMt4HistoryClient(SessionHandle session, DateTime from, DateTime to)
    {
        // A dedicated client needs the client type, a positive login and a host. Without any of
        // them it returns null and the caller gets no extra orders.
        if (_mt4QuoteClientType == null || session.Mt4Login <= 0 || string.IsNullOrWhiteSpace(session.Mt4Host))
        {
            return null;
        }

        // Looks for a constructor that takes login, password, host, port and a from/to range, so
        // the new client is scoped to the history window. The 4-argument constructor is the
        // fallback.
        foreach (var ctor in _mt4QuoteClientType.GetConstructors())
        {
            var ps = ctor.GetParameters();
            if (ps.Length != 6)
            {
                continue;
            }

            if (ps[0].ParameterType != typeof(int) || ps[1].ParameterType != typeof(string)
                || ps[2].ParameterType != typeof(string) || ps[3].ParameterType != typeof(int)
                || ps[4].ParameterType != typeof(DateTime) || ps[5].ParameterType != typeof(DateTime))
            {
                continue;
            }

            var historyClient = ctor.Invoke([
                session.Mt4Login,
                session.Mt4Password ?? "",
                session.Mt4Host,
                session.Mt4Port,
                from,
                to,
            ]);
            // The wire encoding is applied to every client created here, on both constructor
            // paths.
            ApplyMt4WireEncoding(historyClient);
            return historyClient;
        }

        var legacy = Activator.CreateInstance(
            _mt4QuoteClientType,
            session.Mt4Login,
            session.Mt4Password ?? "",
            session.Mt4Host,
            session.Mt4Port);
        if (legacy != null)
            ApplyMt4WireEncoding(legacy);
        return legacy;
    }

    private List<object> PullMt4HistoryWithDedicatedClient(SessionHandle session, DateTime from, DateTime to)
    {
        object? client = null;
        try
        {
            client = CreateMt4HistoryClient(session, from, to);
            if (client == null)
            {
                return [];
            }

            ConfigureMt4HistoryClient(client);
            // Connects and then confirms through the Connected property. A client that fails to
            // connect returns an empty list instead of downloading.
            Refl.Method(_mt4QuoteClientType, "Connect", Type.EmptyTypes)?.Invoke(client, null);
            if (!Convert.ToBoolean(_mt4QuoteClientType?.GetProperty("Connected")?.GetValue(client) ?? false))
            {
                Console.Error.WriteLine("[get_account_info] dedicated history client connect failed");
                return [];
            }

            var merged = new List<object>();
            var seen = new HashSet<long>();
            // This download runs without the request's cancellation token, so once started it
            // always completes.
            DownloadMt4HistoryRange(client, from, to, merged, seen, CancellationToken.None);
            Console.Error.WriteLine($"[get_account_info] dedicated history client orders={merged.Count}");
            return merged;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[get_account_info] dedicated history client: " + ex.Message);
            return [];
        }
        finally
        {
            // Disconnects in finally, so the extra connection is closed even when connecting or
            // downloading throws.
            TryDisconnect(client);
        }
    }

    /// <summary>会话缺少 MT4 登录凭据时，从缓存或 API 对象补全。</summary>
    private static SessionHandle EnsureMt4SessionCredentials(SessionHandle session)
    {
        // The session is returned unchanged only when login, password and host are all present.
        if (session.Mt4Login > 0 && !string.IsNullOrWhiteSpace(session.Mt4Password) && !string.IsNullOrWhiteSpace(session.Mt4Host))
        {
            return session;
        }

        var api = session.Api;
        var login = session.Mt4Login > 0
            ? session.Mt4Login
            : ReadIntMember(api, "User", "Login", "Account") ?? 0;
        var host = !string.IsNullOrWhiteSpace(session.Mt4Host)
            ? session.Mt4Host
            : ReadStringMember(api, "Host", "ServerHost");
        // The port defaults to 443 when neither the session nor the API object gives a positive
        // port.
        var port = session.Mt4Port > 0
            ? session.Mt4Port
            : (ReadIntMember(api, "Port", "ServerPort") ?? 443);
        var password = session.Mt4Password;
        if (string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(host))
        {
            // The secret bag is keyed as login@host:port. For example, login 1001 on host h at
            // port 443 gives "1001@h:443". A value read from the API object is used only if the
            // bag has nothing.
            password = SessionSecretBag.TakeOrPeek($"{login}@{host}:{port}");
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            password = ReadStringMember(api, "Password", "Pass", "AccountPassword");
        }

        // Returns a modified copy and leaves the caller's session untouched. Only the local
        // variable in CollectMt4HistoryOrders carries the filled-in credentials.
        return session with
        {
            Mt4Login = login,
            Mt4Password = password,
            Mt4Host = host,
            Mt4Port = port,
        };
    }

    /// <summary>
    /// A convenience overload for callers that do not need to know whether the fetch succeeded.
    /// </summary>
    private List<object> CollectMt4HistoryOrders(SessionHandle session, int days = 90, bool useDedicatedClient = false, string? accountId = null, CancellationToken cancel = default)
        => CollectMt4HistoryOrders(session, days, useDedicatedClient, accountId, cancel, out _);

    private List<object> CollectMt4HistoryOrders(
        SessionHandle session,
        int days,
        bool useDedicatedClient,
        string? accountId,
        CancellationToken cancel,
        out bool fetchOk)
    {
        fetchOk = false;
        // Both the cache key and the range are capped at 365 days, whatever the caller asked for.
        var need = Math.Clamp(days, 1, 365);
        cancel.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(accountId)
            && SessionHistoryCache.TryGetRaw(accountId, need, out var cachedRaw, out var cachedDays))
        {
            Console.Error.WriteLine($"[history] CollectMt4 cacheHit account={accountId} needDays={need} cachedDays={cachedDays} orders={cachedRaw.Count}");
            // A cache hit counts as a successful fetch and returns without touching the network or
            // the credentials.
            fetchOk = true;
            return cachedRaw;
        }

        session = EnsureMt4SessionCredentials(session);
        var quoteClient = session.Api;
        ConfigureMt4HistoryClient(quoteClient);
        try
        {
            foreach (var mi in quoteClient.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                // Calls the first parameterless "UpdateProfits" once, if present, so profit values
                // are current before history is read. Any failure is ignored.
                if (mi.Name == "UpdateProfits" && mi.GetParameters().Length == 0)
                {
                    mi.Invoke(quoteClient, null);
                    break;
                }
            }
        }
        catch
        {
        }

        var merged = new List<object>();
        var seen = new HashSet<long>();
        // The range is anchored on the server's clock when it reports one, because the server's
        // history timestamps use that clock. UTC is the fallback.
        var anchor = DateTime.UtcNow;
        try
        {
            if (GetMemberValue(quoteClient, "ServerTime") is DateTime st && st != default)
                anchor = st;
        }
        catch
        {
        }
        // The range runs from midnight of the anchor day minus need days to one day past the
        // anchor, padded by 3 hours on each side. For example, need 90 and anchor at 14:00 on day
        // D give D-91 21:00 through D+1 17:00.
        var from = anchor.Date.AddDays(-need);
        var to = anchor.AddDays(1);
        var rangeFrom = from.AddHours(-3);
        var rangeTo = to.AddHours(3);

        cancel.ThrowIfCancellationRequested();
        fetchOk = DownloadMt4HistoryRange(quoteClient, rangeFrom, rangeTo, merged, seen, cancel);
        cancel.ThrowIfCancellationRequested();
        // The window split happens only if a single request over the whole range returned nothing
        // and more than 90 days were asked for. Each window that downloads sets fetchOk.
        if (merged.Count == 0 && need > 90)
        {
            // 按 90 天分段重拉。
            for (var start = rangeFrom; start < rangeTo; )
            {
                cancel.ThrowIfCancellationRequested();
                var end = start.AddDays(90);
                if (end > rangeTo)
                {
                    end = rangeTo;
                }

                if (DownloadMt4HistoryRange(quoteClient, start, end, merged, seen, cancel))
                {
                    fetchOk = true;
                }

                // Each window starts one second after the previous one ends. The seen set merges
                // any order that appears in two windows only once. A 365-day range of about 366
                // days takes five windows.
                start = end.AddSeconds(1);
            }
        }

        // The second client is tried only when fewer than 3 orders came back for a span of 120
        // days or less. Its orders are merged by dedup key, and only new ones mark the fetch as
        // successful.
        if (useDedicatedClient && merged.Count < 3 && need <= 120)
        {
            cancel.ThrowIfCancellationRequested();
            foreach (var extra in PullMt4HistoryWithDedicatedClient(session, rangeFrom, rangeTo))
            {
                var key = ResolveMt4HistoryKey(extra);
                if (seen.Add(key))
                {
                    merged.Add(extra);
                    fetchOk = true;
                }
            }
        }

        // Only a successful fetch is cached, so an empty result from a failed download does not
        // hide later retries.
        if (fetchOk && !string.IsNullOrWhiteSpace(accountId))
            SessionHistoryCache.StoreRaw(accountId, need, merged);

        Console.Error.WriteLine($"[history] CollectMt4 days={need} orders={merged.Count} dedicated={useDedicatedClient} fetchOk={fetchOk}");
        return merged;
    }

    private static int ResolveMt4OrderOp(object? order)
    {
        // Uses the first of Type, Op or Cmd that exists. A numeric value or enum is returned as
        // its integer, and a missing value gives -1.
        var opRaw = GetMemberValue(order, "Type") ?? GetMemberValue(order, "Op") ?? GetMemberValue(order, "Cmd");
        if (opRaw == null) return -1;
        if (opRaw is int i) return i;
        if (opRaw is byte b) return b;
        if (opRaw is short s) return s;
        if (opRaw is Enum en) return Convert.ToInt32(en);
        var name = opRaw.ToString() ?? "";
        // Names are checked most specific first. The plain Buy/Sell checks below exclude anything
        // with Limit or Stop, so a pending type is never read as 0 or 1. For example, "OP_BUY"
        // gives 0 and "OP_BUYLIMIT" gives 2.
        if (name.Contains("BuyLimit", StringComparison.OrdinalIgnoreCase) || name.Contains("Buy Limit", StringComparison.OrdinalIgnoreCase)) return 2;
        if (name.Contains("SellLimit", StringComparison.OrdinalIgnoreCase) || name.Contains("Sell Limit", StringComparison.OrdinalIgnoreCase)) return 3;
        if (name.Contains("BuyStopLimit", StringComparison.OrdinalIgnoreCase)) return 4;
        if (name.Contains("SellStopLimit", StringComparison.OrdinalIgnoreCase)) return 5;
        if (name.Contains("BuyStop", StringComparison.OrdinalIgnoreCase) || name.Contains("Buy Stop", StringComparison.OrdinalIgnoreCase)) return 4;
        if (name.Contains("SellStop", StringComparison.OrdinalIgnoreCase) || name.Contains("Sell Stop", StringComparison.OrdinalIgnoreCase)) return 5;
        if (name.Contains("Balance", StringComparison.OrdinalIgnoreCase)) return 6;
        if (name.Contains("Credit", StringComparison.OrdinalIgnoreCase)) return 7;
        if (name.Equals("Buy", StringComparison.OrdinalIgnoreCase) || name.Equals("OpBuy", StringComparison.OrdinalIgnoreCase)) return 0;
        if (name.Equals("Sell", StringComparison.OrdinalIgnoreCase) || name.Equals("OpSell", StringComparison.OrdinalIgnoreCase)) return 1;
        if (name.Contains("Buy", StringComparison.OrdinalIgnoreCase) && !name.Contains("Limit", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Stop", StringComparison.OrdinalIgnoreCase)) return 0;
        if (name.Contains("Sell", StringComparison.OrdinalIgnoreCase) && !name.Contains("Limit", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Stop", StringComparison.OrdinalIgnoreCase)) return 1;
        // A name matching none of these is parsed as a number, so "3" gives 3. Anything else gives
        // -1.
        return int.TryParse(name, out var parsed) ? parsed : -1;
    }

    private static bool IsPendingOrderType(object? order)
    {
        // Checks two more member names than ResolveMt4OrderOp does, OrderType and Action, before
        // giving up and returning false.
        var typeRaw = GetMemberValue(order, "Type")
            ?? GetMemberValue(order, "Op")
            ?? GetMemberValue(order, "Cmd")
            ?? GetMemberValue(order, "OrderType")
            ?? GetMemberValue(order, "Action");
        if (typeRaw == null)
        {
            return false;
        }

        var name = typeRaw.ToString() ?? "";
        // Any name containing Limit or Stop counts as pending. Otherwise only an enum or int value
        // from 2 to 5 does, and byte or short values become -1 and give false.
        if (name.Contains("Limit", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Stop", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            var val = typeRaw is Enum en ? Convert.ToInt32(en) : typeRaw is int i ? i : -1;
            if (val >= 2 && val <= 5)
            {
                return true;
            }
        }
        catch
        {
            // ignored
        }

        return false;
    }
}
