/*
 * Handles close, history and sizing requests for a session looked up by account id, calling the
 * MT4 or MT5 trading objects through reflection so that whichever method overload exists at
 * runtime is used. A single close tries each matching OrderClose overload until one succeeds.
 * Close-all filters the session's positions, prices each close from a per-call cache, launches the
 * requests, then waits and recounts open positions to report how many closed. The rates batch
 * collects closing series for at least two distinct resolved symbols. The volume calculation sizes
 * leg B from both symbols' dollar-per-lot values, clamps it to limits and reports balance figures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Net.Sockets;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;


internal sealed partial class CymeRoHost
{
    // ------------------------------------------------------------------
    // Close
    // ------------------------------------------------------------------

    private object Mt4OrderClose(object quoteClient, JsonElement close)
    {
        // A numeric ticket is read directly and a string ticket is parsed, so both 123 and "123"
        // give 123. A missing property or a null string gives 0, which the next check rejects; a
        // non-numeric string throws instead.
        long ticket = close.TryGetProperty("ticket", out var t)
            ? (t.ValueKind == JsonValueKind.Number ? t.GetInt64() : Convert.ToInt64(t.GetString()))
            : 0;
        if (ticket <= 0) return Error("无效订单号");

        // symbol and volume are required, because GetProperty throws when either is absent. price
        // is optional: a missing, null or non-positive value means a quote is fetched below.
        string symbol = close.GetProperty("symbol").GetString() ?? "";
        double volume = close.GetProperty("volume").GetDouble();
        double price = close.TryGetProperty("price", out var p) && p.ValueKind != JsonValueKind.Null
            ? p.GetDouble() : 0;
        string posSide = close.TryGetProperty("side", out var sd) ? (sd.GetString() ?? "BUY") : "BUY";
        string sym = ResolveMt4TradeSymbol(quoteClient, symbol);
        // The quote side is the opposite of the position side, so closing a BUY position is priced
        // from the SELL side and closing a SELL from the BUY side. A missing side defaults to BUY.
        string quoteSide = posSide.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "BUY" : "SELL";
        if (price <= 0)
            price = TryMt4QuotePrice(quoteClient, sym, quoteSide);

        var orderClient = GetMt4OrderClient(quoteClient);
        Console.Error.WriteLine($"[order_close] MT4 ticket={ticket} {sym} posSide={posSide} quoteSide={quoteSide} vol={volume} price={price}");

        Exception? last = null;
        // Every public method named OrderClose is tried in turn. The first invocation that does
        // not throw returns success, and a thrown exception moves on to the next overload.
        foreach (MethodInfo m in orderClient.GetType().GetMethods().Where(m => m.Name == "OrderClose"))
        {
            try
            {
                ParameterInfo[] ps = m.GetParameters();
                object? ret;
                // This branch handles overloads taking (symbol, ticket, volume, price, 50), where
                // the ticket is passed as int or long to match the declared parameter type.
                if (ps.Length == 5 && ps[0].ParameterType == typeof(string)
                    && (ps[1].ParameterType == typeof(int) || ps[1].ParameterType == typeof(long)))
                {
                    // Convert.ToInt32 throws OverflowException for tickets above int.MaxValue. The
                    // catch below turns that into a failed attempt, and the loop continues with
                    // the next overload.
                    ret = m.Invoke(orderClient, [sym, ps[1].ParameterType == typeof(int) ? (object)Convert.ToInt32(ticket) : (object)ticket, volume, price, 50]);
                }
                else if (ps.Length == 4
                         && (ps[0].ParameterType == typeof(int) || ps[0].ParameterType == typeof(long)))
                {
                    ret = m.Invoke(orderClient, [ps[0].ParameterType == typeof(int) ? (object)Convert.ToInt32(ticket) : (object)ticket, volume, price, 50]);
                }
                else if (ps.Length == 6)
                {
                    ret = m.Invoke(orderClient, [sym, Convert.ToInt32(ticket), volume, price, 50, ""]);
                }
                else
                {
                    // Overloads with any other shape are skipped without recording an error, so
                    // last keeps the previous failure.
                    continue;
                }

                Console.Error.WriteLine($"[order_close] MT4 OK ticket={ticket} via {m}");
                return Ok(new { result = ToPlain(ret), symbol = sym, ticket });
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the target in TargetInvocationException,
                // so the inner exception is kept to report the platform's own message.
                last = ex.InnerException ?? ex;
                Console.Error.WriteLine("[order_close] MT4 try failed: " + last.Message);
            }
        }

        // Reaching this line means every overload threw or none matched. The message of the last
        // exception wins, and the default text is used only when nothing was attempted.
        return Error(last?.Message ?? "MT4 OrderClose 失败：未找到可用重载");
    }


    // ------------------------------------------------------------------
    // close_all — one request per position (ticket + symbol), async close
    // ------------------------------------------------------------------

    private object OrderCloseAll(JsonElement root)
    {
        string accountId = root.GetProperty("accountId").GetString()!;
        SessionHandle session = Session(accountId);
        // A symbol filter applies only when symbol is a non-blank string. Any other value closes
        // every position on the account.
        string? filterSymbol = null;
        if (root.TryGetProperty("symbol", out var symArg)
            && symArg.ValueKind == JsonValueKind.String)
        {
            string? sym = symArg.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(sym))
                filterSymbol = sym;
        }

        // Every platform value other than "MT4" is treated as MT5, here and in the dispatch below.
        var positions = session.Platform == "MT4"
            ? Mt4GetPositions(session.Api)
            : Mt5GetPositions(session.Api);

        if (filterSymbol is not null)
        {
            string want = filterSymbol.ToUpperInvariant();
            string wantBase = NormalizeSymbolName(filterSymbol);
            // A position matches if its upper-cased symbol equals the filter, its normalized name
            // equals the normalized filter, or it starts with the filter. For example, filter
            // "xauusd" matches "XAUUSD.m" by prefix.
            positions = positions.Where(p =>
            {
                string sym = Convert.ToString(p.GetValueOrDefault("symbol")) ?? "";
                string su = sym.ToUpperInvariant();
                return su == want
                       || NormalizeSymbolName(sym) == wantBase
                       || su.StartsWith(want, StringComparison.Ordinal);
            }).ToList();
        }

        // An empty result returns success with mode "empty" and makes no platform calls.
        if (positions.Count == 0)
            return Ok(new { closed = 0, failed = 0, total = 0, mode = "empty", platform = session.Platform });

        Console.Error.WriteLine($"[order_close_all] {session.Platform} account={accountId} n={positions.Count} filter={filterSymbol ?? "*"}");

        if (session.Platform != "MT4")
            return Mt5OrderCloseAllAsync(session.Api, positions);

        return Mt4OrderCloseAllAsync(session.Api, positions);
    }

    private object Mt5OrderCloseAllAsync(object api, List<Dictionary<string, object?>> positions)
    {
        // The enum arguments are built once, before the loop, and shared by every close request.
        object fp = EnumValue(
            "mtapi.mt5.FillPolicy, mt5api",
            "Any",
            3);
        object placed = EnumValue(
            "mtapi.mt5.PlacedType, mt5api",
            "Manually",
            0);
        object buyT = EnumValue(
            "mtapi.mt5.OrderType, mt5api",
            "Buy",
            0);
        object sellT = EnumValue(
            "mtapi.mt5.OrderType, mt5api",
            "Sell",
            1);

        // Three close methods are looked up by name and parameter count. For each position the
        // order of preference is the 11-argument task method, then the 12-argument request method
        // whose first parameter is an int id, then the 11-argument synchronous method.
        MethodInfo? asyncTask = api.GetType()
            .GetMethods()
            .FirstOrDefault(m => m.Name == "OrderCloseAsyncTask" && m.GetParameters().Length == 11);
        MethodInfo? asyncReq = api.GetType()
            .GetMethods()
            .FirstOrDefault(m =>
                m.Name == "OrderCloseAsync"
                && m.GetParameters().Length == 12
                && m.GetParameters()[0].ParameterType == typeof(int));
        MethodInfo? syncClose = api.GetType()
            .GetMethods()
            .FirstOrDefault(m => m.Name == "OrderClose" && m.GetParameters().Length == 11);

        // Resolve close prices once per (symbol, quote side)
        var priceCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Caches only positive prices, keyed by symbol and quote side. Two BUY positions on EURUSD
        // therefore share one "EURUSD|SELL" lookup, while a failed lookup is retried for the next
        // position.
        double ResolvePrice(string symbol, string side, long ticket, double hint)
        {
            string quoteSide = side.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "BUY" : "SELL";
            string cacheKey = symbol + "|" + quoteSide;
            if (priceCache.TryGetValue(cacheKey, out double cached) && cached > 0)
                return cached;
            double px = ResolveMt5ClosePrice(api, symbol, quoteSide, ticket, hint);
            if (px > 0)
                priceCache[cacheKey] = px;
            return px;
        }

        var tasks = new List<Task>();
        var launchedTickets = new List<long>();
        var failures = new List<object>();
        int reqSeq = 1;

        foreach (var p in positions)
        {
            // Missing fields default to 0 or "BUY". The hint prefers priceCurrent, falls back to
            // priceOpen, and is 0 when neither is present.
            long ticket = Convert.ToInt64(p.GetValueOrDefault("ticket") ?? 0L);
            string symbol = Convert.ToString(p.GetValueOrDefault("symbol")) ?? "";
            double volume = Convert.ToDouble(p.GetValueOrDefault("volume") ?? 0d);
            string side = Convert.ToString(p.GetValueOrDefault("type")) ?? "BUY";
            double posHint = Convert.ToDouble(
                p.GetValueOrDefault("priceCurrent")
                ?? p.GetValueOrDefault("priceOpen")
                ?? 0d);

            // Positions with no ticket, no symbol or no volume are recorded as failures and never
            // sent.
            if (ticket <= 0 || string.IsNullOrWhiteSpace(symbol) || volume <= 0)
            {
                failures.Add(new { ticket, error = "invalid position" });
                continue;
            }

            // When symbol resolution returns null, the trimmed, upper-cased position symbol is
            // used instead.
            string sym = Mt5ResolveSymbol(api, symbol) ?? symbol.Trim().ToUpperInvariant();
            double closePx = ResolvePrice(sym, side, ticket, posHint);
            if (closePx <= 0)
            {
                failures.Add(new { ticket, symbol = sym, error = "no close price" });
                continue;
            }

            // The order type passed is the position's own side, not the quote side used for
            // pricing.
            object orderType = side.Equals("SELL", StringComparison.OrdinalIgnoreCase)
                ? sellT
                : buyT;

            try
            {
                if (asyncTask is not null)
                {
                    object? taskObj = asyncTask.Invoke(api,
                    [
                        ticket, sym, closePx, volume, orderType,
                        20uL, fp, 0L, "QUAVERIA_CLOSE_ALL", 0L, placed,
                    ]);
                    // If the task method returns something other than a Task, execution falls
                    // through and the same position is tried with the request method.
                    if (taskObj is Task t)
                    {
                        tasks.Add(t);
                        launchedTickets.Add(ticket);
                        continue;
                    }
                }

                if (asyncReq is not null)
                {
                    // Request ids start at 1 and increase only for positions sent through this
                    // method.
                    asyncReq.Invoke(api,
                    [
                        reqSeq++, ticket, sym, closePx, volume, orderType,
                        20uL, fp, 0L, "QUAVERIA_CLOSE_ALL", 0L, placed,
                    ]);
                    launchedTickets.Add(ticket);
                    continue;
                }

                if (syncClose is not null)
                {
                    syncClose.Invoke(api,
                    [
                        ticket, sym, closePx, volume, orderType,
                        20uL, fp, 0L, "QUAVERIA_CLOSE_ALL", 0L, placed,
                    ]);
                    launchedTickets.Add(ticket);
                    continue;
                }

                // Reached only when none of the three methods exists. The position is then
                // recorded as a failure and the loop continues.
                failures.Add(new { ticket, error = "OrderClose API missing" });
            }
            catch (Exception ex)
            {
                failures.Add(new { ticket, error = ex.InnerException?.Message ?? ex.Message });
            }
        }

        // The mode names the most preferred method that was found, not the method each individual
        // position used.
        string mode = asyncTask is not null
            ? "OrderCloseAsyncTask"
            : asyncReq is not null
                ? "OrderCloseAsync"
                : "OrderClose-sync-batch";

        if (tasks.Count > 0)
        {
            try
            {
                // WaitAll returns false on timeout rather than throwing, so tasks still running
                // after 25 seconds add no failures. Only faulted or cancelled tasks raise the
                // AggregateException handled below.
                Task.WaitAll(tasks.ToArray(), TimeSpan.FromSeconds(25));
            }
            catch (AggregateException ex)
            {
                foreach (Exception ie in ex.Flatten().InnerExceptions)
                    failures.Add(new { error = ie.Message });
            }
        }
        else if (asyncReq is not null && launchedTickets.Count > 0)
        {
            // Request-style closes return no task, so completion is judged by polling until the
            // position list empties or 12 seconds pass. Synchronous closes have already finished
            // and get no wait.
            WaitPositionsDrain(api, isMt5: true, TimeSpan.FromSeconds(12));
        }

        // Closed count is taken from the targeted positions that remain
        int remain = StillOpen(positions, Mt5GetPositions(api));
        // The closed count is the starting count minus the targeted positions still open, floored
        // at zero, so positions the symbol filter left out do not count. For example, 5 targeted
        // positions with 2 remaining report 3 closed.
        int closedCount = Math.Max(0, positions.Count - remain);
        Console.Error.WriteLine($"[order_close_all] MT5 mode={mode} launched={launchedTickets.Count} closed≈{closedCount} remain={remain} fail={failures.Count}");

        // failed counts every failure, while errors carries at most the first 12 of them.
        return Ok(new
        {
            closed = closedCount,
            failed = failures.Count,
            total = positions.Count,
            remaining = remain,
            launched = launchedTickets.Count,
            mode,
            platform = "MT5",
            errors = failures.Take(12).ToList(),
        });
    }

    private object Mt4OrderCloseAllAsync(object quoteClient, List<Dictionary<string, object?>> positions)
    {
        var orderClient = GetMt4OrderClient(quoteClient);
        // The request method must return an int request id and take five arguments. The fallback
        // synchronous method must take five arguments with a string symbol first.
        MethodInfo? async = orderClient.GetType()
            .GetMethods()
            .FirstOrDefault(m =>
                m.Name == "OrderCloseAsync"
                && m.ReturnType == typeof(int)
                && m.GetParameters().Length == 5);
        MethodInfo? sync = orderClient.GetType()
            .GetMethods()
            .FirstOrDefault(m =>
                m.Name == "OrderClose"
                && m.GetParameters().Length == 5
                && m.GetParameters()[0].ParameterType == typeof(string));

        var priceCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var launched = new List<long>();
        var failures = new List<object>();

        foreach (var p in positions)
        {
            long ticket = Convert.ToInt64(p.GetValueOrDefault("ticket") ?? 0L);
            string rawSymbol = Convert.ToString(p.GetValueOrDefault("symbol")) ?? "";
            double volume = Convert.ToDouble(p.GetValueOrDefault("volume") ?? 0d);
            string posSide = Convert.ToString(p.GetValueOrDefault("type")) ?? "BUY";
            double posHint = Convert.ToDouble(
                p.GetValueOrDefault("priceCurrent")
                ?? p.GetValueOrDefault("priceOpen")
                ?? 0d);

            if (ticket <= 0 || string.IsNullOrWhiteSpace(rawSymbol) || volume <= 0)
            {
                failures.Add(new { ticket, error = "invalid position" });
                continue;
            }

            string sym = ResolveMt4TradeSymbol(quoteClient, rawSymbol);
            string quoteSide = posSide.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "BUY" : "SELL";
            string cacheKey = sym + "|" + quoteSide;
            // The first position for a symbol and quote side sets the cached price, using its own
            // positive hint and falling back to a quote. Later positions with the same key reuse
            // that price; for example, a first BUY EURUSD hint of 1.0850 prices every BUY EURUSD
            // close in this call.
            if (!priceCache.TryGetValue(cacheKey, out double closePx) || closePx <= 0)
            {
                closePx = posHint > 0 ? posHint : TryMt4QuotePrice(quoteClient, sym, quoteSide);
                if (closePx > 0) priceCache[cacheKey] = closePx;
            }
            if (closePx <= 0)
            {
                failures.Add(new { ticket, symbol = sym, error = "no close price" });
                continue;
            }

            try
            {
                if (async is not null)
                {
                    // Convert.ToInt32 throws for tickets above int.MaxValue, and the catch below
                    // records that as a failure for this position only. A null return is logged as
                    // request id 0.
                    int reqId = Convert.ToInt32(async.Invoke(orderClient,
                        [sym, Convert.ToInt32(ticket), volume, closePx, 50]) ?? 0);
                    launched.Add(ticket);
                    Console.Error.WriteLine($"[order_close_all] MT4 async ticket={ticket} reqId={reqId}");
                }
                else if (sync is not null)
                {
                    sync.Invoke(orderClient,
                        [sym, Convert.ToInt32(ticket), volume, closePx, 50]);
                    launched.Add(ticket);
                }
                else
                {
                    failures.Add(new { ticket, error = "OrderClose API missing" });
                }
            }
            catch (Exception ex)
            {
                failures.Add(new { ticket, error = ex.InnerException?.Message ?? ex.Message });
            }
        }

        string mode = async is not null ? "OrderCloseAsync" : "OrderClose-sync-batch";
        // The drain wait follows only asynchronous requests, because each synchronous call has
        // already returned by the time the loop ends.
        if (async is not null && launched.Count > 0)
            WaitPositionsDrain(quoteClient, isMt5: false, TimeSpan.FromSeconds(12));

        // As in the MT5 path, closed is the starting count minus the targeted positions still
        // open, and errors is capped at 12 while failed keeps the full count.
        int remain = StillOpen(positions, Mt4GetPositions(quoteClient));
        int closedCount = Math.Max(0, positions.Count - remain);
        Console.Error.WriteLine($"[order_close_all] MT4 mode={mode} launched={launched.Count} closed≈{closedCount} remain={remain} fail={failures.Count}");

        return Ok(new
        {
            closed = closedCount,
            failed = failures.Count,
            total = positions.Count,
            remaining = remain,
            launched = launched.Count,
            mode,
            platform = "MT4",
            errors = failures.Take(12).ToList(),
        });
    }

    /// <summary>How many of the targeted positions are still among the open ones, matched by ticket.</summary>
    private static int StillOpen(List<Dictionary<string, object?>> targeted, List<Dictionary<string, object?>> open)
        => open.Count(p => targeted.Any(t => Equals(t.GetValueOrDefault("ticket"), p.GetValueOrDefault("ticket"))));

    /// <summary>
    /// Sleeps 180 ms before each check, so even an empty account costs one sleep. A 12-second
    /// timeout allows about 66 checks. The loop also stops as soon as a position query throws, and
    /// it returns nothing, so callers recount afterward.
    /// </summary>
    private static void WaitPositionsDrain(object api, bool isMt5, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(180);
            try
            {
                int n = isMt5
                    ? Mt5GetPositions(api).Count
                    : Mt4GetPositions(api).Count;
                if (n <= 0) break;
            }
            catch
            {
                break;
            }
        }
    }

    // ------------------------------------------------------------------
    // D2 stat_scan worker
    // ------------------------------------------------------------------

    private object GetRatesBatch(JsonElement root)
    {
        string accountId = root.GetProperty("accountId").GetString()!;
        SessionHandle session = Session(accountId);
        // The timeframe defaults to "H1" when absent or null. A non-string value makes GetString
        // throw.
        string timeframe = root.TryGetProperty("timeframe", out var tfEl)
            ? tfEl.GetString() ?? "H1"
            : "H1";
        int count = JsonIntOrDefault(root, "count", 500, 50, 5000);

        var symbols = new List<string>();
        // symbols may be a JSON array of strings or a single string separated by commas or
        // newlines. For example, "eurusd, gbpusd\nusdjpy" becomes EURUSD, GBPUSD and USDJPY. Other
        // kinds are ignored, which leaves the list empty.
        if (root.TryGetProperty("symbols", out var listEl))
        {
            if (listEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in listEl.EnumerateArray())
                {
                    string? sym = item.GetString()?.Trim().ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(sym))
                        symbols.Add(sym);
                }
            }
            else if (listEl.ValueKind == JsonValueKind.String)
            {
                foreach (string part in listEl.GetString()!
                             .Replace(",", "\n")
                             .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    string sym = part.Trim().ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(sym))
                        symbols.Add(sym);
                }
            }
        }

        // Fewer than two requested names is rejected before any history is fetched.
        if (symbols.Count < 2)
            return Error("At least 2 symbols required for scan.");

        var closesBySymbol = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();
        var sessionLogs = new List<string>
        {
            $"Bridge: 开始拉取 {symbols.Count} 个品种，周期 {timeframe}，目标 {count} 根 K 线"
        };
        var seenResolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string requested in symbols)
        {
            var (series, resolved, logs, failReason) = FetchOneSymbol(
                session, requested, timeframe, count, 50, 12000);
            foreach (string log in logs)
                sessionLogs.Add(log);

            // Series with fewer than 50 closes are skipped, described by the fetch's own reason
            // when one exists. This check runs before de-duplication, so a short series never
            // claims a resolved name.
            if (series.Closes.Count < 50)
            {
                string desc = failReason
                    ?? $"{requested} (仅 {series.Closes.Count} 根 K 线)";
                skipped.Add(desc);
                continue;
            }

            // When two requested names resolve to the same symbol, only the first one with enough
            // history is kept, and later ones are logged and dropped.
            if (!seenResolved.Add(resolved))
            {
                sessionLogs.Add($"Bridge: 跳过重复品种 {resolved}");
                continue;
            }

            closesBySymbol[resolved] = series.Closes;
        }

        // Success requires at least two distinct usable series. The error message lists at most
        // the first eight skipped entries.
        if (closesBySymbol.Count < 2)
        {
            sessionLogs.Add($"Bridge: 有效品种不足 2 个（仅 {closesBySymbol.Count} 个）");
            return Error(
                $"Could not fetch enough symbol history. Got {closesBySymbol.Count}. Missing: {string.Join(", ", skipped.Take(8))}");
        }

        sessionLogs.Add($"Bridge: 完成，有效品种 {closesBySymbol.Count} 个");

        // priceMap is keyed by resolved symbol name, not by the name as requested.
        return Ok(new
        {
            priceMap = closesBySymbol,
            symbolsScanned = closesBySymbol.Count,
            symbolsMissing = skipped,
            fetchLog = sessionLogs,
        });
    }

    // ------------------------------------------------------------------
    // D3 calc_volume
    // ------------------------------------------------------------------

    private object CalcVolume(JsonElement root)
    {
        string accountId = root.GetProperty("accountId").GetString()!;
        SessionHandle session = Session(accountId);
        string symbolA = root.GetProperty("symbolA").GetString() ?? "";
        string symbolB = root.GetProperty("symbolB").GetString() ?? "";
        double volumeA = root.GetProperty("volumeA").GetDouble();
        double hedgeVolumeRatio = ReadCalcVolumeHedgeRatio(root);
        double? spreadBeta = root.TryGetProperty("spreadBeta", out var betaEl) && betaEl.ValueKind == JsonValueKind.Number
            ? betaEl.GetDouble()
            : null;

        // volumeA is checked only after every required field has been read, so a missing field
        // throws before this check can return an error.
        if (volumeA <= 0)
            return Error("volumeA must be positive.");

        PairVolumeCalc calc = CalcPairVolumeB(
            session, symbolA, symbolB, volumeA, hedgeVolumeRatio, spreadBeta);

        // beta and hedge_volume_ratio both carry the same ratio read from the request. The tick_ok
        // flags are true when symbol info was found for that leg.
        return Ok(new
        {
            volume_a = volumeA,
            volume_b = calc.VolumeB,
            beta = hedgeVolumeRatio,
            hedge_volume_ratio = hedgeVolumeRatio,
            spread_beta = spreadBeta,
            dollar_neutral = calc.DollarNeutral,
            tick_ok_a = calc.InfoA is not null,
            tick_ok_b = calc.InfoB is not null,
            resolved_symbol_a = calc.InfoA?.Symbol,
            resolved_symbol_b = calc.InfoB?.Symbol,
            raw_volume_b = calc.RawVolumeB,
            clamped_to_min = calc.ClampedToMin,
            clamped_to_max = calc.ClampedToMax,
            recommended_volume_a = calc.RecommendedVolumeA,
            hedge_balance_pct = calc.HedgeBalancePct,
            spread_sensitivity_pct = calc.SpreadSensitivityPct,
            symbol_a = SymbolTradeInfoDto(calc.InfoA),
            symbol_b = SymbolTradeInfoDto(calc.InfoB),
        });
    }

    /// <summary>
    /// Keys are tried in order, and the first positive, finite numeric value wins. For example,
    /// {"hedge_volume_ratio": 0, "beta": 1.3} gives 1.3. When no key qualifies the result is 1.0.
    /// </summary>
    private static double ReadCalcVolumeHedgeRatio(JsonElement root)
    {
        foreach (string key in new[] { "hedgeVolumeRatio", "hedge_volume_ratio", "beta" })
        {
            if (!root.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Number)
                continue;
            double v = el.GetDouble();
            if (v > 0 && double.IsFinite(v))
                return v;
        }

        return 1.0;
    }

    /// <summary>
    /// Returns null for a missing symbol. The three dollar-per-lot figures are rounded to four
    /// decimals and every other field is passed through unchanged.
    /// </summary>
    private static object? SymbolTradeInfoDto(SymbolTradeInfo? info) =>
        info is null
            ? null
            : new
            {
                symbol = info.Symbol,
                tick_value = info.TickValue,
                tick_size = info.TickSize,
                dollar_per_lot = Math.Round(info.DollarPerLot, 4),
                dpl_tick = info.DplTick is null ? null : (double?)Math.Round(info.DplTick.Value, 4),
                dpl_contract = info.DplContract is null ? null : (double?)Math.Round(info.DplContract.Value, 4),
                dpl_source = info.DplSource,
                tick_contract_mismatch = info.TickContractMismatch,
                volume_step = info.VolumeStep,
                volume_min = info.VolumeMin,
                contract_size = info.ContractSize,
                tick_source = info.TickSource,
            };

    /// <summary>
    /// 配对对冲 B 腿手数：Vol_B = Vol_A × DPL(A)/DPL(B) × HVR，按步长取整并限制上下限。
    /// </summary>
    private static PairVolumeCalc CalcPairVolumeB(
        SessionHandle session,
        string symbolA,
        string symbolB,
        double volumeA,
        double hedgeVolumeRatio,
        double? spreadBeta)
    {
        SymbolTradeInfo? infoA = GetSymbolTradeInfo(session, symbolA);
        SymbolTradeInfo? infoB = GetSymbolTradeInfo(session, symbolB);

        double hvr = hedgeVolumeRatio > 0 && double.IsFinite(hedgeVolumeRatio)
            ? hedgeVolumeRatio
            : 1.0;

        // B's minimum volume falls back to 0.01 when the info is missing or its minimum is not
        // positive.
        double bMin = infoB is not null && infoB.VolumeMin > 0 ? infoB.VolumeMin : 0.01;

        if (infoA is null || infoB is null || infoA.DollarPerLot <= 0 || infoB.DollarPerLot <= 0)
        {
            // Without usable dollar-per-lot values, leg B is simply Vol_A × HVR rounded to two
            // decimals and raised to the minimum. For example, 0.1 × 1.5 gives 0.15, not aligned
            // to any volume step.
            double fallback = Math.Max(bMin, Math.Round(volumeA * hvr, 2));
            Console.Error.WriteLine(
                $"[calc_volume] tick missing {symbolA}/{symbolB} infoA={infoA is not null} infoB={infoB is not null} " +
                $"resolvedA={infoA?.Symbol ?? "-"} resolvedB={infoB?.Symbol ?? "-"}");
            return new PairVolumeCalc(
                VolumeB: fallback,
                DollarNeutral: false,
                RawVolumeB: fallback,
                ClampedToMin: false,
                ClampedToMax: false,
                RecommendedVolumeA: null,
                HedgeBalancePct: 0.0,
                SpreadSensitivityPct: null,
                InfoA: infoA,
                InfoB: infoB);
        }

        // Python: dpl_ratio = dpl_a / dpl_b → dpl_b = dpl_a / ratio, Vol_B = V_A × ratio × HVR
        double dplRatio = infoA.DollarPerLot / infoB.DollarPerLot;
        // For example, DPL(A) = 10 and DPL(B) = 5 give a ratio of 2, so Vol_A = 0.5 with HVR = 1
        // gives a raw Vol_B of 1.0.
        bool forexPair = IsForexSymbol(symbolA) && IsForexSymbol(symbolB);
        double rawVolumeB = volumeA * dplRatio * hvr;

        // Spreads price *differences* — never ratio same-class untradeable rates (GBPUSD vs EURCAD)
        if (forexPair && rawVolumeB > volumeA * 3 && dplRatio > 5)
        {
            // The guard fires only when both symbols are forex, the raw volume exceeds three times
            // Vol_A and the ratio exceeds 5. For example, a ratio of 8 with Vol_A = 1 gives 8,
            // which is reset to Vol_A × HVR = 1.
            Console.Error.WriteLine(
                $"[calc_volume] forex DPL ratio suspicious {dplRatio:F2} for {symbolA}/{symbolB}, fallback to Vol_A×HVR");
            rawVolumeB = volumeA * hvr;
        }

        double vStep = infoB.VolumeStep > 0 ? infoB.VolumeStep : 0.01;
        // When the minimum is not positive, the volume step stands in as the smallest allowed
        // volume.
        double bMinFinal = infoB.VolumeMin > 0 ? infoB.VolumeMin : vStep;

        // A pair counts as cross-class when it is not forex-to-forex and the dollar-per-lot values
        // differ by a factor of 10 or more in either direction. Such pairs skip the
        // five-times-Vol_A cap.
        bool crossClass = !forexPair && (dplRatio >= 10 || dplRatio <= 0.1);
        double oppMin = Math.Max(bMinFinal, rawVolumeB > 0 ? rawVolumeB * 2 : bMinFinal);
        double volumeMaxEq = Math.Max(bMinFinal, volumeA * 5.0);
        // The upper clamp is at least twice the raw volume. For a pair that is not cross-class it
        // is also held to five times Vol_A: with Vol_A = 1 and raw = 8 the cap is min(16, 5) = 5,
        // so B is clamped to 5.
        double volumeMaxOpp = crossClass
            ? oppMin
            : Math.Min(oppMin, volumeMaxEq);
        double volumeMax = crossClass
            ? Math.Max(bMinFinal, Math.Max(volumeA * 100.0, rawVolumeB * 2.5))
            : Math.Max(bMinFinal, volumeA * 100.0);
        // The overall limit of at least 100 × Vol_A bounds the clamp in both branches.
        if (volumeMaxOpp > volumeMax)
            volumeMaxOpp = volumeMax;

        double qty = RoundVolumeToStep(rawVolumeB, vStep);
        bool clampedMin = false;
        bool clampedMax = false;
        double volumeB = qty;

        // The 1e-9 tolerance keeps step rounding noise from triggering either clamp.
        if (qty < bMinFinal - 1e-9)
        {
            volumeB = bMinFinal;
            clampedMin = true;
        }
        else if (qty > volumeMaxOpp + 1e-9)
        {
            volumeB = RoundVolumeToStep(volumeMaxOpp, vStep);
            clampedMax = true;
        }

        double? recommendedVolumeA = null;
        double vStepA = infoA.VolumeStep > 0 ? infoA.VolumeStep : 0.01;
        // When B is raised to its minimum, this computes the A volume that the minimum B would
        // balance at this ratio. The result is floored to A's step and never exceeds the requested
        // Vol_A.
        if (clampedMin && infoA.DollarPerLot > 0 && hvr > 0)
        {
            double vA = bMinFinal * infoB.DollarPerLot / (infoA.DollarPerLot * hvr);
            recommendedVolumeA = FloorVolumeToStep(vA, vStepA);
            if (recommendedVolumeA > volumeA)
                recommendedVolumeA = FloorVolumeToStep(volumeA, vStepA);
        }
        else if (clampedMax && infoA.DollarPerLot > 0 && hvr > 0)
        {
            // Same calculation as above, using the clamped B volume, so that A can be reduced to
            // match the capped leg B.
            double vA = volumeB * infoB.DollarPerLot / (infoA.DollarPerLot * hvr);
            recommendedVolumeA = FloorVolumeToStep(vA, vStepA);
            if (recommendedVolumeA > volumeA)
                recommendedVolumeA = FloorVolumeToStep(volumeA, vStepA);
        }

        // Python calculate_hedge_balance(): V_A × DPL_A vs V_B × DPL_B（双边美元暴露比）
        double libA = volumeA * infoA.DollarPerLot;
        // Balance is the smaller dollar exposure as a percentage of the larger. For example, 1 ×
        // 10 against 0.8 × 10 gives 80%, and a zero exposure on either side gives 0.
        double libB = volumeB * infoB.DollarPerLot;
        double hedgeBalancePct = libA > 0 && libB > 0
            ? 100.0 * Math.Min(libA, libB) / Math.Max(libA, libB)
            : 0.0;

        double? spreadSensitivityPct = null;
        if (spreadBeta is > 0 && double.IsFinite(spreadBeta.Value))
        {
            double sb = spreadBeta.Value;
            double posA = libA;
            // Leg B's exposure is divided by spreadBeta before the comparison. For example, libA =
            // 10, libB = 20 and spreadBeta = 2 give 100%.
            double posB = volumeB * infoB.DollarPerLot / sb;
            spreadSensitivityPct = posA > 0 && posB > 0
                ? 100.0 * Math.Min(posA, posB) / Math.Max(posA, posB)
                : 0.0;
        }

        // The returned B volume is rounded to two decimals after step rounding, and a sensitivity
        // of 0 is reported as null.
        double rounded = Math.Round(volumeB, 2);
        return new PairVolumeCalc(
            VolumeB: rounded,
            DollarNeutral: true,
            RawVolumeB: Math.Round(rawVolumeB, 6),
            ClampedToMin: clampedMin,
            ClampedToMax: clampedMax,
            RecommendedVolumeA: recommendedVolumeA,
            HedgeBalancePct: Math.Round(hedgeBalancePct, 1),
            SpreadSensitivityPct: spreadSensitivityPct is > 0
                ? Math.Round(spreadSensitivityPct.Value, 1)
                : null,
            InfoA: infoA,
            InfoB: infoB);
    }
}
