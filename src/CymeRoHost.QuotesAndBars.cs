/*
 * Serves quote and history requests for one account session, choosing a path by the session's
 * Platform value. For "MT4" sessions, symbols go through Mt4ResolvedCandidates, and quotes are
 * looked up by an account-plus-name key before being read from the terminal. For other sessions,
 * Mt5ResolveSymbol picks a name, GetQuote is called by reflection with a timeout, there is a short
 * retry, and an open-position price is used as a last resort. History fetches try several name
 * variants, trim to the requested count, and poll again while a download is still growing.
 * Resolved names are remembered per api object through SymbolResolver, and "Subscribe" is invoked
 * before every read.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

#pragma warning disable IDE0060, IDE0079, CS0618

internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Requires accountId; GetProperty throws if it is absent. The response's ts comes from the
    /// terminal's server time, not the local clock.
    /// </summary>
    private object GetSymbolQuote(JsonElement root)
    {
        var aid = root.GetProperty("accountId").GetString()!;
        var s = Session(aid);
        var raw = root.GetProperty("symbol").GetString()?.Trim();
        // A blank or whitespace symbol, after trimming, is rejected before any terminal call.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Error("symbol is required.");
        }

        if (s.Platform == "MT4")
        {
            var resolved = ResolveMt4TradeSymbol(s.Api, raw);
            // The key combines the account with the resolved name, so raw aliases that resolve to
            // the same name share one entry while different accounts never do.
            var cacheKey = aid + ":" + resolved;
            if (TryMt4QuoteCache(cacheKey, out var cbB, out var cbA))
            {
                var ts = ReadServerTime(s.Api);
                return Ok(new { symbol = raw, resolved, bid = cbB, ask = cbA, mid = (cbB + cbA) / 2.0, ts = WallClockUnixSeconds(ts) });
            }
            // On a key miss the terminal is read, and the result is stored at the next step so
            // later requests hit the lookup above.
            if (!TryMt4QuoteRead(s.Api, resolved, out var b, out var a, fast: true))
            {
                return Error("quote unavailable for " + raw);
            }
            SetMt4QuoteCache(cacheKey, b, a);
            var mid = (b + a) / 2.0;
            var t = ReadServerTime(s.Api);
            return Ok(new { symbol = raw, resolved, bid = b, ask = a, mid, ts = WallClockUnixSeconds(t) });
        }

        // Only non-MT4 sessions reach this point, so the mid may be an open-position price when no
        // live quote arrives.
        if (!TrySymbolQuoteMid(s, raw, out var bid, out var ask, out var mid5, out var resolved5))
        {
            Console.Error.WriteLine("[get_symbol_quote] MT5 FAIL " + raw);
            return Error("quote unavailable for " + raw);
        }

        Console.Error.WriteLine($"[get_symbol_quote] MT5 OK {raw}=>{resolved5} mid={mid5}");
        var t5 = ReadServerTime(s.Api);
        return Ok(new { symbol = raw, resolved = resolved5, bid, ask, mid = mid5, ts = WallClockUnixSeconds(t5) });
    }

    /// <summary>
    /// Batch form of GetSymbolQuote. Symbols that fail are left out of the result rather than
    /// failing the whole request.
    /// </summary>
    private object GetSymbolQuotes(JsonElement root)
    {
        var aid = root.GetProperty("accountId").GetString()!;
        var s = Session(aid);
        var symbols = new List<string>();
        if (root.TryGetProperty("symbols", out var listEl) && listEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in listEl.EnumerateArray())
            {
                var sym = item.GetString()?.Trim();
                // Only the first 24 non-blank entries are kept and the rest are ignored silently;
                // with 30 symbols sent, only the first 24 are quoted.
                if (!string.IsNullOrWhiteSpace(sym) && symbols.Count < 24)
                {
                    symbols.Add(sym);
                }
            }
        }

        // Covers a missing property, a non-array value, and a list whose entries are all blank.
        if (symbols.Count == 0)
        {
            return Error("symbols is required.");
        }

        var quotes = new List<object>();
        // Server time is read once, on the first successful quote, and that single timestamp is
        // shared by the whole batch.
        DateTime? serverTime = null;
        foreach (var raw in symbols)
        {
            try
            {
                if (s.Platform == "MT4")
                {
                    var resolved = ResolveMt4TradeSymbol(s.Api, raw);
                    var cacheKey = aid + ":" + resolved;
                    if (!TryMt4QuoteCache(cacheKey, out var b, out var a))
                    {
                        if (!TryMt4QuoteRead(s.Api, resolved, out b, out a, fast: true))
                        {
                            // A symbol with no quote is skipped, so the quotes list can be shorter
                            // than the request.
                            continue;
                        }
                        SetMt4QuoteCache(cacheKey, b, a);
                    }
                    serverTime ??= ReadServerTime(s.Api);
                    quotes.Add(new { symbol = raw, resolved, bid = b, ask = a, mid = (b + a) / 2.0 });
                }
                else
                {
                    // Uses the default retry and position fallback, so each failing symbol costs
                    // its full wait before the loop moves on.
                    if (TrySymbolQuoteMid(s, raw, out var bid, out var ask, out var mid, out var resolved))
                    {
                        serverTime ??= ReadServerTime(s.Api);
                        quotes.Add(new { symbol = raw, resolved, bid, ask, mid });
                    }
                }
            }
            catch
            {
                // skip symbol
            }
        }

        // If no symbol succeeded, the server time was never read and the local UTC clock is used
        // instead.
        var tUnix = WallClockUnixSeconds(serverTime ?? DateTime.UtcNow);
        return Ok(new { quotes, ts = tUnix });
    }

    /// <summary>
    /// Both legs go through TrySymbolQuoteMid whatever the platform, and the first leg that fails
    /// aborts the request with an error.
    /// </summary>
    private object GetPairQuotes(JsonElement root)
    {
        var aid = root.GetProperty("accountId").GetString()!;
        var s = Session(aid);
        // A missing symbolA or symbolB property throws from GetProperty; only blank values reach
        // the error below.
        var symA = root.GetProperty("symbolA").GetString()?.Trim();
        var symB = root.GetProperty("symbolB").GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(symA) || string.IsNullOrWhiteSpace(symB))
        {
            return Error("symbolA and symbolB are required.");
        }

        if (!TrySymbolQuoteMid(s, symA, out var bidA, out var askA, out var midA, out var resolvedA))
        {
            return Error("quote unavailable for " + symA);
        }

        if (!TrySymbolQuoteMid(s, symB, out var bidB, out var askB, out var midB, out var resolvedB))
        {
            return Error("quote unavailable for " + symB);
        }

        // Unlike the single and batch handlers, the timestamp here is the local UTC clock rather
        // than server time.
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Ok(new
        {
            symbolA = symA,
            resolvedA,
            bidA,
            askA,
            midA,
            symbolB = symB,
            resolvedB,
            bidB,
            askB,
            midB,
            ts = t
        });
    }
    /// <summary>
    /// Returns bid, ask and mid together with the name actually queried. All outputs are zeroed
    /// first, so a false result leaves 0 prices and resolved equal to the input or the resolved
    /// name.
    /// </summary>
    private static bool TrySymbolQuoteMid(SessionHandle session, string symbol, out double bid, out double ask, out double mid, out string resolved,
        bool retry = true, bool allowPositionFallback = true)
    {
        bid = ask = mid = 0;
        resolved = symbol;
        // MT4 makes one read with no retry and no position fallback.
        if (session.Platform == "MT4")
        {
            resolved = ResolveMt4TradeSymbol(session.Api, symbol);
            if (TryMt4QuoteRead(session.Api, resolved, out bid, out ask, fast: true))
            {
                mid = (bid + ask) / 2.0;
                return true;
            }
            return false;
        }

        // When the resolver returns null, the raw name is queried as given.
        resolved = Mt5ResolveSymbol(session.Api, symbol) ?? symbol;
        TryInvoke(session.Api, "Subscribe", resolved);
        // The first attempt passes 350 ms as a wait when retry is on. The second attempt
        // passes 0, which makes TryMt5InvokeGetQuote use the one-argument GetQuote overload.
        var waitMs = retry ? 350 : 0;
        if (TryMt5InvokeGetQuote(session.Api, resolved, waitMs, out bid, out ask) ||
            TryMt5InvokeGetQuote(session.Api, resolved, 0, out bid, out ask))
        {
            mid = (bid + ask) / 2.0;
            return true;
        }

        if (retry)
        {
            // Pauses 40 ms, resubscribes, then makes one more call with a 450 ms timeout before
            // falling back to positions.
            Thread.Sleep(40);
            TryInvoke(session.Api, "Subscribe", resolved);
            if (TryMt5InvokeGetQuote(session.Api, resolved, 450, out bid, out ask))
            {
                mid = (bid + ask) / 2.0;
                return true;
            }
        }

        // The fallback sets bid, ask and mid to the same position price, so the reported spread is
        // zero.
        if (allowPositionFallback && TryMt5OpenedSymbolMid(session.Api, resolved, out var posMid) && posMid > 0)
        {
            bid = ask = mid = posMid;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same two-step call as in TrySymbolQuoteMid, without the subscribe, the retry or the position
    /// fallback.
    /// </summary>
    private static bool TryMt5GetQuoteBidAsk(object api, string symbol, out double bid, out double ask)
    {
        if (TryMt5InvokeGetQuote(api, symbol, 350, out bid, out ask))
        {
            return true;
        }
        return TryMt5InvokeGetQuote(api, symbol, 0, out bid, out ask);
    }

    /// <summary>
    /// Finds the GetQuote overloads by reflection on every call. If several overloads match a
    /// shape, the last one listed wins.
    /// </summary>
    private static bool TryMt5InvokeGetQuote(object api, string symbol, int msTimeout, out double bid, out double ask)
    {
        bid = ask = 0;
        try
        {
            object? quote = null;
            MethodInfo? oneArg = null;
            MethodInfo? withTimeout = null;
            foreach (var method in api.GetType().GetMethods())
            {
                if (method.Name != "GetQuote")
                {
                    continue;
                }
                var parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                {
                    oneArg = method;
                }
                else if (parameters.Length >= 2 && parameters[0].ParameterType == typeof(string) &&
                         parameters[1].ParameterType == typeof(int))
                {
                    withTimeout = method;
                }
            }

            // The timed overload is used only for a positive timeout. Extra trailing parameters
            // are filled by BuildGetQuoteArgs.
            if (msTimeout > 0 && withTimeout != null)
            {
                var args = withTimeout.GetParameters().Length == 2
                    ? new object[] { symbol, msTimeout }
                    : BuildGetQuoteArgs(withTimeout, symbol, msTimeout);
                quote = withTimeout.Invoke(api, args);
            }

            // Reached with timeout 0, when no timed overload exists, or when the timed call
            // returned null.
            if (quote == null && oneArg != null)
            {
                quote = oneArg.Invoke(api, new object[] { symbol });
            }

            if (quote == null)
            {
                return false;
            }

            // A missing Bid or Ask member reads as 0. A value Convert cannot turn into a double
            // throws, and the catch below handles it.
            bid = Convert.ToDouble(GetMemberValue(quote, "Bid") ?? 0.0);
            ask = Convert.ToDouble(GetMemberValue(quote, "Ask") ?? 0.0);
            // Both sides must be positive, so a one-sided quote counts as unavailable.
            return bid > 0 && ask > 0;
        }
        catch (Exception ex)
        {
            // A reflective Invoke wraps the target's exception, so the inner message is logged
            // when there is one.
            Console.Error.WriteLine($"[get_symbol_quote] GetQuote({symbol},{msTimeout}) err={ex.InnerException?.Message ?? ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Callers pass only methods with at least two parameters. Positions from 2 onward get their
    /// declared default, or Type.Missing when none is declared.
    /// </summary>
    private static object[] BuildGetQuoteArgs(MethodInfo method, string symbol, int msTimeout)
    {
        var parms = method.GetParameters();
        var args = new object[parms.Length];
        args[0] = symbol;
        args[1] = msTimeout;
        for (var i = 2; i < parms.Length; i++)
        {
            args[i] = parms[i].HasDefaultValue ? parms[i].DefaultValue : Type.Missing;
        }

        return args;
    }

    /// <summary>
    /// Symmetric, case-sensitive match between an open-order symbol and a requested one. EURUSD
    /// matches EURUSD.r, EURUSD#x and EURUSDPRO. The suffix rule needs a base of at least 6
    /// characters, so GOLDM does not match GOLD.
    /// </summary>
    private static bool SameOpenSymbol(string have, string want)
    {
        if (string.IsNullOrEmpty(have) || string.IsNullOrEmpty(want))
        {
            return false;
        }

        if (string.Equals(have, want, StringComparison.Ordinal))
        {
            return true;
        }

        if (have.StartsWith(want + ".", StringComparison.Ordinal) ||
            have.StartsWith(want + "#", StringComparison.Ordinal))
        {
            return true;
        }

        if (want.StartsWith(have + ".", StringComparison.Ordinal) ||
            want.StartsWith(have + "#", StringComparison.Ordinal))
        {
            return true;
        }

        foreach (var suffix in new[] { "PRO", "RAW", "CASH", "EC", "M", "A" })
        {
            if (have.Length == want.Length + suffix.Length &&
                have.StartsWith(want, StringComparison.Ordinal) &&
                have.EndsWith(suffix, StringComparison.Ordinal) &&
                want.Length >= 6)
            {
                return true;
            }

            if (want.Length == have.Length + suffix.Length &&
                want.StartsWith(have, StringComparison.Ordinal) &&
                want.EndsWith(suffix, StringComparison.Ordinal) &&
                have.Length >= 6)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans the opened orders. The first order whose symbol matches and that has a positive
    /// ClosePrice, or failing that a positive PriceCurrent, supplies the price.
    /// </summary>
    private static bool TryMt5OpenedSymbolMid(object api, string symbol, out double mid)
    {
        mid = 0;
        try
        {
            if (InvokeMt5GetOpenedOrders(api) is not IEnumerable enumerable)
            {
                return false;
            }

            // Both sides are upper-cased, which makes the ordinal comparisons in SameOpenSymbol
            // effectively case-insensitive against the upper-case suffix list.
            var wanted = symbol.Trim().ToUpperInvariant();
            double lastClose = 0;
            foreach (var order in enumerable)
            {
                if (order == null)
                {
                    continue;
                }

                var sym = (Convert.ToString(GetMemberValue(order, "Symbol") ?? "") ?? "").Trim().ToUpperInvariant();
                if (string.IsNullOrEmpty(sym) || !SameOpenSymbol(sym, wanted))
                {
                    continue;
                }

                foreach (var field in new[] { "ClosePrice", "PriceCurrent" })
                {
                    var px = Convert.ToDouble(GetMemberValue(order, field) ?? 0.0);
                    if (px > 0)
                    {
                        lastClose = px;
                        break;
                    }
                }

                // The scan stops at the first matching order that has a price, and later orders
                // are ignored.
                if (lastClose > 0)
                {
                    break;
                }
            }

            if (lastClose <= 0)
            {
                return false;
            }

            mid = lastClose;
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Returns the bars, the name shown to the client, log lines for the client, and an error text.
    /// The error is also set when some bars came back but fewer than minBars.
    /// </summary>
    private static (BarSeries series, string resolved, List<string> log, string? error) FetchOneSymbol(
        SessionHandle session, string raw, string timeframe, int count, int minBars, int timeoutMs)
    {
        var log = new List<string> { "Bridge: 正在拉取 " + raw + " …" };
        Console.Error.WriteLine($"[get_rate_one] fetching {raw} ({timeframe}, {count}, min={minBars}, timeout={timeoutMs}ms)");
        try
        {
            if (session.Platform == "MT4")
            {
                var quoteClient = session.Api;
                var lastResolved = raw;
                var bars = new BarSeries();
                // Tries at most 4 names and stops at the first that yields minBars. When none
                // does, the series kept is the one from the last name tried.
                foreach (var resolved in Mt4ResolvedCandidates(quoteClient, raw).Take(4))
                {
                    lastResolved = resolved;
                    bars = Mt4FetchBarsExact(quoteClient, resolved, timeframe, count);
                    if (bars.Closes.Count >= minBars)
                    {
                        break;
                    }
                }

                // Trailing dots are removed from the name that is shown and returned.
                var resolvedShown = lastResolved.Trim().TrimEnd('.');
                if (bars.Closes.Count >= minBars)
                {
                    bars = TrimBarSeries(bars, count, timeframe);
                    log.Add($"Bridge: ✓ {resolvedShown} → {bars.Closes.Count} 根 K 线");
                    Console.Error.WriteLine($"[get_rate_one] {raw} => OK {bars.Closes.Count} bars, resolved={resolvedShown}");
                    return (bars, resolvedShown, log, null);
                }

                // Partial result: the bars are returned trimmed, and an error text is set as well.
                if (bars.Closes.Count > 0)
                {
                    bars = TrimBarSeries(bars, count, timeframe);
                    var partialErr = $"{raw} 仅 {bars.Closes.Count} 根（少于 {minBars}）";
                    log.Add("Bridge: ~ " + partialErr);
                    Console.Error.WriteLine($"[get_rate_one] {raw} => PARTIAL {bars.Closes.Count} bars, resolved={resolvedShown}");
                    return (bars, resolvedShown, log, partialErr);
                }

                {
                    // No bars from any name tried.
                    var err = $"{raw} (仅 {bars.Closes.Count} 根, 已试 {resolvedShown})";
                    log.Add("Bridge: ✗ " + err);
                    Console.Error.WriteLine($"[get_rate_one] {raw} => {bars.Closes.Count} bars, resolved={resolvedShown}, err={err}");
                    return (bars, resolvedShown, log, err);
                }
            }

            var api = session.Api;
            var mt5Resolved = Mt5ResolveSymbol(api, raw) ?? raw;
            // Clamps timeoutMs into 3000–21000 ms. For example, 60000 becomes 21 s and 500 becomes
            // 3 s.
            var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(Math.Max(3000, Math.Min(timeoutMs, 21000)));
            var mt5Bars = TrimBarSeries(Mt5FetchBars(api, mt5Resolved, timeframe, count, deadline) ?? new BarSeries(), count, timeframe);

            // Polling runs only for requests of 100 bars or more that returned some bars, but
            // fewer than Math.Min(80, count).
            if (count >= 100 && mt5Bars.Closes.Count > 0 && mt5Bars.Closes.Count < Math.Min(80, count))
            {
                var pollDeadline = deadline;
                var retries = 0;
                var stall = 0;
                var lastCount = mt5Bars.Closes.Count;
                void LogFinal()
                {
                    Console.Error.WriteLine($"[get_rate_one] MT5 history final: {lastCount}/{count} bars after {retries} polls");
                }

                // Stops after 6 polls, when count is reached, after two polls in a row without
                // growth, or at the deadline. For example, counts 120, 180, 180, 180 end after the
                // third poll.
                while (retries < 6 && mt5Bars.Closes.Count < count && stall < 2)
                {
                    if (DateTime.UtcNow >= pollDeadline)
                    {
                        break;
                    }

                    Thread.Sleep(400);
                    retries++;
                    // Reuses the first deadline, so polling never goes past the original time
                    // budget.
                    var after = TrimBarSeries(Mt5FetchBars(api, mt5Resolved, timeframe, count, pollDeadline) ?? new BarSeries(), count, timeframe);
                    // Only a longer result replaces the kept one; a shorter refetch is discarded.
                    if (after.Closes.Count > mt5Bars.Closes.Count)
                    {
                        mt5Bars = after;
                        stall = 0;
                    }
                    else
                    {
                        stall++;
                    }

                    Console.Error.WriteLine($"[get_rate_one] MT5 history poll #{retries}: {mt5Bars.Closes.Count}/{count} bars");
                    lastCount = mt5Bars.Closes.Count;
                }

                LogFinal();
            }

            // Unlike MT4, there is no partial branch here: fewer than minBars is an error even
            // when some bars are returned.
            if (mt5Bars.Closes.Count >= minBars)
            {
                log.Add($"Bridge: ✓ {mt5Resolved} → {mt5Bars.Closes.Count} 根 K 线");
                Console.Error.WriteLine($"[get_rate_one] {raw} => OK {mt5Bars.Closes.Count} bars, resolved={mt5Resolved}");
                return (mt5Bars, mt5Resolved, log, null);
            }

            var mt5Err = $"{raw} (仅 {mt5Bars.Closes.Count} 根 K 线)";
            log.Add("Bridge: ✗ " + mt5Err);
            Console.Error.WriteLine($"[get_rate_one] {raw} => {mt5Bars.Closes.Count} bars, resolved={mt5Resolved}, err={mt5Err}");
            return (mt5Bars, mt5Resolved, log, mt5Err);
        }
        catch (Exception ex)
        {
            // Any exception yields an empty series, with the raw name reported as the resolved
            // one.
            var fe = raw + " (" + FriendlyError(ex) + ")";
            log.Add("Bridge: ✗ " + fe);
            Console.Error.WriteLine("[get_rate_one] " + raw + " => error: " + fe);
            return (new BarSeries(), raw, log, fe);
        }
    }


    /// <summary>
    /// Fetches bars older than anchor. There is no minimum, and an empty series comes back with a
    /// null error; only exceptions set the error. Both fetchers cut at the anchor before keeping
    /// the newest count bars: MT4 downloads reach past the anchor, and MT5 pages whole days from
    /// it, so later bars would otherwise crowd out the older ones asked for.
    /// </summary>
    private static (BarSeries series, string resolved, string? error) FetchOneSymbolBefore(
        SessionHandle session, string raw, string timeframe, int count, DateTime anchor)
    {
        try
        {
            if (session.Platform == "MT4")
            {
                var quoteClient = session.Api;
                var lastResolved = raw;
                var bars = new BarSeries();
                // At most 3 names, stopping at the first that yields any bars at all.
                foreach (var resolved in Mt4ResolvedCandidates(quoteClient, raw).Take(3))
                {
                    lastResolved = resolved;
                    bars = Mt4FetchBarsExactBefore(quoteClient, resolved, timeframe, count, anchor);
                    if (bars.Closes.Count > 0)
                    {
                        break;
                    }
                }

                var resolvedShown = lastResolved.Trim().TrimEnd('.');
                return (bars, resolvedShown, null);
            }

            var api = session.Api;
            var mt5Resolved = Mt5ResolveSymbol(api, raw) ?? raw;
            var mt5Bars = Mt5FetchBarsBefore(api, mt5Resolved, timeframe, count, anchor);
            return (mt5Bars, mt5Resolved, null);
        }
        catch (Exception ex)
        {
            var err = raw + " (" + FriendlyError(ex) + ")";
            Console.Error.WriteLine("[get_rate_before] " + raw + " => error: " + err);
            return (new BarSeries(), raw, err);
        }
    }

    /// <summary>
    /// Expects Times in ascending order and keeps the leading run with time before the anchor. The
    /// anchor's Kind is set to UTC without converting it. For times 100, 200, 300 and anchor 250,
    /// the first two bars are kept. If every bar is earlier, the same instance is returned.
    /// </summary>
    private static BarSeries FilterBarsBefore(BarSeries bars, DateTime anchor)
    {
        var anchorUnix = new DateTimeOffset(DateTime.SpecifyKind(anchor, DateTimeKind.Utc)).ToUnixTimeSeconds();
        var end = 0;
        while (end < bars.Times.Count && bars.Times[end] < anchorUnix)
        {
            end++;
        }
        if (end >= bars.Times.Count)
        {
            return bars;
        }
        return new BarSeries
        {
            Opens = bars.Opens.Take(end).ToList(),
            Highs = bars.Highs.Take(end).ToList(),
            Lows = bars.Lows.Take(end).ToList(),
            Closes = bars.Closes.Take(end).ToList(),
            Times = bars.Times.Take(end).ToList()
        };
    }

    /// <summary>
    /// Calls two download routes in order, merging their bars and removing duplicates by bar time.
    /// </summary>
    private static BarSeries Mt4FetchBarsExactBefore(object quoteClient, string symbol, string timeframe, int count, DateTime anchor)
    {
        TryInvoke(quoteClient, "Subscribe", symbol);
        var aggregate = new List<object>();
        var seen = new HashSet<long>();
        foreach (var step in new[]
        {
            ("download-direct", new Func<List<object>>(() => Mt4DownloadDirectBars(quoteClient, symbol, timeframe, count, anchor))),
            ("request-history", new Func<List<object>>(() => Mt4RequestHistorySyncBars(quoteClient, symbol, timeframe, count, anchor)))
        })
        {
            var chunk = InvokeWithTimeoutBars(step.Item2, 0);
            Console.Error.WriteLine($"[get_rate_before] {symbol} via {step.Item1} => {chunk.Count} raw bars");
            foreach (var bar in chunk)
            {
                var t = BarTime(bar);
                // A bar with no readable time is keyed by its object identity, so such bars are
                // never merged with each other.
                var key = t?.Ticks ?? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(bar);
                if (seen.Add(key))
                {
                    aggregate.Add(bar);
                }
            }
            // Once 30 distinct bars are collected, whatever count was asked for, the second route
            // is skipped.
            if (aggregate.Count >= 30)
            {
                break;
            }
        }

        return TrimBarSeries(FilterBarsBefore(ExtractOhlc(aggregate, int.MaxValue, timeframe), anchor), count, timeframe);
    }

    /// <summary>
    /// Uses a fixed 18-second budget, with paging starting at the anchor.
    /// </summary>
    private static BarSeries Mt5FetchBarsBefore(object api, string symbol, string timeframe, int count, DateTime anchor)
    {
        TryInvoke(api, "Subscribe", symbol);
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(18);
        var chunk = Mt5PageHistory(api, symbol, timeframe, count, anchor, deadline);
        return TrimBarSeries(FilterBarsBefore(ExtractOhlc(chunk, int.MaxValue, timeframe), anchor), count, timeframe);
    }

    /// <summary>
    /// Resolution order: the snapshot match always wins and is remembered, subscribed and logged
    /// when it changes the mapping. Next comes a previously remembered name, then the first
    /// generated candidate that answers a quote. Otherwise the input is returned unchanged, which
    /// may be untrimmed or null.
    /// </summary>
    private static string? Mt5ResolveSymbol(object api, string symbol)
    {
        var raw = (symbol ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return symbol;
        }
        var prior = SymbolResolver.Cached(api, raw);
        var viaSnap = SymbolResolver.MatchFromSnapshot(api, "MT5", raw, true);
        if (viaSnap != null)
        {
            SymbolResolver.Remember(api, raw, viaSnap);
            TryInvoke(api, "Subscribe", viaSnap);
            if (!string.Equals(prior, viaSnap, StringComparison.Ordinal))
            {
                Console.Error.WriteLine("[symbol-resolver] MT5 " + raw + " -> " + viaSnap);
            }
            return viaSnap;
        }
        if (prior != null)
        {
            return prior;
        }
        // Each probe passes an 800 ms timeout, so a dotless lower-case name can cost six probes
        // before giving up.
        foreach (var candidate in SymbolCandidates(symbol))
        {
            TryInvoke(api, "Subscribe", candidate);
            if (TryMt5InvokeGetQuote(api, candidate, 800, out _, out _))
            {
                SymbolResolver.Remember(api, raw, candidate);
                return candidate;
            }
        }
        return symbol;
    }

    /// <summary>
    /// Takes only the first candidate and subscribes to it. With no candidates, the input comes
    /// back as given.
    /// </summary>
    private static string? Mt4ResolveSymbol(object api, string symbol)
    {
        foreach (var candidate in Mt4ResolvedCandidates(api, symbol).Take(1))
        {
            TryInvoke(api, "Subscribe", candidate);
            return candidate;
        }
        return symbol;
    }

    /// <summary>
    /// Yields lazily in three stages: the snapshot match, then entries in the terminal's Symbols
    /// list, then generated variants that exist in that list. When the list is empty, all variants
    /// are yielded. Duplicates are removed only within the second stage, so the same name can
    /// appear more than once overall.
    /// </summary>
    private static IEnumerable<string> Mt4ResolvedCandidates(object api, string symbol)
    {
        var raw = (symbol ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        // Upper-cased text before the first dot; for "EURUSD.R" this is "EURUSD".
        var baseRaw = raw.Split('.')[0];
        var viaSnap = SymbolResolver.MatchFromSnapshot(api, "MT4", raw, true);
        if (viaSnap != null)
        {
            yield return viaSnap;
        }

        var available = GetMemberValue(api, "Symbols") as string[] ?? Array.Empty<string>();
        if (available.Length > 0)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For example, raw "EURUSD.R" matches the listed "EURUSD+" because the normalized name
            // equals the base.
            foreach (var match in available.Where(s => Mt4SymbolMatches(s, raw) || NormalizeSymbolName(s) == baseRaw))
            {
                if (seen.Add(match))
                {
                    yield return match;
                }
            }
        }

        foreach (var candidate in SymbolCandidates(symbol))
        {
            if (available.Length == 0 ||
                available.Any(a => string.Equals(a, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                yield return candidate;
            }
        }
    }


    /// <summary>
    /// For example, "eurusd.pro" becomes "EURUSD" and "XAUUSD+" becomes "XAUUSD". The dot is split
    /// off before the plus.
    /// </summary>
    internal static string NormalizeSymbolName(string symbol) =>
        symbol.Split('.')[0].Split('+')[0].Trim().ToUpperInvariant();

    /// <summary>
    /// Case-insensitive match: equal to the raw name, equal to its part before the dot, or starting
    /// with that part followed by a dot.
    /// </summary>
    private static bool Mt4SymbolMatches(string available, string raw)
    {
        if (string.Equals(available, raw, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var noSuffix = raw.Split('.')[0];
        if (string.Equals(available, noSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (available.StartsWith(noSuffix + ".", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The input comes first, then its upper-case form when it differs. Dotless names add four
    /// dotted variants; dotted names add the part before the dot. "eurusd" yields six names, and
    /// "EURUSD.pro" yields "EURUSD.pro", "EURUSD.PRO" and "EURUSD".
    /// </summary>
    internal static IEnumerable<string> SymbolCandidates(string symbol)
    {
        var raw = (symbol ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        yield return raw;
        var upper = raw.ToUpperInvariant();
        if (!string.Equals(raw, upper, StringComparison.Ordinal))
        {
            yield return upper;
        }

        if (!raw.Contains('.'))
        {
            yield return upper + ".c";
        }

        if (!raw.Contains('.'))
        {
            yield return upper + ".C";
        }

        if (!raw.Contains('.'))
        {
            yield return upper + ".sc";
        }

        if (!raw.Contains('.'))
        {
            yield return upper + ".SC";
        }

        if (raw.Contains('.'))
        {
            yield return raw.Split('.')[0];
        }
    }

    /// <summary>
    /// The early-exit threshold is count clamped to 2–50: count 1 needs 2 bars and count 200 needs
    /// 50. If no name reaches it, the longest series is returned.
    /// </summary>
    private static List<double> Mt5FetchCloses(object api, string symbol, string timeframe, int count)
    {
        var best = new List<double>();
        var acceptable = Math.Min(50, Math.Max(2, count));
        foreach (var candidate in SymbolCandidates(symbol).Distinct(StringComparer.Ordinal))
        {
            TryInvoke(api, "Subscribe", candidate);
            var series = Mt5FetchBarsResolved(api, candidate, timeframe, count).Closes;
            if (series.Count > best.Count)
            {
                best = series;
            }

            if (series.Count >= acceptable)
            {
                return series;
            }
        }

        return best;
    }

    /// <summary>
    /// The full count (at least 2) is needed to stop early; otherwise the longest series wins. The
    /// deadline is checked only between names.
    /// </summary>
    private static BarSeries Mt5FetchBars(object api, string symbol, string timeframe, int count, DateTime? deadlineUtc = null)
    {
        var best = new BarSeries();
        var acceptable = Math.Max(2, count);
        foreach (var candidate in SymbolCandidates(symbol).Distinct(StringComparer.Ordinal))
        {
            if (deadlineUtc.HasValue && DateTime.UtcNow >= deadlineUtc.Value)
            {
                break;
            }

            TryInvoke(api, "Subscribe", candidate);
            var series = Mt5FetchBarsResolved(api, candidate, timeframe, count, deadlineUtc);
            if (series.Closes.Count > best.Closes.Count)
            {
                best = series;
            }

            if (series.Closes.Count >= acceptable)
            {
                return series;
            }
        }

        return best;
    }

    /// <summary>
    /// Pages back from the terminal's server time, with a default 18-second budget when no deadline
    /// is given.
    /// </summary>
    private static BarSeries Mt5FetchBarsResolved(object api, string symbol, string timeframe, int count, DateTime? deadlineUtc = null)
    {
        TryInvoke(api, "Subscribe", symbol);
        var serverTime = GetMt5ServerTime(api);
        var chunk = Mt5PageHistory(api, symbol, timeframe, count, serverTime, deadlineUtc ?? DateTime.UtcNow.AddSeconds(18));
        return ExtractOhlc(chunk, count, timeframe);
    }
}
