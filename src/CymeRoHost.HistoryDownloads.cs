/*
 * Fetches candle history and live bid/ask quotes from two terminal client objects whose types are
 * known only at run time. It finds methods, events and properties by name through reflection and
 * picks overloads by parameter count. The Mt5 paths page backwards through month downloads until a
 * deadline passes or the requested count is reached. The Mt4 paths try a direct download, then a
 * request answered by an event, then month downloads, merging the bars and dropping any whose
 * timestamp was already seen. Event-based downloads attach a handler that fills a
 * QuoteHistoryWaiter, block on it with a timeout and always detach the handler in finally.
 * Failures are swallowed or logged to stderr and become empty lists, so callers check counts
 * rather than catch exceptions.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;


internal sealed partial class CymeRoHost
{
    // Last MT4 quotes keyed by account:symbol, with the time they were read (TickCount64).
    private static readonly ConcurrentDictionary<string, (double Bid, double Ask, long Tick)> _mt4QuoteCache = new();

    // MT5: stronicowane historiczne pobranie (server-time bars)
    private static List<object> Mt5PageHistory(
        object api, string symbol, string timeframe, int count, DateTime to, DateTime deadlineUtc)
    {
        // The bar size in minutes sets the page budget: weekly and above get 24 pages, daily 20,
        // hourly 12 and anything shorter 8, so an H1 request stops after 12 downloads even if
        // count is not reached.
        var tfMinutes = TimeframeToMinutes(timeframe);
        var maxPages = tfMinutes >= 10080 ? 24 : tfMinutes >= 1440 ? 20 : tfMinutes >= 60 ? 12 : 8;
        var collected = new List<object>();
        // Holds the timestamps, in ticks, of bars already accepted, so overlapping pages cannot
        // add the same bar twice.
        var seen = new HashSet<long>();
        // Oldest bar time accepted so far; it stays null until the first page contributes a bar.
        DateTime? oldest = null;
        for (var page = 0; page < maxPages && collected.Count < count; page++)
        {
            // Milliseconds left before deadlineUtc; with under 900 ms left, no further page is
            // started and whatever was collected is returned.
            var remaining = (int)(deadlineUtc - DateTime.UtcNow).TotalMilliseconds;
            if (remaining < 900)
            {
                Console.Error.WriteLine($"[get_rate_one] MT5 page stop at deadline: {collected.Count}/{count}");
                break;
            }

            // the next page ends the day before the oldest candle gathered so far
            var to2 = oldest.HasValue ? oldest.Value.Date.AddDays(-1) : to;
            if (to2.Year < 2000) break;

            // Each page gets at most 8000 ms and never more than the time remaining, so 3000 ms
            // left gives a 3000 ms page timeout.
            var pageTimeoutMs = Math.Min(8000, remaining);
            var batch = Mt5DownloadMonthPage(api, symbol, to2, tfMinutes, pageTimeoutMs);
            var added = 0;
            DateTime? pageOldest = null;
            foreach (var b in batch)
            {
                var t = BarTime(b);
                // Bars without a readable time, or dated at or before 1970, are skipped.
                if (t == null || t.Value.Year <= 1970) continue;
                // Only bars strictly older than the previous page's oldest bar are kept, so each
                // page can only extend history backwards.
                if (oldest != null && t.Value >= oldest) continue;
                if (pageOldest == null || t.Value < pageOldest.Value) pageOldest = t;
                if (seen.Add(t.Value.Ticks)) { collected.Add(b); added++; }
            }
            Console.Error.WriteLine(
                $"[get_rate_one] MT5 page {page + 1} {timeframe} to={to2:yyyy-MM-dd} added={added} total={collected.Count}/{count}");
            // Paging ends when a page adds nothing or fails to move the oldest point back, so a
            // server that keeps returning the same month cannot loop forever.
            if (added == 0 || pageOldest == null || (oldest != null && pageOldest.Value >= oldest)) break;
            oldest = pageOldest;
        }
        // Bars are grouped by page, newest page first, and the list may hold fewer than count
        // bars.
        return collected;
    }

    private static List<object> Mt5DownloadMonthPage(object api, string symbol, DateTime to, int tfMinutes, int timeoutMs)
    {
        // Picks the first public overload with at least five parameters; when none exists, the
        // page is empty rather than an error.
        var mi = api.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(m => m.Name == "DownloadQuoteHistoryMonth" && m.GetParameters().Length >= 5);
        if (mi == null) return new List<object>();
        try
        {
            // A six-parameter overload also receives the per-page timeout; a five-parameter one
            // gets only the symbol, the date parts and the bar size in minutes.
            object? res = mi.GetParameters().Length >= 6
                ? mi.Invoke(api, new object[] { symbol, to.Year, to.Month, to.Day, tfMinutes, timeoutMs })
                : mi.Invoke(api, new object[] { symbol, to.Year, to.Month, to.Day, tfMinutes });
            return EnumerateBars(res);
        }
        catch (Exception e)
        {
            // A failure is logged and reported as an empty page, which Mt5PageHistory treats as
            // the end of history.
            Console.Error.WriteLine($"[get_rate_one] month page {symbol} {to:yyyy-MM-dd} fail: {FriendlyError(e)}");
            return new List<object>();
        }
    }

    // MT5 ServerTime (an API property, else UtcNow)
    private static DateTime GetMt5ServerTime(object api)
    {
        try
        {
            // A missing property, a non-DateTime value, a default value or an exception all fall
            // back to the local UTC clock.
            var p = api.GetType().GetProperty("ServerTime", BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.GetValue(api) is DateTime dt && dt != default) return dt;
        }
        catch { }
        return DateTime.UtcNow;
    }

    // MT5: history month by month through DownloadQuoteHistoryMonth.
    // Returns the Close column.
    private static List<double> Mt5DownloadHistoryMonth(object api, string symbol, string timeframe, int count)
    {
        var tfMinutes = TimeframeToMinutes(timeframe);
        var all = new List<object>();
        // Each pass anchors on the same day of the month as now, stepping back one month per pass,
        // for at most 18 passes or until count bars are gathered.
        var now = DateTime.UtcNow;
        // loads at most the last 18 months
        for (var offset = 0; offset < 18 && all.Count < count; offset++)
        {
            var dt = now.AddMonths(-offset);
            var bars = InvokeHistoryMonth(api, symbol, dt.Year, dt.Month, dt.Day, tfMinutes);
            // List.Contains drops duplicates using the bars' own equality; every bar is kept in
            // arrival order until ExtractCloses trims the list to count.
            foreach (var b in bars) if (!all.Contains(b)) all.Add(b);
        }
        return ExtractCloses(all, count);
    }

    private static List<double> Mt5DownloadHistoryToday(object api, string symbol, string timeframe)
    {
        var tfMinutes = TimeframeToMinutes(timeframe);
        // Every overload named DownloadQuoteHistoryToday is tried in turn; the argument list is
        // chosen by parameter count, and other shapes yield null.
        foreach (var mi in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m.Name == "DownloadQuoteHistoryToday"))
        {
            try
            {
                object? res = mi.GetParameters().Length switch
                {
                    3 => mi.Invoke(api, new object[] { symbol, tfMinutes, 5000 }),
                    2 => mi.Invoke(api, new object[] { symbol, tfMinutes }),
                    1 => mi.Invoke(api, new object[] { symbol }),
                    _ => null
                };
                var closes = ExtractCloses(EnumerateBars(res), 5000);
                // A result with fewer than 50 closes counts as a failure and the next overload is
                // tried; if none reaches 50, an empty list is returned.
                if (closes.Count >= 50) return closes;
            }
            catch { }
        }
        return new List<double>();
    }

    // Normalizes an MT5 timeframe name ("1H" -> "H1"); an unknown timeframe gives "H1".
    private static string Mt5BarName(string timeframe)
    {
        // The input is trimmed and upper-cased first, so " 1h " gives "H1"; a null timeframe and
        // any unlisted value such as "H2" also give "H1", and "MN" or "1MN" becomes "MN1".
        return (timeframe ?? "H1").Trim().ToUpperInvariant() switch
        {
            "M1" or "1M" => "M1",
            "5M" or "M5" => "M5",
            "M15" or "15M" => "M15",
            "M30" or "30M" => "M30",
            "H1" or "1H" => "H1",
            "4H" or "H4" => "H4",
            "D1" or "1D" => "D1",
            "W1" or "1W" => "W1",
            "MN" or "MN1" or "1MN" => "MN1",
            _ => "H1",
        };
    }

    // One month of history: the month as a string first, then as an int.
    private static List<object> InvokeHistoryMonth(object api, string symbol, int year, int month, int day, int tfMinutes)
    {
        var mi = Refl.Method(api.GetType(), "DownloadQuoteHistoryMonth");
        if (mi == null) return new List<object>();
        object? result = null;
        // The month is tried as a string first; if that call throws for any reason, it is repeated
        // with the month as an int, and a second failure gives an empty list.
        var ms = month.ToString();
        try
        {
            result = mi.Invoke(api, new object[] { symbol, year, ms, day, tfMinutes });
        }
        catch
        {
            try { result = mi.Invoke(api, new object[] { symbol, year, month, day, tfMinutes }); }
            catch { return new List<object>(); }
        }
        return EnumerateBars(result);
    }

    private static IEnumerable<string> SymbolCandidatesLimited(string symbol, int max = 2)
    {
        // Counts the names yielded and stops pulling from SymbolCandidates after max of them, so
        // with the default of 2 only the first two candidates are ever produced, lazily.
        var n = 0;
        foreach (var s in SymbolCandidates(symbol))
        {
            yield return s;
            if (++n >= max) break;
        }
    }

    private static List<double> InvokeWithTimeout(Func<List<double>> action, int timeoutMs)
    {
        try
        {
            // An exception and a null result both become an empty list, so callers only need to
            // check Count.
            return action() ?? new List<double>();
        }
        catch
        {
            return new List<double>();
        }
    }

    private static List<object> InvokeWithTimeoutBars(Func<List<object>> action, int timeoutMs)
    {
        try
        {
            // Same contract as InvokeWithTimeout for bar lists, except that the exception is
            // logged through FriendlyError.
            return action() ?? new List<object>();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[get_rate_one] invoke bars error: " + FriendlyError(ex));
            return new List<object>();
        }
    }

    // MT4 (TradingAPI): DownloadQuoteHistoryAsync(symbol, Timeframe, DateTime from, int count)
    private static List<object> Mt4DownloadAsyncBars(object quoteClient, string symbol, string timeframe, int count)
    {
        // Returns an empty list when the client has no DownloadQuoteHistoryAsync or the Timeframe
        // enum type cannot be resolved.
        var downloadAsync = Refl.Method(quoteClient.GetType(), "DownloadQuoteHistoryAsync");
        if (downloadAsync == null) return new List<object>();
        var tfType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Timeframe");
        if (tfType == null) return new List<object>();
        var tf = EnumValue("TradingAPI.MT4Server.Timeframe, MT4ServerAPI", Mt4TimeframeName(timeframe), 60);
        var serverTime = ReadServerTime(quoteClient);
        // The start reaches back far enough for count bars plus five days, but never less than 30
        // days: 500 H1 bars need 500*60/1440 = 20.8, which rounds up to 21, plus 5 makes 26, so 30
        // days are used; 2000 H1 bars give 89 days.
        var daysBack = Math.Max(30, (int)Math.Ceiling(count * TimeframeToMinutes(timeframe) / 1440.0) + 5);
        var from = serverTime.AddDays(-daysBack);
        // At most 5000 bars are requested in one call.
        var countShort = Math.Min(count, 5000);
        try
        {
            var task = downloadAsync.Invoke(quoteClient, new object[] { symbol, tf, from, countShort });
            // The returned object is waited on as a Task for up to 8000 ms, and a timeout yields
            // an empty list. Result is read by reflection because its generic type is unknown
            // here, and an exception from the task surfaces in Wait and is caught below.
            if (task is System.Threading.Tasks.Task t && t.Wait(8000))
            {
                var result = task.GetType().GetProperty("Result")?.GetValue(task);
                return EnumerateBars(result);
            }
            return new List<object>();
        }
        catch { return new List<object>(); }
    }

    // MT4 (TradingAPI): RequestQuoteHistory(symbol, tf, from, count) -> the OnQuoteHistory event.
    // Returns a list of bars (not closes); callers extract Close.
    // anchorBefore is the range's reference point; without it the range counts from server time.
    private static List<object> Mt4RequestHistorySyncBars(object quoteClient, string symbol, string timeframe, int count, DateTime? anchorBefore = null)
    {
        var handlerType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.QuoteHistoryEventHandler");
        var evt = quoteClient.GetType().GetEvent("OnQuoteHistory");
        var requestMethod = quoteClient.GetType().GetMethods()
            .FirstOrDefault(m => m.Name == "RequestQuoteHistory" && m.GetParameters().Length == 4);
        // All three reflected members must exist, or the method returns empty without sending a
        // request.
        if (handlerType == null || evt == null || requestMethod == null) return new List<object>();

        var tfType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Timeframe");
        if (tfType == null) return new List<object>();
        var tf = EnumValue("TradingAPI.MT4Server.Timeframe, MT4ServerAPI", Mt4TimeframeName(timeframe), 60);
        var tfMinutes = TimeframeToMinutes(timeframe);
        // Waits up to 1500 ms for the client to report a server time after the year 2000, so the
        // range is anchored on server time rather than a default value.
        WaitForServerTime(quoteClient, 1500);
        var anchor = anchorBefore ?? ReadServerTime(quoteClient);
        // Count is clamped to 10..32767 so it fits the short parameter, and the range starts cnt
        // bars before the anchor; for example, 100 H1 bars start 6000 minutes earlier.
        short cnt = (short)Math.Clamp(count, 10, 32767);
        var from = anchor.AddMinutes(-cnt * tfMinutes);

        var done = new QuoteHistoryWaiter();
        var handler = BindQuoteHistoryHandler(done, handlerType);
        if (handler == null) return new List<object>();

        // The handler is attached before the request is sent so bars that arrive at once are not
        // missed, and finally removes it on every path.
        evt.AddEventHandler(quoteClient, handler);
        try
        {
            requestMethod.Invoke(quoteClient, new object[] { symbol, tf, from, cnt });
            // Waits up to 10000 ms for the history event; whatever the waiter holds after that,
            // possibly nothing, is copied and returned.
            done.Wait(10000);
            return done.Bars.ToList();
        }
        catch { return new List<object>(); }
        finally
        {
            evt.RemoveEventHandler(quoteClient, handler);
        }
    }

    // MT4: TradingAPI.DownloadQuoteHistory(symbol, Timeframe, DateTime from, int count).
    // from = anchor - count*tf; bars are gathered from the result and from the OnQuoteHistory event.
    private static List<object> Mt4DownloadDirectBars(object quoteClient, string symbol, string timeframe, int count, DateTime? anchorBefore = null)
    {
        var handlerType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.QuoteHistoryEventHandler");
        var evt = quoteClient.GetType().GetEvent("OnQuoteHistory");
        var dl = Refl.Method(quoteClient.GetType(), "DownloadQuoteHistory");
        var tfType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Timeframe");
        // Logs which of the reflected pieces were found, then returns an empty list.
        if (handlerType == null || evt == null || dl == null || tfType == null)
        {
            Console.Error.WriteLine($"[get_rate_one] DownloadQuoteHistory types missing handler={handlerType != null} event={evt != null} method={dl != null} tf={tfType != null}");
            return new List<object>();
        }

        var tf = EnumValue("TradingAPI.MT4Server.Timeframe, MT4ServerAPI", Mt4TimeframeName(timeframe), 60);
        var tfMinutes = TimeframeToMinutes(timeframe);
        WaitForServerTime(quoteClient, 2000);
        var anchor = anchorBefore ?? ReadServerTime(quoteClient);
        // count is clamped to 10..5000 bars back from the anchor
        var countShort = Math.Clamp(count, 10, 5000);
        // The start point is countShort bars before the anchor, so 500 H1 bars reach 30000 minutes
        // back.
        var from = anchor.AddMinutes(-countShort * tfMinutes);

        var done = new QuoteHistoryWaiter();
        var handler = BindQuoteHistoryHandler(done, handlerType);
        if (handler == null) return new List<object>();

        evt.AddEventHandler(quoteClient, handler);
        try
        {
            object? rawResult = null;
            try
            {
                // The first call passes 0 as the last argument; both its return value and any bars
                // raised through OnQuoteHistory are collected.
                rawResult = dl.Invoke(quoteClient, new object[] { symbol, tf, from, 0 });
            }
            catch (Exception
                innerEx)
            {
                Console.Error.WriteLine($"[get_rate_one] DownloadQuoteHistory fail {symbol}: {FriendlyError(innerEx)}");
            }
            // Raw length is -1 when the result is neither an array nor a collection; it only
            // drives the retry check and the log line.
            var rawLen = (rawResult as Array)?.Length ?? (rawResult as ICollection)?.Count ?? -1;
            // Returned bars are merged into the waiter keyed by BarTime, so a bar delivered both
            // as a return value and by the event is kept once.
            done.AddDedupByTime(EnumerateBars(rawResult), BarTime);
            // the wait for the event grows with the bar count, at most 12 s
            done.Wait(Math.Min(12000, 3000 + countShort));
            // The first wait for 500 bars is 3500 ms; the retry runs only when both sources came
            // back empty, and afterwards the waiter gets a further 4000 ms.
            if (done.BarCount == 0 && rawLen <= 0)
            {
                // no data: repeat with an explicit count
                try
                {
                    rawResult = dl.Invoke(quoteClient, new object[] { symbol, tf, from, countShort });
                    done.AddDedupByTime(EnumerateBars(rawResult), BarTime);
                    done.Wait(4000);
                    rawLen = (rawResult as Array)?.Length ?? rawLen;
                }
                catch (Exception ex2)
                {
                    Console.Error.WriteLine($"[get_rate_one] DownloadQuoteHistory(count) fail {symbol}: {FriendlyError(ex2)}");
                }
            }

            Console.Error.WriteLine($"[get_rate_one] DownloadQuoteHistory {symbol} {timeframe} from={from:u} retRaw={rawLen} eventBars={done.BarCount}");
            return done.SnapshotBars();
        }
        finally
        {
            // The handler is detached before SignalDone, so the waiter is released only after no
            // more events can reach it.
            evt.RemoveEventHandler(quoteClient, handler);
            done.SignalDone();
        }
    }

    // MT4: only the closes of Mt4FetchBarsExact
    private static List<double> Mt4FetchClosesExact(object quoteClient, string symbol, string timeframe, int count)
    {
        // Keeps only the Closes column of the OHLC series.
        return Mt4FetchBarsExact(quoteClient, symbol, timeframe, count).Closes;
    }

    // Full OHLC from successive download variants, until at least 30 bars are gathered
    private static BarSeries Mt4FetchBarsExact(object quoteClient, string symbol, string timeframe, int count)
    {
        // Subscribing, warming the quote feed and waiting up to 2500 ms for server time all happen
        // before any download, so the history calls start from a warmed symbol with a time anchor.
        TryInvoke(quoteClient, "Subscribe", symbol);
        Mt4WarmupQuote(quoteClient, symbol);
        WaitForServerTime(quoteClient, 2500);
        var tfMinutesFetch = TimeframeToMinutes(timeframe);
        // Attempts run in array order; the third item is the timeout handed to
        // InvokeWithTimeoutBars, which is 0 for every entry.
        var attempts = new[]
        {
            ("download-direct", new Func<List<object>>(() => Mt4DownloadDirectBars(quoteClient, symbol, timeframe, count)), 0),
            // RequestQuoteHistory as the fallback variant
            ("request-history", new Func<List<object>>(() => Mt4RequestHistorySyncBars(quoteClient, symbol, timeframe, count)), 0),
        };
        // Frames of 1440 minutes and longer also get a month-history attempt at the end of the
        // list.
        if (tfMinutesFetch >= 1440)
        {
            // D1 and above: month history as well
            attempts = attempts.Append(("month-history", new Func<List<object>>(() => Mt4DownloadMonthBars(quoteClient, symbol, timeframe, count)), 0)).ToArray();
        }
        var accum = new List<object>();
        var seenAll = new HashSet<long>();
        foreach (var attempt in attempts)
        {
            var bars = InvokeWithTimeoutBars(attempt.Item2, attempt.Item3);
            Console.Error.WriteLine($"[get_rate_one] {symbol} via {attempt.Item1} => {bars.Count} raw bars");
            foreach (var b in bars)
            {
                // Bars are keyed by time in ticks; a bar without a readable time falls back to its
                // identity hash, so such bars collapse only when the same object repeats.
                var key = BarTime(b)?.Ticks ?? RuntimeHelpers.GetHashCode(b);
                if (seenAll.Add(key)) accum.Add(b);
            }
            // Once 30 distinct bars are gathered, the remaining attempts are skipped even if more
            // were asked for, and ExtractOhlc then trims to count.
            if (accum.Count >= 30) break;
        }
        return ExtractOhlc(accum, count, timeframe);
    }

    private static List<object> Mt4DownloadMonthBars(object quoteClient, string symbol, string timeframe, int count)
    {
        var tfMinutes = TimeframeToMinutes(timeframe);
        var all = new List<object>();
        var seen = new HashSet<long>();
        var now = DateTime.UtcNow;
        // Walks back at most six months from now and stops early once count bars are gathered.
        for (var offset = 0; offset < 6 && all.Count < count; offset++)
        {
            var dt = now.AddMonths(-offset);
            // Every DownloadQuoteHistoryMonth overload is tried for each month: five parameters
            // take the month as a string plus the day, four take an int month and no day, and
            // other shapes add nothing.
            foreach (var mi in quoteClient.GetType().GetMethods().Where(m => m.Name == "DownloadQuoteHistoryMonth"))
            {
                try
                {
                    object? result = null;
                    var month = dt.Month.ToString();
                    if (mi.GetParameters().Length == 5)
                        result = mi.Invoke(quoteClient, new object[] { symbol, dt.Year, month, dt.Day, tfMinutes });
                    else if (mi.GetParameters().Length == 4)
                        result = mi.Invoke(quoteClient, new object[] { symbol, dt.Year, dt.Month, tfMinutes });
                    foreach (var b in EnumerateBars(result))
                    {
                        // Uses the same time-or-identity key as Mt4FetchBarsExact, with the seen
                        // set shared across months and overloads.
                        var key = BarTime(b)?.Ticks ?? RuntimeHelpers.GetHashCode(b);
                        if (seen.Add(key)) all.Add(b);
                    }
                }
                catch { }
            }
        }
        return all; // raw bars; ExtractOhlc trims them
    }

    // Cache key = accountId + resolved
    private static string Mt4QuoteCacheKey(string accountId, string resolved)
        => (accountId + ":" + resolved).ToUpperInvariant();

    private static bool TryMt4QuoteCache(string cacheKey, out double bid, out double ask)
    {
        bid = ask = 0;
        if (!_mt4QuoteCache.TryGetValue(cacheKey, out var hit)) return false;
        // an entry is valid for 350 ms: one GetQuote serves many strategies at once
        if (Environment.TickCount64 - hit.Tick > Mt4QuoteCacheMs) return false;
        // A fresh entry still reports false if either price is not positive.
        bid = hit.Bid;
        ask = hit.Ask;
        return bid > 0 && ask > 0;
    }

    private static void SetMt4QuoteCache(string cacheKey, double bid, double ask)
    {
        // Non-positive prices are never stored, so a failed read never overwrites the last good
        // quote.
        if (bid <= 0 || ask <= 0) return;
        // Stores the write time as Environment.TickCount64, which is monotonic, so the 350 ms age
        // check is unaffected by wall-clock changes.
        _mt4QuoteCache[cacheKey] = (bid, ask, Environment.TickCount64);
    }

    // One GetQuote read from the API. fast=true -> short timeout (when the symbol is already warmed up).
    private static bool TryMt4QuoteRead(object quoteClient, string resolved, out double bid, out double ask, bool fast)
    {
        bid = ask = 0;
        // A blank symbol returns false without touching the client.
        if (string.IsNullOrWhiteSpace(resolved)) return false;

        // the warmup (GetQuote + 120ms) is the slowest step, so the fast path skips it
        if (!fast)
        {
            Mt4WarmupQuote(quoteClient, resolved);
        }

        // Each GetQuote overload is tried until one yields a positive bid and ask: three-parameter
        // overloads get the fast constants or 5000 and 120000, one-parameter ones get only the
        // symbol, and others are skipped.
        foreach (var gm in quoteClient.GetType().GetMethods().Where(m => m.Name == "GetQuote"))
        {
            try
            {
                var ps = gm.GetParameters();
                object? q = ps.Length switch
                {
                    3 => gm.Invoke(quoteClient, new object[] { resolved, fast ? Mt4QuoteFastRetryMs : 5000, fast ? Mt4QuoteFastWaitMs : 120000 }),
                    1 => gm.Invoke(quoteClient, new object[] { resolved }),
                    _ => null
                };
                if (q == null) continue;
                // Bid and Ask are read by member name; a missing member counts as 0, so that
                // overload is treated as a miss.
                bid = Convert.ToDouble(GetMemberValue(q, "Bid") ?? 0.0);
                ask = Convert.ToDouble(GetMemberValue(q, "Ask") ?? 0.0);
                if (bid > 0 && ask > 0) return true;
            }
            catch { }
        }
        return false;
    }

    // Warms the feed: GetQuote on every overload, then a 120ms pause.
    private static void Mt4WarmupQuote(object quoteClient, string symbol)
    {
        // Calls every GetQuote overload and discards both the results and any exceptions, so only
        // the side effects on the client matter; a fixed 120 ms pause follows.
        foreach (var gm in quoteClient.GetType().GetMethods().Where(m => m.Name == "GetQuote"))
        {
            try
            {
                var ps = gm.GetParameters();
                if (ps.Length == 3)
                    gm.Invoke(quoteClient, new object[] { symbol, 5000, 120000 });
                else if (ps.Length == 1)
                    gm.Invoke(quoteClient, new object[] { symbol });
            }
            catch { }
        }
        Thread.Sleep(120);
    }

    // The first resolved symbol that yields at least 50 closes.
    private static List<double> Mt4FetchCloses(object quoteClient, string symbol, string timeframe, int count)
    {
        // Tries at most four resolved symbol names from Mt4ResolvedCandidates, in order, and
        // returns the first that yields 50 or more closes.
        foreach (var resolved in Mt4ResolvedCandidates(quoteClient, symbol).Take(4))
        {
            var closes = Mt4FetchClosesExact(quoteClient, resolved, timeframe, count);
            if (closes.Count >= 50) return closes;
        }
        return new List<double>();
    }

    /// <summary>
    /// Uses the same range and Task handling as Mt4DownloadAsyncBars, but returns closes trimmed to
    /// count instead of raw bars.
    /// </summary>
    private static List<double> Mt4DownloadAsync(object quoteClient, string symbol, string timeframe, int count)
    {
        var downloadAsync = Refl.Method(quoteClient.GetType(), "DownloadQuoteHistoryAsync");
        if (downloadAsync == null) return new List<double>();
        var tfType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Timeframe");
        if (tfType == null) return new List<double>();
        var tf = EnumValue("TradingAPI.MT4Server.Timeframe, MT4ServerAPI", Mt4TimeframeName(timeframe), 60);
        var serverTime = ReadServerTime(quoteClient);
        var daysBack = Math.Max(30, (int)Math.Ceiling(count * TimeframeToMinutes(timeframe) / 1440.0) + 5);
        var from = serverTime.AddDays(-daysBack);
        var countShort = Math.Min(count, 5000);
        try
        {
            var task = downloadAsync.Invoke(quoteClient, new object[] { symbol, tf, from, countShort });
            if (task is System.Threading.Tasks.Task t && t.Wait(8000))
            {
                var result = task.GetType().GetProperty("Result")?.GetValue(task);
                return ExtractCloses(EnumerateBars(result), count);
            }
            return new List<double>();
        }
        catch { return new List<double>(); }
    }

    private static List<double> Mt4DownloadMonth(object quoteClient, string symbol, string timeframe, int count)
    {
        var tfMinutes = TimeframeToMinutes(timeframe);
        var all = new List<object>();
        var now = DateTime.UtcNow;
        // Walks back up to eight months with the same overload rules as Mt4DownloadMonthBars, but
        // removes duplicates with List.Contains rather than by bar time.
        for (var offset = 0; offset < 8 && all.Count < count; offset++)
        {
            var dt = now.AddMonths(-offset);
            foreach (var mi in quoteClient.GetType().GetMethods().Where(m => m.Name == "DownloadQuoteHistoryMonth"))
            {
                try
                {
                    object? result = null;
                    var month = dt.Month.ToString();
                    if (mi.GetParameters().Length == 5)
                        result = mi.Invoke(quoteClient, new object[] { symbol, dt.Year, month, dt.Day, tfMinutes });
                    else if (mi.GetParameters().Length == 4)
                        result = mi.Invoke(quoteClient, new object[] { symbol, dt.Year, dt.Month, tfMinutes });
                    foreach (var b in EnumerateBars(result))
                        if (!all.Contains(b)) all.Add(b);
                }
                catch { }
            }
        }
        return ExtractCloses(all, count);
    }

    private static void WaitForServerTime(object quoteClient, int maxWaitMs)
    {
        // Polls every 50 ms until the server time is later than the year 2000 or maxWaitMs passes;
        // it returns silently either way, so callers read whatever time the client then reports.
        var deadline = Environment.TickCount64 + maxWaitMs;
        while (Environment.TickCount64 < deadline)
        {
            var st = ReadServerTime(quoteClient);
            if (st > new DateTime(2000, 1, 1)) return;
            Thread.Sleep(50);
        }
    }

    private static List<double> Mt4RequestHistorySync(object quoteClient, string symbol, string timeframe, int count)
    {
        var handlerType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.QuoteHistoryEventHandler");
        var evt = quoteClient.GetType().GetEvent("OnQuoteHistory");
        var requestMethod = quoteClient.GetType().GetMethods()
            .FirstOrDefault(m => m.Name == "RequestQuoteHistory" && m.GetParameters().Length == 4);
        if (handlerType == null || evt == null || requestMethod == null) return new List<double>();
        var tfType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Timeframe");
        if (tfType == null) return new List<double>();
        var tf = EnumValue("TradingAPI.MT4Server.Timeframe, MT4ServerAPI", Mt4TimeframeName(timeframe), 60);
        // The range reaches back daysBack as in Mt4DownloadAsync, and count is capped at 32767
        // with no lower bound.
        var serverTime = ReadServerTime(quoteClient);
        var daysBack = Math.Max(30, (int)Math.Ceiling(count * TimeframeToMinutes(timeframe) / 1440.0) + 5);
        var from = serverTime.AddDays(-daysBack);
        short countShort = (short)Math.Min(count, 32767);
        var done = new QuoteHistoryWaiter();
        var handler = BindQuoteHistoryHandler(done, handlerType);
        if (handler == null) return new List<double>();
        evt.AddEventHandler(quoteClient, handler);
        try
        {
            requestMethod.Invoke(quoteClient, new object[] { symbol, tf, from, countShort });
            done.Wait(5000);
            // Closes are taken from the waiter's bars after a 5000 ms wait and trimmed to count;
            // the handler is detached in finally whether or not the event arrived.
            return TrimCloses(ExtractCloses(done.Bars, count), count);
        }
        catch { return new List<double>(); }
        finally { evt.RemoveEventHandler(quoteClient, handler); }
    }


}
