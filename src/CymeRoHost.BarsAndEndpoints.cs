/*
 * Turns an account's JSON settings and the terminal's servers.dat files into ordered lists of MT4
 * and MT5 endpoints to try, and turns loosely typed quote-history results into aligned price
 * series. The client and bar objects are only reached by reflection, so every property is looked
 * up under several candidate names and any reflection failure is swallowed rather than thrown.
 * Bars flow from a download through EnumerateBars, then ExtractOhlc, then TrimBarSeries and
 * AlignTimes, so the open, high, low, close and time lists come out the same length. Endpoint
 * builders append candidates in priority order through AddEndpoint, which means that order is the
 * order callers will try them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Compiles an expression-tree delegate of the given event handler type whose body ignores the
    /// sender and passes the event args, boxed to object, to waiter.Ingest. Returns null when the
    /// type has no Invoke, its Invoke does not take exactly two parameters, or Ingest cannot be
    /// found.
    /// </summary>
    private static Delegate? BindQuoteHistoryHandler(QuoteHistoryWaiter waiter, Type handlerType)
    {
        var invoke = Refl.Method(handlerType, "Invoke");
        if (invoke == null)
            return null;
        var ps = invoke.GetParameters();
        if (ps.Length != 2)
            return null;
        var senderPe = Expression.Parameter(ps[0].ParameterType, "sender");
        var argsPe = Expression.Parameter(ps[1].ParameterType, "args");
        var ingest = typeof(QuoteHistoryWaiter).GetMethod(nameof(QuoteHistoryWaiter.Ingest), BindingFlags.Public | BindingFlags.Instance);
        if (ingest == null)
            return null;
        // Convert to object is needed because Ingest takes object while the args parameter keeps
        // the handler's exact type; for value-typed args this boxes them.
        var call = Expression.Call(Expression.Constant(waiter), ingest, Expression.Convert(argsPe, typeof(object)));
        var lambda = Expression.Lambda(handlerType, call, senderPe, argsPe);
        return lambda.Compile();
    }

    /// <summary>
    /// Tries each DownloadQuoteHistory overload in turn and returns the first result that yields at
    /// least 50 closes; exceptions from an overload are swallowed so the next one gets a try, and
    /// an empty list means none qualified.
    /// </summary>
    private static List<double> Mt4DownloadDirect(object quoteClient, string symbol, string timeframe, int count)
    {
        var timeframeType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Timeframe");
        if (timeframeType == null)
            return new List<double>();
        var tf = EnumValue("TradingAPI.MT4Server.Timeframe, MT4ServerAPI", Mt4TimeframeName(timeframe), 60);
        var serverNow = ReadServerTime(quoteClient);
        var minutes = TimeframeToMinutes(timeframe);
        // Despite its name this counts days to look back, with a floor of 30. Example: count 500
        // on H1 gives 500*60/1440 = 20.83, ceil 21, plus 5 = 26, raised to 30; on D1 it gives 505
        // days.
        var bars = Math.Max(30, (int)Math.Ceiling(count * minutes / 1440.0) + 5);
        var from = serverNow.AddDays(-bars);
        foreach (var method in quoteClient.GetType().GetMethods().Where(m => m.Name == "DownloadQuoteHistory"))
        {
            // Only the four-parameter overload receives a bar limit, capped at 5000; the
            // three-parameter one is bounded by the from date alone.
            var take = Math.Min(count, 5000);
            try
            {
                object? raw = method.GetParameters().Length switch
                {
                    3 => method.Invoke(quoteClient, new object[] { symbol, tf, from }),
                    4 => method.Invoke(quoteClient, new object[] { symbol, tf, from, take }),
                    _ => null
                };
                var closes = ExtractCloses(EnumerateBars(raw), count);
                if (closes.Count >= 50)
                    return closes;
            }
            catch
            {
            }
        }
        return new List<double>();
    }

    /// <summary>
    /// Prefers the client's own server clock so the look-back window is measured in server time;
    /// values not after 2000-01-01 count as unset and the current UTC time is used instead.
    /// </summary>
    private static DateTime ReadServerTime(object client)
    {
        foreach (var name in new[] { "ServerTime", "serverTime" })
        {
            var v = GetPropertyValue(client, name);
            if (v is DateTime dt && dt > new DateTime(2000, 1, 1))
                return dt;
        }
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Relabels the value as UTC without shifting it, so the clock reading is kept as is: a bar
    /// stamped 12:00 in server time becomes the Unix seconds of 12:00 UTC.
    /// </summary>
    private static long WallClockUnixSeconds(DateTime dt) =>
        new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeSeconds();

    /// <summary>
    /// The fixed H1 label only affects the log line and the times of the series, and those times
    /// are discarded here.
    /// </summary>
    private static List<double> ExtractCloses(List<object> bars, int count)
    {
        var series = ExtractOhlc(bars, count, "H1");
        return series.Closes;
    }

    /// <summary>
    /// Sorts bars by time, with bars lacking a time first, then keeps one row per distinct second.
    /// Rows are appended to all five lists together, so index i always refers to the same bar.
    /// </summary>
    private static BarSeries ExtractOhlc(List<object> bars, int count, string timeframe)
    {
        var ordered = bars.OrderBy(b => BarTime(b) ?? DateTime.MinValue).ToList();
        var opens = new List<double>();
        var highs = new List<double>();
        var lows = new List<double>();
        var closes = new List<double>();
        var times = new List<long>();
        var dropped = 0;
        long lastOk = -1;
        foreach (var b in ordered)
        {
            var close = BarClose(b);
            // A bar with no readable close is skipped without being counted as dropped.
            if (close is null)
                continue;
            var t = BarTime(b);
            if (t is null || t.Value.Year <= 1970)
            {
                dropped++;
                continue;
            }
            var u = WallClockUnixSeconds(t.Value);
            // Times below this threshold are counted as dropped along with missing or pre-1971
            // times; both counts feed the log line below.
            if (u < 946684800L)
            {
                dropped++;
                continue;
            }
            // Drop bars that duplicate the previous second.
            if (u == lastOk)
                continue;
            lastOk = u;
            // Missing prices are filled from what is present. Example: close 1.10 with no open,
            // high or low gives open 1.10, high max(1.10, 1.10) = 1.10 and low 1.10.
            var o = BarOpen(b) ?? close.Value;
            var h = BarHigh(b) ?? Math.Max(o, close.Value);
            var l = BarLow(b) ?? Math.Min(o, close.Value);
            // Any non-positive price discards the whole bar, keeping the four price lists free of
            // zero or negative values.
            if (o <= 0 || h <= 0 || l <= 0 || close.Value <= 0)
                continue;
            opens.Add(o);
            highs.Add(h);
            lows.Add(l);
            closes.Add(close.Value);
            times.Add(u);
        }
        if (dropped > 0)
            Console.Error.WriteLine($"[get_rate_one] dropped {dropped} epoch/invalid bars for {timeframe}");
        return TrimBarSeries(new BarSeries { Opens = opens, Highs = highs, Lows = lows, Closes = closes, Times = times }, count, timeframe);
    }

    /// <summary>
    /// Keeps the newest count bars. Example: 120 bars with count 100 gives skip 20, dropping the
    /// oldest 20 from every list. When no trimming is needed the price lists are reused, not
    /// copied, and the times go through AlignTimes so their length matches the closes.
    /// </summary>
    private static BarSeries TrimBarSeries(BarSeries bars, int count, string timeframe)
    {
        var total = bars.Closes.Count;
        if (total <= 0)
            return bars;
        if (total > count)
        {
            var skip = total - count;
            return new BarSeries
            {
                Opens = bars.Opens.Skip(skip).ToList(),
                Highs = bars.Highs.Skip(skip).ToList(),
                Lows = bars.Lows.Skip(skip).ToList(),
                Closes = bars.Closes.Skip(skip).ToList(),
                Times = bars.Times.Count == total ? bars.Times.Skip(skip).ToList() : AlignTimes(bars.Times, count, timeframe)
            };
        }
        return new BarSeries
        {
            Opens = bars.Opens,
            Highs = bars.Highs,
            Lows = bars.Lows,
            Closes = bars.Closes,
            Times = AlignTimes(bars.Times, total, timeframe)
        };
    }

    /// <summary>
    /// Unlike ExtractOhlc this keeps every bar with a close, whatever its time, and does no
    /// deduplication before keeping the last count values.
    /// </summary>
    private static List<double> ExtractClosesLegacy(List<object> bars, int count)
    {
        var rows = bars
            .OrderBy(b => BarTime(b) ?? DateTime.MinValue)
            .Select(BarClose)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();
        return TrimCloses(rows, count);
    }

    /// <summary>
    /// Bars without a time map to 0 and are filtered out, so this list can be shorter than the
    /// closes taken from the same bars, and it is not index-aligned with them.
    /// </summary>
    private static List<long> ExtractTimes(List<object> bars, int count)
    {
        var times = bars
            .OrderBy(b => BarTime(b) ?? DateTime.MinValue)
            .Select(b => BarTime(b) is { } dt ? WallClockUnixSeconds(dt) : 0L)
            .Where(t => t > 0)
            .ToList();
        if (times.Count > count)
            return times.Skip(times.Count - count).ToList();
        return times;
    }

    /// <summary>
    /// Returns exactly barCount times. Real times at or above the threshold are used when there are
    /// enough of them, keeping the newest; otherwise the whole list is replaced by synthetic times.
    /// </summary>
    private static List<long> AlignTimes(List<long> times, int barCount, string timeframe)
    {
        var wall = times.Where(t => t >= 946684800L).ToList();
        if (wall.Count == barCount)
            return wall;
        if (wall.Count > barCount)
            return wall.Skip(wall.Count - barCount).ToList();
        return SyntheticBarTimes(barCount, timeframe);
    }

    /// <summary>
    /// Builds evenly spaced times ending at the current bar boundary. Example: H1 step 3600 and now
    /// 10000 give aligned 7200, and 3 bars give 0, 3600, 7200. These are not the bars' real times.
    /// </summary>
    private static List<long> SyntheticBarTimes(int barCount, string timeframe)
    {
        if (barCount <= 0)
            return new List<long>();
        var step = TimeframeToMinutes(timeframe) * 60L;
        var now = WallClockUnixSeconds(DateTime.UtcNow);
        var aligned = now / step * step;
        return Enumerable.Range(0, barCount)
            .Select(i => aligned - ((long)(barCount - 1 - i) * step))
            .ToList();
    }

    private static List<double> TrimCloses(List<double> closes, int count)
    {
        if (closes.Count > count)
            return closes.Skip(closes.Count - count).ToList();
        return closes;
    }

    /// <summary>
    /// Flattens a call result into a list of objects. A string is rejected first because it is
    /// itself enumerable by character; nulls, strings and primitive items inside a collection are
    /// skipped; a single non-enumerable object is wrapped as a one-item list.
    /// </summary>
    private static List<object> EnumerateOrders(object? result)
    {
        var list = new List<object>();
        if (result == null)
            return list;
        if (result is string)
            return list;
        if (result is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item is null || item is string)
                    continue;
                if (item is IConvertible && item.GetType().IsPrimitive)
                    continue;
                list.Add(item);
            }
        }
        else
            list.Add(result);
        return list;
    }

    /// <summary>
    /// Unlike EnumerateOrders, a single non-enumerable result yields an empty list. Only items with
    /// a readable time after 1970 are kept.
    /// </summary>
    private static List<object> EnumerateBars(object? result)
    {
        var list = new List<object>();
        if (result == null)
            return list;
        if (result is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item == null)
                    continue;
                var t = BarTime(item);
                if (t != null && t.Value.Year > 1970)
                    list.Add(item);
            }
        }
        return list;
    }

    /// <summary>
    /// Checks the candidate names in order and returns the first usable value. DateTime values are
    /// returned unchanged; long values count as Unix seconds, and if one is out of range the
    /// exception is caught and the next name is tried. Values of other types, int included, are not
    /// matched.
    /// </summary>
    private static DateTime? BarTime(object bar)
    {
        foreach (var name in new[] { "Time", "time", "OpenTime", "DateTime" })
        {
            var v = GetPropertyValue(bar, name);
            if (v is DateTime dt)
                return dt;
            if (v is long seconds && seconds > 0)
                try { return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime; } catch { }
        }
        return null;
    }

    /// <summary>
    /// The first candidate name whose value converts to double wins; a value that fails conversion
    /// falls through to the next name. BarHigh, BarLow and BarClose below follow the same pattern.
    /// </summary>
    private static double? BarOpen(object bar)
    {
        foreach (var name in new[] { "Open", "open", "OpenPrice", "OpenBid" })
        {
            var v = GetPropertyValue(bar, name);
            if (v != null)
            {
                try { return Convert.ToDouble(v); }
                catch { }
            }
        }
        return null;
    }

    private static double? BarHigh(object bar)
    {
        foreach (var name in new[] { "High", "high", "HighPrice", "HighBid" })
        {
            var v = GetPropertyValue(bar, name);
            if (v != null)
            {
                try { return Convert.ToDouble(v); }
                catch { }
            }
        }
        return null;
    }

    private static double? BarLow(object bar)
    {
        foreach (var name in new[] { "Low", "low", "LowPrice", "LowBid" })
        {
            var v = GetPropertyValue(bar, name);
            if (v != null)
            {
                try { return Convert.ToDouble(v); }
                catch { }
            }
        }
        return null;
    }

    private static double? BarClose(object bar)
    {
        foreach (var name in new[] { "Close", "close", "ClosePrice", "CloseBid" })
        {
            var v = GetPropertyValue(bar, name);
            if (v != null)
            {
                try { return Convert.ToDouble(v); }
                catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Calls a one-string-parameter method by name when the target has one; a missing method does
    /// nothing and any exception is swallowed.
    /// </summary>
    private static void TryInvoke(object target, string methodName, string arg)
    {
        try
        {
            var m = Refl.Method(target.GetType(), methodName, new[] { typeof(string) });
            m?.Invoke(target, new object[] { arg });
        }
        catch { }
    }

    /// <summary>
    /// Accepts both M15 and 15M styles, case-insensitively; null or any unknown text counts as 60
    /// minutes, the same as H1, which also drives the spacing in SyntheticBarTimes.
    /// </summary>
    private static int TimeframeToMinutes(string timeframe)
    {
        var norm = (timeframe ?? "H1").Trim().ToUpperInvariant();
        return norm switch
        {
            "M1" or "1M" => 1,
            "M5" or "5M" => 5,
            "M15" or "15M" => 15,
            "M30" or "30M" => 30,
            "H1" or "1H" => 60,
            "H4" or "4H" => 240,
            "D1" or "1D" => 1440,
            "W1" or "1W" => 10080,
            "MN" or "MN1" or "1MN" => 43200,
            _ => 60
        };
    }

    /// <summary>
    /// Maps the same spellings to the enum member names that Mt4DownloadDirect passes to EnumValue;
    /// unknown input becomes H1.
    /// </summary>
    private static string Mt4TimeframeName(string timeframe)
    {
        var norm = (timeframe ?? "H1").Trim().ToUpperInvariant();
        return norm switch
        {
            "M1" or "1M" => "M1",
            "M5" or "5M" => "M5",
            "M15" or "15M" => "M15",
            "M30" or "30M" => "M30",
            "H1" or "1H" => "H1",
            "H4" or "4H" => "H4",
            "D1" or "1D" => "D1",
            "W1" or "1W" => "W1",
            "MN" or "MN1" or "1MN" => "MN1",
            _ => "H1"
        };
    }

    /// <summary>
    /// Builds the MT4 candidate list in priority order: the explicit host field, that host on
    /// alternate ports, the direct host, broker search results, the onlineAccess entries, and
    /// finally a fallback only when nothing else was added.
    /// </summary>
    private List<MtEndpoint> BuildMt4Endpoints(JsonElement account, string server)
    {
        var endpoints = new List<MtEndpoint>();
        var hostField = OptionalString(account, "host");
        if (!string.IsNullOrWhiteSpace(hostField))
        {
            var (h, p) = SplitHostPort(hostField!, OptionalInt(account, "port") ?? 443);
            AddEndpoint(endpoints, h, p, "host-field");
            // Example: host on port 443 also adds the same host on 4433, 1950 and 700, skipping
            // the port already used.
            foreach (var port in new[] { 443, 4433, 1950, 700 })
            {
                if (port != p)
                    AddEndpoint(endpoints, h, port, "host-alt-port");
            }
        }

        var (direct, dp) = DirectHost(account, server, 443);
        if (LooksLikeNetworkHost(direct))
            AddEndpoint(endpoints, direct, dp, "input");
        foreach (var term in Mt4BrokerSearchTerms(server))
        {
            foreach (var found in SearchMt4BrokerEndpoints(term, server))
                AddEndpoint(endpoints, found.Host, found.Port, found.Source);
        }
        foreach (var access in AccessList(account))
        {
            var (h, p) = SplitHostPort(access, 443);
            AddEndpoint(endpoints, h, p, "online-access");
        }
        if (endpoints.Count == 0)
        {
            var (h, p) = DirectHost(account, server, 443);
            AddEndpoint(endpoints, h, p, "input-fallback");
        }
        return endpoints;
    }

    /// <summary>
    /// onlineAccess entries come first here. The direct host is added when it looks like a network
    /// host; otherwise it is added as a fallback only when includeFallback is set and the list is
    /// still empty.
    /// </summary>
    private List<MtEndpoint> BuildDirectEndpoints(JsonElement account, string server, int fallbackPort, bool includeFallback = true)
    {
        var endpoints = new List<MtEndpoint>();
        foreach (var access in AccessList(account))
        {
            var (host, port) = SplitHostPort(access, fallbackPort);
            AddEndpoint(endpoints, host, port, "online-access");
        }
        var (direct, dp) = DirectHost(account, server, fallbackPort);
        if (LooksLikeNetworkHost(direct))
            AddEndpoint(endpoints, direct, dp, "input");
        else if (includeFallback && endpoints.Count == 0)
            AddEndpoint(endpoints, direct, dp, "input-fallback");
        return endpoints;
    }

    /// <summary>
    /// serverGroup falls back to the server name. The servers.dat files are searched only when the
    /// account lists no onlineAccess entries; the direct host and the host field are then appended
    /// after whatever was found.
    /// </summary>
    private List<MtEndpoint> BuildMt5Endpoints(JsonElement account, string server)
    {
        var endpoints = new List<MtEndpoint>();
        var serverGroup = OptionalString(account, "serverGroup") ?? server;
        var broker = OptionalString(account, "broker");
        foreach (var access in AccessList(account))
        {
            var (host, port) = SplitHostPort(access, 443);
            AddEndpoint(endpoints, host, port, "online-access");
        }
        if (endpoints.Count == 0)
        {
            foreach (var found in SearchMt5ServersDatEndpoints(serverGroup, broker, server))
                AddEndpoint(endpoints, found.Host, found.Port, found.Source);
            foreach (var found in SearchMt5ServersDatFuzzy(server))
                AddEndpoint(endpoints, found.Host, found.Port, found.Source);
        }
        var (direct, dp) = DirectHost(account, server, 443);
        if (LooksLikeNetworkHost(direct))
            AddEndpoint(endpoints, direct, dp, "input");
        var hostField = OptionalString(account, "host");
        if (!string.IsNullOrWhiteSpace(hostField))
        {
            var (h, p) = SplitHostPort(hostField!, OptionalInt(account, "port") ?? 443);
            AddEndpoint(endpoints, h, p, "host-field");
        }
        return endpoints;
    }

    /// <summary>
    /// Lazy search over every servers.dat file found, which needs a static LoadServersDat(string)
    /// on _mt5Type. A file that fails to load is skipped.
    /// </summary>
    private IEnumerable<MtEndpoint> SearchMt5ServersDatFuzzy(string requestedServer)
    {
        if (_mt5Type == null)
            yield break;
        var load = Refl.Method(_mt5Type, "LoadServersDat", new[] { typeof(string) });
        if (load == null)
            yield break;
        var terms = Mt5BrokerSearchTerms(requestedServer).ToList();
        if (terms.Count == 0)
            yield break;
        // Names are deduplicated case-insensitively across all files, so a server listed in
        // several files contributes only from the first file that lists it.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in FindMt5ServersDatPaths())
        {
            object? parsed = null;
            try { parsed = load.Invoke(null, new object[] { path }); } catch { continue; }
            if (parsed is not IEnumerable enumerable)
                continue;
            foreach (var server in enumerable)
            {
                var name = Mt5ServerDisplayName(server);
                if (string.IsNullOrWhiteSpace(name) || !seenNames.Add(name))
                    continue;
                // A specific requested name must match through ServerNameMatches; otherwise any
                // search term matching as a substring, either raw or after NormalizeServerName,
                // lets the server through.
                var allow = ServerNameIsSpecific(requestedServer)
                    ? ServerNameMatches(name, requestedServer, requestedServer)
                    : terms.Any(term =>
                        name.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || NormalizeServerName(name).Contains(NormalizeServerName(term), StringComparison.OrdinalIgnoreCase));
                if (!allow)
                    continue;
                foreach (var found in EnumerateMt5ServerAccesses(server, $"servers.dat-fuzzy:{name}"))
                    yield return found;
            }
        }
    }

    /// <summary>
    /// Walks Accesses, then Addresses, then Address on the loaded server object; each address is
    /// split with 443 as the default port and yielded only if it has a host, a positive port and
    /// looks like a network host.
    /// </summary>
    private static IEnumerable<MtEndpoint> EnumerateMt5ServerAccesses(object server, string sourcePrefix)
    {
        if (GetPropertyValue(server, "Accesses") is not IEnumerable accesses)
            yield break;
        foreach (var access in accesses)
        {
            if (GetPropertyValue(access, "Addresses") is not IEnumerable addresses)
                continue;
            foreach (var address in addresses)
            {
                var raw = GetPropertyValue(address, "Address")?.ToString() ?? "";
                var (host, port) = SplitHostPort(raw, 443);
                if (!string.IsNullOrWhiteSpace(host) && port > 0 && LooksLikeNetworkHost(host))
                    yield return new MtEndpoint(host, port, sourcePrefix);
            }
        }
    }

    /// <summary>
    /// Yields the host part of the requested server first, then the MT4 search terms; blank input
    /// yields nothing.
    /// </summary>
    private static IEnumerable<string> Mt5BrokerSearchTerms(string server)
    {
        var s = (server ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
            yield break;
        var (host, _) = SplitHostPort(s, 443);
        yield return host;
        foreach (var term in Mt4BrokerSearchTerms(server))
            yield return term;
    }

    /// <summary>
    /// Unlike the fuzzy search, names are not deduplicated here, so a server listed in two files
    /// yields its addresses twice.
    /// </summary>
    private IEnumerable<MtEndpoint> SearchMt5ServersDatEndpoints(string serverGroup, string broker, string requestedServer)
    {
        if (_mt5Type == null)
            yield break;
        var load = Refl.Method(_mt5Type, "LoadServersDat", new[] { typeof(string) });
        if (load == null)
            yield break;
        foreach (var path in FindMt5ServersDatPaths())
        {
            object? parsed = null;
            try { parsed = load.Invoke(null, new object[] { path }); } catch { continue; }
            if (parsed is not IEnumerable enumerable)
                continue;
            foreach (var server in enumerable)
            {
                var foundName = Mt5ServerDisplayName(server);
                if (!Mt5ServerMatches(foundName, serverGroup, broker, requestedServer))
                    continue;
                foreach (var found in EnumerateMt5ServerAccesses(server, $"servers.dat:{foundName}"))
                    yield return found;
            }
        }
    }

    /// <summary>
    /// Uses ServerInfo.ServerName, then ServerInfoEx.ServerName; a missing info object is replaced
    /// by a bare object, which has no ServerName property. An empty string means no name, and
    /// Mt5ServerMatches rejects it.
    /// </summary>
    private static string Mt5ServerDisplayName(object server)
    {
        var info = GetPropertyValue(server, "ServerInfo");
        var infoEx = GetPropertyValue(server, "ServerInfoEx");
        return GetPropertyValue(info ?? new object(), "ServerName")?.ToString()
            ?? GetPropertyValue(infoEx ?? new object(), "ServerName")?.ToString()
            ?? "";
    }

    /// <summary>
    /// Checks, in order, a match on serverGroup, the broker text appearing in the found name, and a
    /// match on the requested server; a blank serverGroup or broker skips that check.
    /// </summary>
    private static bool Mt5ServerMatches(string found, string serverGroup, string broker, string requestedServer)
    {
        if (string.IsNullOrWhiteSpace(found))
            return false;
        if (!string.IsNullOrWhiteSpace(serverGroup) && ServerNameMatches(found, serverGroup, serverGroup))
            return true;
        if (!string.IsNullOrWhiteSpace(broker) && found.Contains(broker, StringComparison.OrdinalIgnoreCase))
            return true;
        return ServerNameMatches(found, requestedServer, requestedServer);
    }

    /// <summary>
    /// Yields each servers.dat path once, compared case-insensitively: first per-terminal config
    /// folders under the user's application data, then files under the common application data
    /// folder, then two fixed spots under PAIRS_TRADING_ROOT when that variable is set.
    /// </summary>
    private static IEnumerable<string> FindMt5ServersDatPaths()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal");
        if (Directory.Exists(appData))
        {
            foreach (var dir in Directory.EnumerateDirectories(appData))
            {
                var path = Path.Combine(dir, "config", "servers.dat");
                if (File.Exists(path) && seen.Add(path))
                    yield return path;
            }
        }
        var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MetaQuotes", "Terminal");
        foreach (var path in FindServersDatUnder(common))
        {
            if (seen.Add(path))
                yield return path;
        }
        var trading = Environment.GetEnvironmentVariable("PAIRS_TRADING_ROOT");
        if (!string.IsNullOrWhiteSpace(trading))
        {
            foreach (var candidate in new[] { Path.Combine(trading, "servers.dat"), Path.Combine(trading, "DLL_New", "servers.dat") })
            {
                if (File.Exists(candidate) && seen.Add(candidate))
                    yield return candidate;
            }
        }
    }

    /// <summary>
    /// The host field wins over the server argument, and an explicit port field overrides both the
    /// parsed port and fallbackPort.
    /// </summary>
    private static (string Host, int Port) DirectHost(JsonElement account, string server, int fallbackPort)
    {
        var (host, port) = SplitHostPort(OptionalString(account, "host") ?? server, fallbackPort);
        return (host, OptionalInt(account, "port") ?? port);
    }

    /// <summary>A trimmed non-blank string field, else null.</summary>
    private static string? OptionalString(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        var s = el.GetString()?.Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>An integer field given as a number or as numeric text, else null.</summary>
    private static int? OptionalInt(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n))
            return n;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString()?.Trim(), out n))
            return n;
        return null;
    }

    /// <summary>
    /// Appends in call order, which is the try order. A blank host, a port outside 1..65535 or a
    /// host:port already listed is skipped.
    /// </summary>
    private static void AddEndpoint(List<MtEndpoint> list, string host, int port, string source)
    {
        host = (host ?? "").Trim();
        if (host.Length == 0 || port < 1 || port > 65535)
            return;
        if (list.Any(e => e.Host == host && e.Port == port))
            return;
        list.Add(new MtEndpoint(host, port, source));
    }

    /// <summary>"host:port" gives both parts; a missing or bad port gives defaultPort.</summary>
    private static (string Host, int Port) SplitHostPort(string value, int defaultPort)
    {
        var s = (value ?? "").Trim();
        var colon = s.LastIndexOf(':');
        // A bare IPv6 literal has several colons and no port.
        if (colon <= 0 || (s.IndexOf(':') != colon && !s.StartsWith('[')))
            return (s.Trim('[', ']'), defaultPort);
        var host = s[..colon].Trim().Trim('[', ']');
        return int.TryParse(s[(colon + 1)..], out var port) && port is > 0 and <= 65535
            ? (host, port)
            : (host, defaultPort);
    }

    /// <summary>
    /// True for an IP literal or a dotted DNS name; false for server display names such as
    /// "Broker-Demo" and for blanks.
    /// </summary>
    private static bool LooksLikeNetworkHost(string host)
    {
        var h = (host ?? "").Trim();
        if (h.Length == 0)
            return false;
        if (System.Net.IPAddress.TryParse(h, out var ip))
            return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 || h.Count(c => c == '.') == 3;
        var tld = h[(h.LastIndexOf('.') + 1)..];
        return h.Contains('.') && Uri.CheckHostName(h) == UriHostNameType.Dns && tld.Length >= 2 && tld.All(char.IsLetter);
    }

    /// <summary>
    /// The server name itself, then its company part (before '-') without Demo/Live/Real and
    /// trailing digits; "Broker-Live3" gives "Broker-Live3" and "Broker".
    /// </summary>
    private static IEnumerable<string> Mt4BrokerSearchTerms(string server)
    {
        var s = (server ?? "").Trim();
        if (s.Length == 0)
            yield break;
        yield return s;
        var company = System.Text.RegularExpressions.Regex.Replace(s.Split('-')[0], @"(?i)\b(demo|live|real)\b", " ");
        company = company.TrimEnd(' ', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Trim();
        if (company.Any(char.IsLetter) && !string.Equals(company, s, StringComparison.OrdinalIgnoreCase))
            yield return company;
    }

    /// <summary>
    /// Asks the MT4 library's broker search for term and yields the access addresses of the servers
    /// that match the requested one (443 when an address has no port). Any failure yields nothing.
    /// </summary>
    private IEnumerable<MtEndpoint> SearchMt4BrokerEndpoints(string term, string server)
    {
        var found = new List<MtEndpoint>();
        try
        {
            var search = Refl.Method(_mt4BrokerType, "Search", typeof(string));
            if (search?.Invoke(null, new object[] { term }) is not IEnumerable results)
                return found;
            foreach (var result in results)
            {
                var name = GetMemberValue(result, "Name")?.ToString() ?? "";
                var match = ServerNameIsSpecific(server)
                    ? ServerNameMatches(name, server, server)
                    : NormalizeServerName(name).Contains(NormalizeServerName(server), StringComparison.Ordinal);
                if (!match || GetMemberValue(result, "Access") is not IEnumerable addresses)
                    continue;
                foreach (var address in addresses)
                {
                    var (host, port) = SplitHostPort(address?.ToString() ?? "", 443);
                    AddEndpoint(found, host, port, "broker-search:" + name);
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[connect_mt4] broker search {term}: {FriendlyError(ex)}");
        }
        return found;
    }

    /// <summary>Every servers.dat below root; a missing folder or an I/O error gives nothing.</summary>
    private static IEnumerable<string> FindServersDatUnder(string root)
    {
        try
        {
            if (!Directory.Exists(root))
                return Array.Empty<string>();
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
            return Directory.EnumerateFiles(root, "servers.dat", options).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>True when the name points at one server ("Broker-Live3"), false for a bare broker name.</summary>
    private static bool ServerNameIsSpecific(string requested)
    {
        var s = (requested ?? "").Trim();
        return s.Length > 0 && (s.Contains('-') || char.IsDigit(s[^1])
            || System.Text.RegularExpressions.Regex.IsMatch(s, @"(?i)(demo|live|real)"));
    }

    /// <summary>Equal ignoring case, or equal once both are normalized.</summary>
    private static bool ServerNameMatches(string found, string wanted, string requested)
    {
        if (string.IsNullOrWhiteSpace(found))
            return false;
        var f = NormalizeServerName(found);
        return string.Equals(found.Trim(), (wanted ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            || (f.Length > 0 && (f == NormalizeServerName(wanted) || f == NormalizeServerName(requested)));
    }

    /// <summary>Lower case without spaces or punctuation: "Broker - Live 3" gives "brokerlive3".</summary>
    private static string NormalizeServerName(string name)
        => new string((name ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Yields the non-blank string entries of onlineAccess; a missing or non-array value yields
    /// nothing. JsonElement.TryGetProperty throws when the account is not a JSON object, so account
    /// must be one.
    /// </summary>
    private static IEnumerable<string> AccessList(JsonElement account)
    {
        if (!account.TryGetProperty("onlineAccess", out var access))
            yield break;
        if (access.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in access.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                continue;
            var value = item.GetString();
            if (!string.IsNullOrWhiteSpace(value))
                yield return value!;
        }
    }
}
