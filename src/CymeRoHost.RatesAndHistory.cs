/*
 * Serves price-bar requests and rebuilds closed-trade history. The three request handlers read a
 * JSON body, pick the account session and read numeric options through JsonIntOrDefault with
 * per-handler defaults and bounds. They return the bar lists from FetchOneSymbol or
 * FetchOneSymbolBefore wrapped by Ok, or an Error result on bad input. The history helpers reach a
 * terminal API object only by reflection: order-history and closed-order calls are mapped item by
 * item through MapOrderToHistoryRecord, while deal lists are gathered, grouped by position and
 * folded into one record per position. All history paths append to one record list and check one
 * seen-set of tickets, so the order in which they run decides which source wins for a given
 * ticket.
 */
#nullable enable
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;


internal sealed partial class CymeRoHost
{
    /// <summary>
    /// GetProperty throws when accountId or symbol is missing, and GetString throws on a non-string
    /// value; only a blank or whitespace symbol gets the Error result.
    /// </summary>
    private object GetRateOne(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString();
        var sh = Session(accountId);
        var symbol = root.GetProperty("symbol").GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(symbol)) return Error("symbol is required.");

        // Falls back to "H1" when timeframe is absent or JSON null; any other non-string value
        // makes GetString throw.
        var timeframe = root.TryGetProperty("timeframe", out var tfEl) ? (tfEl.GetString() ?? "H1") : "H1";
        // The last three arguments are the default and the bounds given to JsonIntOrDefault, here
        // 500 within 2 to 5000.
        var count = JsonIntOrDefault(root, "count", 500, 2, 5000);
        var minBars = JsonIntOrDefault(root, "minBars", 50, 2, 5000);
        var timeoutMs = JsonIntOrDefault(root, "timeoutMs", 20000, 5000, 60000);

        // Ok is returned even when the fetch reports an error; the error and the fetch log travel
        // in the payload, and barCount is the length of Closes.
        var (bars, usedKind, warnings, error) = FetchOneSymbol(sh, symbol, timeframe, count, minBars, timeoutMs);
        return Ok(new
        {
            symbol,
            resolved = usedKind,
            opens = bars.Opens,
            highs = bars.Highs,
            lows = bars.Lows,
            closes = bars.Closes,
            times = bars.Times,
            barCount = bars.Closes.Count,
            fetchLog = warnings,
            error,
        });
    }

    /// <summary>
    /// Same request shape as GetRateOne but asks for bars ending at untilTime, with a larger count
    /// default of 2000 bounded to 100 to 5000.
    /// </summary>
    private object GetRateBefore(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString();
        var sh = Session(accountId);
        var symbol = root.GetProperty("symbol").GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(symbol)) return Error("symbol is required.");

        var timeframe = root.TryGetProperty("timeframe", out var tfEl) ? (tfEl.GetString() ?? "H1") : "H1";
        var count = JsonIntOrDefault(root, "count", 2000, 100, 5000);
        JsonIntOrDefault(root, "timeoutMs", 20000, 5000, 60000);

        long untilUnix = 0;
        // untilTime may be a JSON number or a numeric string, so "1000" gives 1000, while "abc"
        // leaves 0; GetInt64 throws on a number with a fraction.
        if (root.TryGetProperty("untilTime", out var utEl))
        {
            if (utEl.ValueKind == JsonValueKind.Number)
                untilUnix = utEl.GetInt64();
            else if (utEl.ValueKind == JsonValueKind.String &&
                     long.TryParse(utEl.GetString(), out var parsed))
                untilUnix = parsed;
        }

        // Absent, unparsable, zero and negative values all end here.
        if (untilUnix <= 0) return Error("untilTime is required.");

        var untilTime = DateTimeOffset.FromUnixTimeSeconds(untilUnix).UtcDateTime;
        Console.Error.WriteLine($"[get_rate_before] {symbol} ({timeframe}, n={count}, until={untilTime:u})");

        var (bars, usedKind, warning) = FetchOneSymbolBefore(sh, symbol, timeframe, count, untilTime);
        // oldestTime is the first entry of Times, or 0 when no bars came back.
        var firstTime = bars.Times.Count > 0 ? bars.Times[0] : 0L;

        return Ok(new
        {
            symbol,
            resolved = usedKind,
            opens = bars.Opens,
            highs = bars.Highs,
            lows = bars.Lows,
            closes = bars.Closes,
            times = bars.Times,
            barCount = bars.Closes.Count,
            oldestTime = firstTime,
            error = warning,
        });
    }

    /// <summary>
    /// Both symbols are required; a null or blank value for either gives one shared Error result.
    /// </summary>
    private object GetRatesPair(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString();
        var sh = Session(accountId);
        var symA = root.GetProperty("symbolA").GetString()?.Trim();
        var symB = root.GetProperty("symbolB").GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(symA) || string.IsNullOrWhiteSpace(symB)) return Error("symbolA and symbolB are required.");

        var timeframe = root.TryGetProperty("timeframe", out var tfEl) ? (tfEl.GetString() ?? "H1") : "H1";
        var count = JsonIntOrDefault(root, "count", 500, 2, 5000);
        var minBars = JsonIntOrDefault(root, "minBars", 50, 2, 5000);
        // The timeout bounds here are 3000 to 90000, wider than the single-symbol handlers.
        var timeoutMs = JsonIntOrDefault(root, "timeoutMs", 20000, 3000, 90000);

        // Each symbol is fetched in turn with the same options, and each side's error is reported
        // separately as errorA and errorB.
        var (barsA, usedA, warnA, errA) = FetchOneSymbol(sh, symA, timeframe, count, minBars, timeoutMs);
        var (barsB, usedB, warnB, errB) = FetchOneSymbol(sh, symB, timeframe, count, minBars, timeoutMs);

        // fetchLog holds A's warnings followed by B's, with no marker between them.
        var warnings = new List<string>();
        warnings.AddRange(warnA);
        warnings.AddRange(warnB);

        return Ok(new
        {
            symbolA = symA,
            resolvedA = usedA,
            opensA = barsA.Opens,
            highsA = barsA.Highs,
            lowsA = barsA.Lows,
            closesA = barsA.Closes,
            timesA = barsA.Times,
            barCountA = barsA.Closes.Count,
            errorA = errA,
            symbolB = symB,
            resolvedB = usedB,
            opensB = barsB.Opens,
            highsB = barsB.Highs,
            lowsB = barsB.Lows,
            closesB = barsB.Closes,
            timesB = barsB.Times,
            barCountB = barsB.Closes.Count,
            errorB = errB,
            fetchLog = warnings
        });
    }


    /// <summary>
    /// Maps one raw history item and appends it unless it has no closing time, closed before the
    /// cutoff, or repeats a ticket already in seen.
    /// </summary>
    private static void AddMt5HistoryMapped(object? item, DateTime? cutoffUtc,
        List<Dictionary<string, object?>> list, HashSet<long> seen)
    {
        if (item == null)
            return;
        var rec = MapOrderToHistoryRecord(item);
        if (rec == null)
            return;
        // The mapper already fills closeTime from openTime, so an item is dropped here only when
        // neither time produced text.
        var ct = rec.GetValueOrDefault("closeTime")?.ToString();
        if (string.IsNullOrWhiteSpace(ct))
            return;
        // The cutoff applies only when the text parses; an unparsable time keeps the item.
        // ToUniversalTime treats an Unspecified kind as local time, so cutoffUtc is compared as
        // UTC.
        if (cutoffUtc.HasValue &&
            DateTime.TryParse(ct, out var closed) &&
            closed.ToUniversalTime() < cutoffUtc.Value)
            return;
        // The mapper only returns records with a positive ticket, and seen.Add returns false on a
        // repeat, so the first source to add a ticket wins.
        var ticket = Convert.ToInt64(rec.GetValueOrDefault("ticket") ?? 0L);
        if (ticket > 0 && !seen.Add(ticket))
            return;
        list.Add(rec);
    }

    /// <summary>
    /// Probes the API for order-history methods by name and signature, mapping each returned item
    /// with from as the cutoff.
    /// </summary>
    private static void TryMt5DownloadOrderHistory(object api, DateTime from, DateTime to,
        List<Dictionary<string, object?>> list, HashSet<long> seen, List<object> collectedDeals)
    {
        // Every non-null raw item goes into collectedDeals whether or not it maps, keeping it for
        // a later deal-based pass.
        void AddBatch(object? raw)
        {
            if (raw is not System.Collections.IEnumerable batch)
                return;
            foreach (var item in batch)
            {
                if (item == null)
                    continue;
                collectedDeals.Add(item);
                AddMt5HistoryMapped(item, from, list, seen);
            }
        }

        // Every public instance overload with these names is tried; overloads matching neither
        // signature below are skipped without a log.
        foreach (var method in api.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                     .Where(m => m.Name is "DownloadOrderHistory" or "GetOrderHistory" or "HistoryOrders"))
        {
            var ps = method.GetParameters();
            try
            {
                // Expected shape is (from, to, an enum kind, a bool).
                if (ps.Length == 4
                    && ps[0].ParameterType == typeof(DateTime)
                    && ps[1].ParameterType == typeof(DateTime)
                    && ps[3].ParameterType == typeof(bool))
                {
                    var before = list.Count;
                    object closeTimeKind;
                    try
                    {
                        // The kind is found by name, falling back to its numeric value 1; if the
                        // parameter is not an enum both calls throw and the outer catch logs and
                        // moves on.
                        closeTimeKind = Enum.Parse(ps[2].ParameterType, "CloseTime");
                    }
                    catch
                    {
                        closeTimeKind = Enum.ToObject(ps[2].ParameterType, 1);
                    }

                    var raw1 = method.Invoke(api, new object?[] { from, to, closeTimeKind, false });
                    AddBatch(raw1);

                    // Retries with the open-time kind and true only when the first call mapped no
                    // new record; before counts mapped records, so raw items from the first call
                    // are still collected.
                    if (list.Count == before)
                    {
                        object hkOpenTime;
                        try
                        {
                            hkOpenTime = Enum.Parse(ps[2].ParameterType, "OpenTime");
                        }
                        catch
                        {
                            hkOpenTime = Enum.ToObject(ps[2].ParameterType, 0);
                        }

                        var raw2 = method.Invoke(api, new object?[] { from, to, hkOpenTime, true });
                        AddBatch(raw2);
                    }
                }
                else if (ps.Length == 2 && ps[0].ParameterType == typeof(DateTime) && ps[1].ParameterType == typeof(DateTime))
                {
                    var raw = method.Invoke(api, new object?[] { from, to });
                    AddBatch(raw);
                }
            }
            catch (Exception ex)
            {
                // The inner message is preferred because Invoke wraps exceptions thrown by the
                // called method.
                Console.Error.WriteLine($"[get_history_orders] MT5 {method.Name}({ps.Length}): {ex.InnerException?.Message ?? ex.Message}");
            }
        }
    }

    /// <summary>
    /// Calls a parameterless ClosedOrders method if Refl.Method finds one and maps each item
    /// against the cutoff; any failure is logged and ends this path.
    /// </summary>
    private static void TryMt5ClosedOrders(object api, DateTime cutoff, List<Dictionary<string, object?>> list, HashSet<long> seen)
    {
        try
        {
            var m = Refl.Method(api.GetType(), "ClosedOrders", Type.EmptyTypes);
            if (m == null)
                return;
            if (m.Invoke(api, null) is not System.Collections.IEnumerable batch)
                return;
            foreach (var item in batch)
                AddMt5HistoryMapped(item, cutoff, list, seen);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[get_history_orders] MT5 ClosedOrders: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    /// <summary>
    /// Reduces a deal's entry to a code: 0 for In, 1 for Out or OutBy, 2 for InOut, -1 when
    /// unknown; other numbers pass through unchanged.
    /// </summary>
    private static int ResolveMt5DealEntry(object deal)
    {
        var raw = GetMemberValue(deal, "Entry")
            ?? GetMemberValue(deal, "Direction");
        if (raw == null)
            return -1;
        // An enum gives its numeric value, not its name, so for example a member with value 3
        // yields 3, which the callers treat as closing along with 1.
        if (raw is Enum e)
            return Convert.ToInt32(e);
        if (raw is int i)
            return i;
        if (raw is long l)
            return (int)l;
        // Text is matched by name ignoring case, then parsed as a number; "7" gives 7, "abc" gives
        // -1.
        var s = raw.ToString() ?? "";
        if (s.Equals("Out", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("OutBy", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (s.Equals("In", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (s.Equals("InOut", StringComparison.OrdinalIgnoreCase))
            return 2;
        return int.TryParse(s, out var n) ? n : -1;
    }

    /// <summary>
    /// Decides whether a deal is a buy or sell trade rather than another kind of entry, reading
    /// Action, then Type, then DealType.
    /// </summary>
    private static bool IsMt5TradeDeal(object deal)
    {
        var raw = GetMemberValue(deal, "Action")
            ?? GetMemberValue(deal, "Type")
            ?? GetMemberValue(deal, "DealType");
        if (raw == null)
            return false;
        var s = raw.ToString() ?? "";
        // Text containing Buy or Sell counts unless it also contains Cancel.
        if (s.Contains("Buy", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Sell", StringComparison.OrdinalIgnoreCase))
        {
            if (s.Contains("Cancel", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        // Otherwise only the numeric values 0 and 1 count; non-numeric text makes Convert throw
        // and gives false, and "2" gives false.
        try
        {
            var n = Convert.ToInt32(raw);
            return n is 0 or 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Asks the API for deal history one calendar month at a time through a RequestDealHistory(int,
    /// int, list) overload, if one exists.
    /// </summary>
    private static void TryMt5RequestDealHistoryByMonth(object api, DateTime from, DateTime to, List<object> collected)
    {
        MethodInfo? requestDealHistory = null;
        foreach (var method in api.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                     .Where(m => m.Name == "RequestDealHistory"))
        {
            var ps = method.GetParameters();
            if (ps.Length == 3
                && ps[0].ParameterType == typeof(int)
                && ps[1].ParameterType == typeof(int)
                && typeof(System.Collections.IList).IsAssignableFrom(ps[2].ParameterType))
            {
                requestDealHistory = method;
                break;
            }
        }

        if (requestDealHistory == null)
            return;

        // The element type comes from the list parameter's generic argument; a non-generic list
        // parameter falls back to a type looked up by name in the API's assembly.
        var dealType = requestDealHistory.GetParameters()[2].ParameterType
            .GetGenericArguments().FirstOrDefault()
            ?? api.GetType().Assembly.GetType("mtapi.mt5.DealInternal");
        if (dealType == null)
            return;

        // One list is passed to every monthly call and read only after the loop, so rows from all
        // months accumulate in it.
        var listType = typeof(List<>).MakeGenericType(dealType);
        var outList = (System.Collections.IList)Activator.CreateInstance(listType)!;
        // The cursor starts on the first day of from's month and runs to to's month inclusive;
        // from in November and to in February of the next year gives four calls. When to is
        // earlier than from, nothing is requested.
        for (var cursor = new DateTime(from.Year, from.Month, 1);
             cursor <= new DateTime(to.Year, to.Month, 1);
             cursor = cursor.AddMonths(1))
        {
            try
            {
                requestDealHistory.Invoke(api, new object?[] { cursor.Year, cursor.Month, outList });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(
                    $"[get_history_orders] RequestDealHistory {cursor:yyyy-MM}: {ex.InnerException?.Message ?? ex.Message}");
            }
        }

        foreach (var row in outList)
        {
            if (row != null)
                collected.Add(row);
        }
    }

    /// <summary>
    /// Rebuilds one closed-trade record per position from deals gathered out of preloaded items, a
    /// cached deal list and monthly requests.
    /// </summary>
    private static void TryMt5DealsAsHistory(object api, DateTime cutoff, DateTime to,
        List<Dictionary<string, object?>> list, HashSet<long> seen,
        List<object>? preloadedDeals = null)
    {
        var fromCache = new List<object>();
        if (preloadedDeals != null)
            fromCache.AddRange(preloadedDeals);

        // Only the first parameterless method with one of these names is read; the loop breaks
        // after it whether or not the call succeeded.
        foreach (var method in api.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                     .Where(m => m.Name is "GetDeals" or "Deals" or "HistoryDeals"))
        {
            if (method.GetParameters().Length != 0)
                continue;
            try
            {
                if (method.Invoke(api, null) is System.Collections.IEnumerable deals)
                {
                    foreach (var d in deals)
                    {
                        if (d != null)
                            fromCache.Add(d);
                    }
                }
            }
            catch
            {
                // optional fallback path
            }

            break;
        }

        TryMt5RequestDealHistoryByMonth(api, cutoff, to, fromCache);

        if (fromCache.Count == 0)
            return;

        // Deals older than the cutoff or not buy/sell trades are dropped; deals with no time at
        // all are kept. A deal met again under the same ticket and time (the cached list and the
        // monthly requests both return it) counts once.
        var byPosition = new Dictionary<long, List<object>>();
        var dealTickets = new HashSet<(long, DateTime?)>();
        foreach (var d in fromCache)
        {
            if (d == null || !IsMt5TradeDeal(d))
                continue;
            var dealTime = GetOrderCloseTime(d) ?? GetOrderOpenTime(d);
            if (dealTime.HasValue && dealTime.Value.ToUniversalTime() < cutoff.ToUniversalTime())
                continue;
            var dealTicket = Convert.ToInt64(GetMemberValue(d, "Deal") ?? GetMemberValue(d, "TicketNumber") ?? GetMemberValue(d, "Ticket") ?? 0L);
            if (dealTicket > 0 && !dealTickets.Add((dealTicket, dealTime)))
                continue;

            // The grouping key prefers position members, then order, ticket and deal members.
            var pos = Convert.ToInt64(
                GetMemberValue(d, "PositionTicket")
                ?? GetMemberValue(d, "PositionId")
                ?? GetMemberValue(d, "Position")
                ?? GetMemberValue(d, "OrderTicket")
                ?? GetMemberValue(d, "Order")
                ?? GetMemberValue(d, "TicketNumber")
                ?? GetMemberValue(d, "Ticket")
                ?? GetMemberValue(d, "Deal")
                ?? 0L);
            // Without a key, only an exit deal (entry 1) becomes a record of its own, deduplicated
            // by its ticket; other keyless deals are dropped.
            if (pos <= 0)
            {
                if (ResolveMt5DealEntry(d) == 1)
                {
                    var single = MapOrderToHistoryRecord(d);
                    if (single != null)
                    {
                        var singleTicket = Convert.ToInt64(single.GetValueOrDefault("ticket") ?? 0L);
                        if (singleTicket > 0 && seen.Add(singleTicket))
                            list.Add(single);
                    }
                }

                continue;
            }
            if (!byPosition.ContainsKey(pos))
                byPosition[pos] = new List<object>();
            byPosition[pos].Add(d);
        }

        foreach (var pair in byPosition)
        {
            var deals = pair.Value;
            // A group is skipped when it has no exit-like deal (1, 2 or 3) and fewer than two
            // deals, so a lone opening deal is left out.
            if (!deals.Any(d => ResolveMt5DealEntry(d) is 1 or 2 or 3) && deals.Count < 2)
                continue;
            // seen also holds tickets added by the order-based paths, so a position id equal to an
            // earlier ticket is skipped.
            if (!seen.Add(pair.Key))
                continue;

            // Profit, commission and swap are summed over every deal in the group; a deal lacking
            // a member adds 0.
            var totalProfit = 0.0;
            var totalComm = 0.0;
            var totalSwap = 0.0;
            foreach (var d in deals)
            {
                totalProfit += ReadNumericMember(d, "Profit") ?? 0;
                totalComm += ReadNumericMember(d, "Commission") ?? 0;
                totalSwap += ReadNumericMember(d, "Swap", "Storage") ?? 0;
            }

            // The opening deal is the first entry-0 deal, else the earliest by open time; the
            // closing deal is the first entry-1 or entry-3 deal, else the latest by close or open
            // time.
            var openDeal = deals.FirstOrDefault(d => ResolveMt5DealEntry(d) == 0)
                ?? deals.OrderBy(d => GetOrderOpenTime(d) ?? DateTime.MaxValue).First();
            var closeDeal = deals.FirstOrDefault(d => ResolveMt5DealEntry(d) is 1 or 3)
                ?? deals.OrderByDescending(d => GetOrderCloseTime(d) ?? GetOrderOpenTime(d) ?? DateTime.MinValue).First();

            // The record starts from the closing deal's mapping, then the fields below overwrite
            // it with group-wide values and the position id as ticket.
            var rec = MapOrderToHistoryRecord(closeDeal ?? deals[0]);
            if (rec == null)
                continue;

            rec["ticket"] = pair.Key;
            rec["profit"] = Math.Round(totalProfit, 2);
            rec["commission"] = Math.Round(totalComm, 2);
            rec["swap"] = Math.Round(totalSwap, 2);
            rec["totalPnl"] = Math.Round(totalProfit + totalComm + totalSwap, 2);

            var bestComment = PickBestHistoryComment(deals);
            if (!string.IsNullOrWhiteSpace(bestComment))
                rec["comment"] = bestComment;
            // The first positive magic value across the group is used; otherwise the mapped value
            // stays.
            var magicVal = deals
                .Select(d => Convert.ToInt64(
                    GetMemberValue(d, "MagicNumber")
                    ?? GetMemberValue(d, "Magic")
                    ?? GetMemberValue(d, "ExpertId")
                    ?? 0L))
                .FirstOrDefault(m => m > 0);
            if (magicVal > 0)
                rec["magic"] = magicVal;

            // Open price, open time and volume come from the opening deal; the existing openTime
            // is kept when formatting yields null.
            if (openDeal != null)
            {
                var openPx = ReadNumericMember(openDeal, "OpenPrice", "Price", "PriceOpen") ?? 0;
                if (openPx > 0)
                    rec["priceOpen"] = Math.Round(openPx, 5);
                rec["openTime"] = FormatDateTime(GetOrderOpenTime(openDeal) ?? GetOrderCloseTime(openDeal)) ?? rec["openTime"];
                var openLots = ReadNumericMember(openDeal, "Lots", "Volume");
                if (openLots is > 0)
                    rec["volume"] = NormalizeHistoryVolume(openLots.Value);
            }

            // For the closing deal Price is read before OpenPrice, the reverse of the mapper's
            // order for priceOpen.
            var closePx = ReadNumericMember(closeDeal, "Price", "OpenPrice", "ClosePrice", "PriceClose") ?? 0;
            if (closePx > 0)
                rec["priceClose"] = Math.Round(closePx, 5);
            rec["closeTime"] = FormatDateTime(GetOrderCloseTime(closeDeal) ?? GetOrderOpenTime(closeDeal)) ?? rec["closeTime"];

            // Stop loss and take profit take the first positive value found across the group and
            // are written under both key spellings.
            var sl = deals.Select(d => ReadNumericMember(d, "StopLoss", "SL", "PriceSL", "sl", "S/L") ?? 0)
                .FirstOrDefault(v => v > 0);
            var tp = deals.Select(d => ReadNumericMember(d, "TakeProfit", "TP", "PriceTP", "tp", "T/P") ?? 0)
                .FirstOrDefault(v => v > 0);
            if (sl > 0)
            {
                rec["sl"] = Math.Round(sl, 5);
                rec["stopLoss"] = Math.Round(sl, 5);
            }

            if (tp > 0)
            {
                rec["tp"] = Math.Round(tp, 5);
                rec["takeProfit"] = Math.Round(tp, 5);
            }

            list.Add(rec);
        }
    }

    /// <summary>
    /// Picks the comment with the highest score: slash or underscore +3, '#' +2, "Pairs" +2,
    /// "Close" -2. "Pairs_A/B #1" scores 7.
    /// </summary>
    private static string? PickBestHistoryComment(IEnumerable<object> deals)
    {
        var best = "";
        var bestScore = -1;
        foreach (var d in deals)
        {
            var c = GetMemberValue(d, "Comment")?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(c))
                continue;
            var score = 0;
            if (c.Contains('/') || c.Contains('_'))
                score += 3;
            if (c.Contains('#'))
                score += 2;
            if (c.Contains("Pairs", StringComparison.OrdinalIgnoreCase))
                score += 2;
            if (c.Contains("Close", StringComparison.OrdinalIgnoreCase))
                score -= 2;
            // Strictly greater, so ties keep the earlier comment; with bestScore starting at -1, a
            // comment scoring -2 such as "Close" alone is never picked and an empty string is
            // returned.
            if (score > bestScore)
            {
                bestScore = score;
                best = c;
            }
        }

        return best;
    }

    /// <summary>
    /// Values of 100 or more are divided by 10000, so 1000 becomes 0.1 and 150 becomes 0.015;
    /// values below 100 pass through, and zero or negative give 0.
    /// </summary>
    private static double NormalizeHistoryVolume(double volume)
    {
        if (volume <= 0)
            return 0;
        if (volume >= 100)
            return Math.Round(volume / 10000.0, 8);
        return volume;
    }

    /// <summary>
    /// Builds a flat history record from an order or deal object by trying several member names for
    /// each field, or returns null when the item lacks a ticket or symbol, or carries no volume and
    /// no money movement.
    /// </summary>
    private static Dictionary<string, object?>? MapOrderToHistoryRecord(object order)
    {
        var ticket = Convert.ToInt64(
            GetMemberValue(order, "Ticket")
            ?? GetMemberValue(order, "TicketNumber")
            ?? GetMemberValue(order, "PositionTicket")
            ?? GetMemberValue(order, "PositionId")
            ?? GetMemberValue(order, "OrderTicket")
            ?? GetMemberValue(order, "Order")
            ?? GetMemberValue(order, "Deal")
            ?? GetMemberValue(order, "Position")
            ?? GetMemberValue(order, "Id")
            ?? 0L);
        if (ticket <= 0)
            return null;

        var symbol = GetMemberValue(order, "Symbol")?.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        var volume = NormalizeHistoryVolume(
            ReadNumericMember(order, "Lots", "CloseLots", "Volume", "Amount", "VolumeInitial") ?? 0.0);
        var profit = ReadNumericMember(order, "Profit") ?? 0.0;
        var commission = ReadNumericMember(order, "Commission") ?? 0.0;
        var swap = ReadNumericMember(order, "Swap", "Storage") ?? 0.0;

        // Amounts below 1e-9 in absolute value count as zero here.
        if (volume <= 0 && Math.Abs(profit) < 1e-9 && Math.Abs(commission) < 1e-9 && Math.Abs(swap) < 1e-9)
            return null;

        var totalPnl = profit + commission + swap;
        var priceOpen = ReadNumericMember(order, "OpenPrice", "PriceOpen", "Price") ?? 0.0;
        // The close price falls back to the open price when no close member is found.
        var priceClose = ReadNumericMember(order, "ClosePrice", "PriceClose", "PriceCurrent") ?? priceOpen;
        var sl = ReadNumericMember(order, "StopLoss", "SL", "PriceSL", "sl", "S/L") ?? 0.0;
        var tp = ReadNumericMember(order, "TakeProfit", "TP", "PriceTP", "tp", "T/P") ?? 0.0;
        // CloseComment is read only when Comment is missing entirely; an empty Comment stays
        // empty.
        var comment = GetMemberValue(order, "Comment")?.ToString()
                      ?? GetMemberValue(order, "CloseComment")?.ToString() ?? "";
        var magic = Convert.ToInt64(
            GetMemberValue(order, "MagicNumber")
            ?? GetMemberValue(order, "Magic")
            ?? GetMemberValue(order, "ExpertId")
            ?? 0L);
        var side = SideFromOrderType(GetMemberValue(order, "Type")
                                     ?? GetMemberValue(order, "DealType")
                                     ?? GetMemberValue(order, "Op")
                                     ?? GetMemberValue(order, "OrderType")
                                     ?? GetMemberValue(order, "Action"));
        var openTime = FormatDateTime(GetOrderOpenTime(order));
        // closeTime falls back to openTime, which AddMt5HistoryMapped relies on when it requires a
        // close time.
        var closeTime = FormatDateTime(GetOrderCloseTime(order)) ?? openTime;

        return new Dictionary<string, object?>
        {
            ["ticket"] = ticket,
            ["symbol"] = symbol,
            ["type"] = side,
            ["volume"] = volume,
            ["priceOpen"] = Math.Round(priceOpen, 5),
            ["priceClose"] = Math.Round(priceClose, 5),
            ["sl"] = Math.Round(sl, 5),
            ["tp"] = Math.Round(tp, 5),
            ["stopLoss"] = Math.Round(sl, 5),
            ["takeProfit"] = Math.Round(tp, 5),
            ["profit"] = Math.Round(profit, 2),
            ["commission"] = Math.Round(commission, 2),
            ["swap"] = Math.Round(swap, 2),
            ["totalPnl"] = Math.Round(totalPnl, 2),
            ["comment"] = comment,
            ["magic"] = magic,
            ["openTime"] = openTime,
            ["closeTime"] = closeTime
        };
    }

    /// <summary>
    /// Text containing Sell gives SELL; otherwise an int or long is SELL when odd, so 1 gives SELL
    /// and 4 gives BUY. A boxed enum is neither int nor long, so one whose name lacks Sell gives
    /// BUY, as do null and any other value.
    /// </summary>
    private static string SideFromOrderType(object? typeRaw)
    {
        if (typeRaw == null)
            return "BUY";
        var s = typeRaw.ToString() ?? "";
        if (s.Contains("Sell", StringComparison.OrdinalIgnoreCase))
            return "SELL";
        if (typeRaw is int i)
            return i % 2 == 1 ? "SELL" : "BUY";
        if (typeRaw is long l)
            return l % 2 == 1 ? "SELL" : "BUY";
        return "BUY";
    }
}
