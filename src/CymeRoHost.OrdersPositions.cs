/*
 * Lists open positions, pending orders and closed-trade history by calling SDK methods found by
 * reflection and mapping each raw order object into a string-keyed dictionary. Positions and
 * pending orders come from the same opened-orders call and are split by IsPendingOrderType.
 * MapOrderToPosition reshapes a history record for non-pending rows, while MapOrderToPending
 * builds its own record for pending ones. History lists are deduplicated by ticket and sorted
 * newest close time first. Date helpers turn DateTime, DateTimeOffset, Unix numbers or text into
 * DateTime values or fixed-format strings.
 */
using System.Reflection;


/// <summary>Orders & positions: MT4/MT5 position, pending-order and history-order
/// enumeration + mapping.</summary>
internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Returns an empty list when the client has no parameterless GetOpenedOrders or when anything
    /// throws; errors are logged, never raised. The raw count is compared with the mapped count
    /// only to log the case where every row was filtered out.
    /// </summary>
    private static List<Dictionary<string, object?>> Mt4GetPositions(object quoteClient)
    {
        var positions = new List<Dictionary<string, object?>>();
        try
        {
            var method = Refl.Method(quoteClient.GetType(), "GetOpenedOrders", Type.EmptyTypes);
            if (method is null) return positions;
            var result = method.Invoke(quoteClient, null);
            var rawOrders = EnumerateOrders(result);
            foreach (var raw in rawOrders)
            {
                var pos = MapOrderToPosition(raw);
                if (pos is not null) positions.Add(pos);
            }
            if (rawOrders.Count > 0 && positions.Count == 0)
                Console.Error.WriteLine($"[get_positions] MT4 raw={rawOrders.Count} mapped=0 (all filtered)");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[get_positions] MT4 exception: {ex.Message}");
        }
        return positions;
    }

    /// <summary>Invokes GetOpenedOrders() or GetOpenedOrders(enum = OpenTime, bool = true),
    /// then the fallback method names.</summary>
    private static object? InvokeMt5GetOpenedOrders(object api)
    {
        // Scan public overloads.
        Exception? lastError = null;
        // Overloads are tried in reflection order, and the first that invokes without throwing
        // wins. A two-argument overload needs an enum first and a bool second. The enum gets its
        // OpenTime member, or the value 0 when that member does not exist, and the bool is true.
        foreach (var m in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (m.Name != "GetOpenedOrders") continue;
            var ps = m.GetParameters();
            try
            {
                if (ps.Length == 0) return m.Invoke(api, null);
                if (ps.Length == 2
                    && ps[0].ParameterType.IsEnum
                    && ps[1].ParameterType == typeof(bool))
                {
                    object enumVal;
                    try { enumVal = Enum.Parse(ps[0].ParameterType, "OpenTime"); }
                    catch { enumVal = Enum.ToObject(ps[0].ParameterType, 0); }
                    return m.Invoke(api, [enumVal, true]);
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps the SDK's own exception in a TargetInvocationException, so the
                // inner one is kept. Only the most recent failure is kept, for the log line below.
                lastError = ex.InnerException ?? ex;
            }
        }

        // Fallback parameterless methods
        foreach (var name in new[] { "OpenedOrders", "GetOpenOrders", "OpenOrders" })
        {
            var method = Refl.Method(api.GetType(), name, Type.EmptyTypes);
            if (method is null) continue;
            try { return method.Invoke(api, null); }
            catch (Exception ex) { lastError = ex.InnerException ?? ex; }
        }

        // Returns null when nothing could be invoked. The log separates a failed call from the
        // case where no matching method existed.
        if (lastError is not null)
            Console.Error.WriteLine($"[get_positions] InvokeMt5GetOpenedOrders failed: {lastError.Message}");
        else
            Console.Error.WriteLine("[get_positions] MT5 GetOpenedOrders overload not found");
        return null;
    }

    /// <summary>
    /// Errors are logged with the inner message, and an empty or partial list is returned. The log
    /// lines separate four cases: a null result, an empty sequence, all rows filtered out, and
    /// partial filtering.
    /// </summary>
    private static List<Dictionary<string, object?>> Mt5GetPositions(object api)
    {
        var positions = new List<Dictionary<string, object?>>();
        try
        {
            // Refresh account profit first.
            try { Refl.Method(api.GetType(), "UpdateAccountProfit", Type.EmptyTypes)?.Invoke(api, null); }
            catch { /* optional */ }

            var result = InvokeMt5GetOpenedOrders(api);
            var rawOrders = EnumerateOrders(result);
            foreach (var raw in rawOrders)
            {
                var pos = MapOrderToPosition(raw);
                if (pos is not null) positions.Add(pos);
            }

            if (result is null)
                Console.Error.WriteLine("[get_positions] MT5 GetOpenedOrders returned null");
            else if (rawOrders.Count == 0)
                Console.Error.WriteLine($"[get_positions] MT5 raw=0 type={result.GetType().Name}");
            else if (positions.Count == 0)
                Console.Error.WriteLine($"[get_positions] MT5 raw={rawOrders.Count} mapped=0 (all filtered)");
            else if (rawOrders.Count != positions.Count)
                Console.Error.WriteLine($"[get_positions] MT5 raw={rawOrders.Count} mapped={positions.Count}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[get_positions] MT5 exception: {ex.InnerException?.Message ?? ex.Message}");
        }
        return positions;
    }

    /// <summary>
    /// Returns null for pending orders and for rows that MapOrderToHistoryRecord rejects.
    /// priceCurrent takes priceClose when present, else priceOpen. The close-only keys priceClose,
    /// commission, totalPnl and closeTime are then removed.
    /// </summary>
    private static Dictionary<string, object?>? MapOrderToPosition(object order)
    {
        if (IsPendingOrderType(order)) return null;
        var rec = MapOrderToHistoryRecord(order);
        if (rec is null) return null;
        rec["priceCurrent"] = rec.GetValueOrDefault("priceClose") ?? rec.GetValueOrDefault("priceOpen");
        rec.Remove("priceClose");
        rec.Remove("commission");
        rec.Remove("totalPnl");
        rec.Remove("closeTime");
        // When the record has no openTime, the open time is read directly from the order. If
        // either source yields a value, both openTime and time are set to it.
        var openTime = rec.GetValueOrDefault("openTime")?.ToString();
        if (string.IsNullOrWhiteSpace(openTime))
            openTime = FormatDateTime(GetOrderOpenTime(order));
        if (!string.IsNullOrWhiteSpace(openTime))
        {
            rec["openTime"] = openTime;
            rec["time"] = openTime;
        }
        // Swap is filled from Swap or Storage, rounded to 2 places, only when the record lacks it
        // or holds null; a missing value becomes 0.
        if (!rec.ContainsKey("swap") || rec["swap"] is null)
            rec["swap"] = Math.Round(ReadNumericMember(order, "Swap", "Storage") ?? 0, 2);
        return rec;
    }

    /// <summary>
    /// Returns null unless the row is pending and has a positive ticket, a non-blank symbol and a
    /// positive normalized volume. The ticket is the first non-null of Ticket, Order, Deal,
    /// PositionId and Id.
    /// </summary>
    private static Dictionary<string, object?>? MapOrderToPending(object order)
    {
        if (!IsPendingOrderType(order)) return null;
        var ticket = Convert.ToInt64(
            GetMemberValue(order, "Ticket")
            ?? GetMemberValue(order, "Order")
            ?? GetMemberValue(order, "Deal")
            ?? GetMemberValue(order, "PositionId")
            ?? GetMemberValue(order, "Id")
            ?? 0L);
        if (ticket <= 0) return null;
        var symbol = (GetMemberValue(order, "Symbol")?.ToString() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        var volume = NormalizeHistoryVolume(ReadNumericMember(order, "Lots", "Volume", "VolumeInitial") ?? 0);
        if (volume <= 0) return null;
        // Price, stop loss and take profit default to 0 and are rounded to 5 decimals.
        var price = ReadNumericMember(order, "OpenPrice", "PriceOpen", "Price", "PriceOrder") ?? 0;
        var sl = ReadNumericMember(order, "StopLoss", "SL", "PriceSL") ?? 0;
        var tp = ReadNumericMember(order, "TakeProfit", "TP", "PriceTP") ?? 0;
        var comment = GetMemberValue(order, "Comment")?.ToString() ?? "";
        var magic = Convert.ToInt64(
            GetMemberValue(order, "MagicNumber")
            ?? GetMemberValue(order, "Magic")
            ?? GetMemberValue(order, "ExpertId")
            ?? 0L);
        var openTime = FormatDateTime(GetOrderOpenTime(order)) ?? "";
        var exp = CoerceDateTime(GetMemberValue(order, "Expiration") ?? GetMemberValue(order, "ExpirationTime"));
        // Expiration is kept only when its year is later than 2000. Otherwise, including when it
        // is missing, it becomes an empty string.
        var expiration = exp.HasValue && exp.Value.Year > 2000
            ? FormatDateTime(exp.Value) ?? ""
            : "";
        return new Dictionary<string, object?>
        {
            ["ticket"] = ticket,
            ["symbol"] = symbol,
            ["type"] = PendingTypeLabel(order),
            ["volume"] = volume,
            ["price"] = Math.Round(price, 5),
            ["sl"] = Math.Round(sl, 5),
            ["tp"] = Math.Round(tp, 5),
            ["status"] = "pending",
            ["comment"] = comment,
            ["magic"] = magic,
            ["time"] = openTime,
            ["openTime"] = openTime,
            ["expiration"] = expiration,
        };
    }

    /// <summary>MT4 pending orders (same GetOpenedOrders call as positions; pending types only).</summary>
    private static List<Dictionary<string, object?>> Mt4GetPendingOrders(object quoteClient)
    {
        var list = new List<Dictionary<string, object?>>();
        try
        {
            // Without a parameterless GetOpenedOrders the list stays empty. An exception is
            // logged, and whatever was mapped before it is returned.
            var method = Refl.Method(quoteClient.GetType(), "GetOpenedOrders", Type.EmptyTypes);
            if (method is null) return list;
            var result = method.Invoke(quoteClient, null);
            foreach (var raw in EnumerateOrders(result))
            {
                var pending = MapOrderToPending(raw);
                if (pending is not null) list.Add(pending);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[get_pending_orders] MT4 exception: {ex.Message}");
        }
        return list;
    }

    private static List<Dictionary<string, object?>> Mt5GetPendingOrders(object api)
    {
        var list = new List<Dictionary<string, object?>>();
        try
        {
            // Uses the same helper as Mt5GetPositions, so each listing invokes GetOpenedOrders
            // again rather than sharing one result.
            var result = InvokeMt5GetOpenedOrders(api);
            foreach (var raw in EnumerateOrders(result))
            {
                var pending = MapOrderToPending(raw);
                if (pending is not null) list.Add(pending);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[get_pending_orders] MT5 exception: {ex.InnerException?.Message ?? ex.Message}");
        }
        return list;
    }

    private object GetPendingOrders(System.Text.Json.JsonElement root)
    {
        // accountId must be present in the request JSON, because GetProperty throws otherwise. A
        // platform of exactly MT4 takes the first path, and any other value goes to
        // Mt5GetPendingOrders.
        var accountId = root.GetProperty("accountId").GetString()!;
        var session = Session(accountId);
        var orders = session.Platform == "MT4"
            ? Mt4GetPendingOrders(session.Api)
            : Mt5GetPendingOrders(session.Api);
        Console.Error.WriteLine($"[get_pending_orders] {session.Platform} count={orders.Count}");
        return Ok(new Dictionary<string, object?> { ["orders"] = orders });
    }

    /// <summary>
    /// Turns a raw value into a DateTime, or null. Default DateTime and DateTimeOffset values count
    /// as absent, and a DateTimeOffset becomes local time. Positive longs use the millisecond and
    /// second thresholds of 10^12 and 10^9, and an int above 10^9 is read as seconds. Anything else
    /// is parsed from its text, and a default result is rejected.
    /// </summary>
    private static DateTime? CoerceDateTime(object? raw)
    {
        if (raw is null) return null;
        if (raw is DateTime dt && dt != default) return dt;
        if (raw is DateTimeOffset dto && dto != default) return dto.LocalDateTime;
        try
        {
            if (raw is long l && l > 0)
            {
                if (l > 1_000_000_000_000L)
                    return DateTimeOffset.FromUnixTimeMilliseconds(l).LocalDateTime;
                if (l > 1_000_000_000L)
                    return DateTimeOffset.FromUnixTimeSeconds(l).LocalDateTime;
            }
            if (raw is int i && i > 1_000_000_000)
                return DateTimeOffset.FromUnixTimeSeconds(i).LocalDateTime;
        }
        catch { /* ignore */ }
        var str = raw.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(str) && DateTime.TryParse(str, out var parsed) && parsed != default)
            return parsed;
        return null;
    }

    private static DateTime? GetOrderOpenTime(object order)
    {
        // Returns the first name that coerces, so OpenTimeAsDateTime outranks plain OpenTime, and
        // the generic Time, HistoryTime and DateTime names are tried last.
        foreach (var name in new[] { "OpenTimeAsDateTime", "OpenTimeMsAsDateTime", "OpenTime", "TimeOpen", "OpenDate", "Time", "HistoryTime", "DateTime" })
        {
            var dt = CoerceDateTime(GetMemberValue(order, name));
            if (dt.HasValue) return dt;
        }
        return null;
    }

    private static DateTime? GetOrderCloseTime(object order)
    {
        // Tries CloseTime, TimeClose, CloseDate, then OpenTimeAsDateTime, and only after those
        // GetOrderEventTime. An order that exposes OpenTimeAsDateTime but no close member
        // therefore gets that value.
        foreach (var name in new[] { "CloseTime", "TimeClose", "CloseDate", "OpenTimeAsDateTime" })
        {
            var dt = CoerceDateTime(GetMemberValue(order, name));
            if (dt.HasValue) return dt;
        }
        return GetOrderEventTime(order);
    }

    /// <summary>
    /// Follows the same steps as FormatAccountDate but writes yyyy-MM-dd HH:mm:ss and has no
    /// 10-character retry; unparseable text is cut to 32 characters.
    /// </summary>
    private static string? FormatDateTime(object? value)
    {
        if (value is null) return null;
        if (value is DateTime dt)
        {
            if (dt != default) return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        if (value is long l && l > 0)
        {
            try
            {
                if (l > 1_000_000_000_000L)
                    return DateTimeOffset.FromUnixTimeMilliseconds(l).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                if (l > 1_000_000_000L)
                    return DateTimeOffset.FromUnixTimeSeconds(l).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch { }
        }
        var str = value.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(str)) return null;
        if (DateTime.TryParse(str, out var parsed)) return parsed.ToString("yyyy-MM-dd HH:mm:ss");
        return str.Length > 32 ? str[..32] : str;
    }

    /// <summary>
    /// True when the row is an MT4 trade operation with volume and a known close time.
    /// </summary>
    private static bool IsMt4ClosedTradeOrder(object order)
    {
        // Both the resolved op value and the raw Type, Op or Cmd text go to IsMt4TradeOp. The row
        // must also have positive Lots or Volume and a close time that GetOrderCloseTime can find.
        var opValue = ResolveMt4OrderOp(order);
        var typeRaw = GetMemberValue(order, "Type")
            ?? GetMemberValue(order, "Op")
            ?? GetMemberValue(order, "Cmd");
        var typeStr = typeRaw?.ToString() ?? "";
        var volume = ReadNumericMember(order, "Lots", "Volume") ?? 0;
        if (!IsMt4TradeOp(opValue, typeStr) || volume <= 0) return false;
        return GetOrderCloseTime(order) is not null;
    }

    private List<Dictionary<string, object?>> Mt4GetHistoryOrders(
        SessionHandle session, int days, string? accountId, CancellationToken cancel, out bool fetchOk)
    {
        // days is clamped to 1..365 before fetching, so 0 becomes 1 and 1000 becomes 365, and the
        // Math.Max below never changes the value.
        var daysClamped = Math.Clamp(days, 1, 365);
        var all = CollectMt4HistoryOrders(session, daysClamped, useDedicatedClient: false, accountId, cancel, out fetchOk);
        cancel.ThrowIfCancellationRequested();
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, daysClamped));
        var result = new List<Dictionary<string, object?>>();
        var seen = new HashSet<long>();
        foreach (var order in all)
        {
            if (!IsMt4ClosedTradeOrder(order)) continue;
            var closeAt = GetOrderCloseTime(order);
            // Rows whose close time, converted to UTC, is before the cutoff are skipped. A row
            // without a close time would be kept, but IsMt4ClosedTradeOrder has already required
            // one.
            if (closeAt.HasValue && closeAt.Value.ToUniversalTime() < cutoff) continue;
            var rec = MapOrderToHistoryRecord(order);
            if (rec is null) continue;
            var ticket = Convert.ToInt64(rec.GetValueOrDefault("ticket") ?? 0L);
            // Records without a positive ticket are always kept; the others are kept only on the
            // first appearance of their ticket.
            if (ticket <= 0 || seen.Add(ticket)) result.Add(rec);
        }
        // Putting b before a sorts closeTime strings in descending ordinal order. A null closeTime
        // compares lowest, so it ends up last.
        result.Sort((a, b) =>
            string.Compare(
                b.GetValueOrDefault("closeTime")?.ToString(),
                a.GetValueOrDefault("closeTime")?.ToString(),
                StringComparison.Ordinal));
        return result;
    }


    /// <summary>
    /// Draws on three sources in a fixed order: the order-history download, closed orders, then
    /// deals. All three write into one result list and one ticket set, and orderRaws goes to both
    /// the first and last steps. The window starts Math.Max(1, days) days back and ends one day
    /// ahead, with no upper clamp here. Cancellation is checked only between the steps.
    /// </summary>
    private static List<Dictionary<string, object?>> Mt5GetHistoryOrders(
        object api, int days, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        var result = new List<Dictionary<string, object?>>();
        var seen = new HashSet<long>();
        var from = DateTime.UtcNow.AddDays(-Math.Max(1, days));
        var to = DateTime.UtcNow.AddDays(1);
        var orderRaws = new List<object>();

        TryMt5DownloadOrderHistory(api, from, to, result, seen, orderRaws);
        cancel.ThrowIfCancellationRequested();
        TryMt5ClosedOrders(api, from, result, seen);
        cancel.ThrowIfCancellationRequested();
        TryMt5DealsAsHistory(api, from, to, result, seen, orderRaws);

        result.Sort((a, b) =>
            string.Compare(
                b.GetValueOrDefault("closeTime")?.ToString(),
                a.GetValueOrDefault("closeTime")?.ToString(),
                StringComparison.Ordinal));

        Console.Error.WriteLine(
            $"[get_history_orders] MT5 mapped={result.Count} from={from:yyyy-MM-dd} to={to:yyyy-MM-dd}");
        return result;
    }
}
