/*
 * Totals an account's cash movements and closed profit from deal or order-history objects found by
 * reflection. It also supplies lenient readers that pull numbers, integers and strings out of
 * objects of unknown type. AppendMt5CashflowStats first scans the first parameterless deal list it
 * can invoke. Only when that yields no deposit, credit or withdrawal rows does it fall back to a
 * two-DateTime order-history method covering the last year. Both passes feed one local routine
 * that shares the running totals, the ticket set and the record list, and the results are written
 * into the caller's info dictionary.
 */
using System.Reflection;


/// <summary>Account-info helpers: MT5 cashflow/profit scanning, typed member readers,
/// and date formatting.</summary>
internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Writes cashflow totals into info and never lets SDK failures escape. Any non-cancellation
    /// exception in either pass is logged, and the totals gathered so far are still written.
    /// Cancellation is checked at the start, before each pass and every 64 items, and is rethrown.
    /// </summary>
    private static void AppendMt5CashflowStats(
        object api,
        Dictionary<string, object?> info,
        CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        double totalDeposit = 0;
        double totalWithdraw = 0;
        double closedProfit = 0;
        DateTime? firstDepositDate = null;
        int cashflowCount = 0;
        // Tickets already counted, shared by both passes so a row met twice is applied only once.
        // Tickets of zero or below bypass this check and are never deduplicated.
        var seen = new HashSet<long>();
        var cashflowRecords = new List<Dictionary<string, object?>>();

        // A local function so it can update the enclosing totals through ref arguments and reach
        // the shared seen set and record list. It rejects near-zero amounts and non-balance rows,
        // drops repeated tickets, then classifies the row. Only deposit, credit and withdraw types
        // raise cashflowCount and add a record, but every classified type is still passed to
        // ApplyCashflowAmount.
        void ProcessCashflowRecord(
            object record,
            int action,
            bool isCreditHint)
        {
            var profit = ReadNumericMember(record, "Profit") ?? 0;
            if (Math.Abs(profit) < 1e-9) return;

            var comment = GetMemberValue(record, "Comment")?.ToString();
            var symbol = GetMemberValue(record, "Symbol")?.ToString()?.Trim();
            if (!IsMt5BalanceDeal(record, action, profit, symbol, comment)) return;

            // The ticket is the first non-null of Deal, Ticket and Order, else 0. Convert.ToInt64
            // throws on a value it cannot convert, and that exception ends the whole pass in its
            // catch.
            var ticket = Convert.ToInt64(
                GetMemberValue(record, "Deal")
                ?? GetMemberValue(record, "Ticket")
                ?? GetMemberValue(record, "Order")
                ?? 0L);
            if (ticket > 0 && !seen.Add(ticket)) return;

            // A row counts as credit when the hint is set or its action is 3. Both callers already
            // pass action == 3 as the hint, so the two tests agree.
            var credit = isCreditHint || action == 3;
            var cashflowType = ResolveCashflowType(profit, comment, credit);
            if (cashflowType == "deposit" || cashflowType == "credit" || cashflowType == "withdraw")
            {
                cashflowCount++;
                var rec = MapCashflowRecord(record, cashflowType, profit, comment);
                if (rec is not null) cashflowRecords.Add(rec);
            }

            ApplyCashflowAmount(cashflowType, profit, ref totalDeposit, ref totalWithdraw, ref firstDepositDate, record);
        }

        // Deals: first parameterless GetDeals / Deals / HistoryDeals method.
        try
        {
            cancel.ThrowIfCancellationRequested();
            object dealsRaw = null;
            // Takes the first public instance method with no parameters named GetDeals, Deals or
            // HistoryDeals that invokes without throwing. A method that throws is skipped and the
            // scan continues.
            foreach (var m in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.GetParameters().Length != 0) continue;
                if (m.Name is "GetDeals" or "Deals" or "HistoryDeals")
                {
                    try
                    {
                        dealsRaw = m.Invoke(api, null);
                        break;
                    }
                    catch { }
                }
            }

            if (dealsRaw is System.Collections.IEnumerable dealSeq)
            {
                var n = 0;
                foreach (var deal in dealSeq)
                {
                    // (++n & 0x3F) == 0 is true on items 64, 128 and so on, so cancellation is
                    // polled every 64 rows rather than on each one.
                    if ((++n & 0x3F) == 0) cancel.ThrowIfCancellationRequested();
                    if (deal is null) continue;
                    // The action is the first non-null of Action, Type and DealType, else -1,
                    // which matches none of the handled codes and goes on to
                    // ProcessCashflowRecord.
                    var action = Convert.ToInt32(
                        GetMemberValue(deal, "Action")
                        ?? GetMemberValue(deal, "Type")
                        ?? GetMemberValue(deal, "DealType")
                        ?? -1);
                    var profit = ReadNumericMember(deal, "Profit") ?? 0;

                    // Actions 0 and 1 add their profit to closedProfit and never reach the
                    // cashflow routine, so they are never counted as deposits or withdrawals.
                    if (action is 0 or 1)
                    {
                        closedProfit += profit;
                        continue;
                    }

                    ProcessCashflowRecord(deal, action, action == 3);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below cannot swallow cancellation as a logged error.
            throw;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[get_account_info] MT5 GetDeals cashflow: {ex.Message}");
        }

        // Fallback: order history over the last year via DownloadOrderHistory / GetOrderHistory / HistoryOrders.
        if (cashflowCount == 0)
        {
            // Runs only when the deal pass produced no deposit, credit or withdrawal rows. That
            // happens when no deal method was found, the call threw, or every row was filtered
            // out.
            try
            {
                cancel.ThrowIfCancellationRequested();
                // The window runs from 365 days ago to one day ahead of now in UTC, so rows
                // stamped later today still fall inside it.
                var from = DateTime.UtcNow.AddDays(-365);
                var to = DateTime.UtcNow.AddDays(1);
                object histRaw = null;
                foreach (var m in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var p = m.GetParameters();
                    // Only methods with exactly two parameters, both of type DateTime, qualify,
                    // and they are invoked with (from, to).
                    if (p.Length != 2 || p[0].ParameterType != typeof(DateTime) || p[1].ParameterType != typeof(DateTime)) continue;
                    if (m.Name is "DownloadOrderHistory" or "GetOrderHistory" or "HistoryOrders")
                    {
                        try
                        {
                            histRaw = m.Invoke(api, [from, to]);
                            break;
                        }
                        catch { }
                    }
                }

                if (histRaw is System.Collections.IEnumerable orderSeq)
                {
                    var n = 0;
                    foreach (var order in orderSeq)
                    {
                        if ((++n & 0x3F) == 0) cancel.ThrowIfCancellationRequested();
                        if (order is null) continue;
                        var orderType = Convert.ToInt32(
                            GetMemberValue(order, "Type")
                            ?? GetMemberValue(order, "OrderType")
                            ?? GetMemberValue(order, "Action")
                            ?? -1);

                        // Types 0 and 1 are skipped here instead of being added to closedProfit,
                        // so closedProfit comes only from the deal pass.
                        if (orderType is 0 or 1) continue;

                        ProcessCashflowRecord(order, orderType, orderType == 3);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[get_account_info] MT5 history cashflow: {ex.Message}");
            }
        }

        // Values are rounded only when stored, and netDeposit uses the unrounded totals. For
        // example, deposits of 100.006 and withdrawals of 50.004 give 50.00, not the 50.01 that
        // subtracting the rounded 100.01 and 50.00 would give.
        info["totalDeposit"] = Math.Round(totalDeposit, 2);
        info["totalWithdrawal"] = Math.Round(totalWithdraw, 2);
        info["netDeposit"] = Math.Round(totalDeposit - totalWithdraw, 2);
        info["closedProfit"] = Math.Round(closedProfit, 2);
        info["cashflowOrderCount"] = cashflowCount;
        // Set to true even when both passes failed and only logged, so it shows that the scan ran,
        // not that data was found.
        info["cashflowLoaded"] = true;
        // Records are ordered newest first by the string form of their time entry, using the
        // default string comparer. A missing time sorts as an empty string and ends up last.
        info["cashflowRecords"] = cashflowRecords
            .OrderByDescending(r => r.GetValueOrDefault("time")?.ToString() ?? "")
            .ToList();

        if (firstDepositDate.HasValue)
        {
            // registration and firstDepositDate receive the same yyyy-MM-dd value.
            info["registration"] = FormatAccountDate(firstDepositDate.Value);
            info["firstDepositDate"] = FormatAccountDate(firstDepositDate.Value);
        }

        Console.Error.WriteLine(
            $"[get_account_info] MT5 cashflow={cashflowCount} deposit={totalDeposit:F2} withdraw={totalWithdraw:F2} closedProfit={closedProfit:F2}");
    }

    /// <summary>
    /// Accepts a row when its amount is non-zero and one of these holds: its action is 2, 3, 6 or
    /// 7, its symbol is blank, or IsCashflowComment accepts its comment. A row with a symbol and
    /// any other action depends on the comment test alone.
    /// </summary>
    private static bool IsMt5BalanceDeal(object deal, int action, double profit, string? symbol, string? comment)
    {
        if (Math.Abs(profit) < 1e-9) return false;
        if (action is 2 or 3 or 6 or 7) return true;
        if (string.IsNullOrWhiteSpace(symbol)) return true;
        return IsCashflowComment(comment);
    }

    /// <summary>Public instance property, else field, by exact name; null for a null target or a missing or throwing member.</summary>
    private static object? GetMemberValue(object? target, string name) => Refl.GetMemberValue(target, name);

    /// <summary>Like GetMemberValue but reads properties only.</summary>
    private static object? GetPropertyValue(object? target, string name)
    {
        try
        {
            return target == null ? null : Refl.Property(target.GetType(), name)?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    private static double? ReadNumericMember(object target, params string[] names)
    {
        foreach (var name in names)
        {
            var v = ToDouble(GetMemberValue(target, name));
            if (v.HasValue) return v;
            var getter = Refl.ZeroArgMethodIgnoreCase(target.GetType(), name);
            if (getter is not null && (getter.ReturnType == typeof(double) || getter.ReturnType == typeof(float) || getter.ReturnType == typeof(decimal)))
            {
                try
                {
                    var got = ToDouble(getter.Invoke(target, null));
                    if (got.HasValue) return got;
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Works like ReadNumericMember but converts with Convert.ToInt32 and does not check the
    /// getter's return type, so any result that converts is accepted; a string "42" gives 42. When
    /// a member value fails to convert, the getter of the same name is still tried before moving
    /// on.
    /// </summary>
    private static int? ReadIntMember(object target, params string[] names)
    {
        foreach (var name in names)
        {
            var v = GetMemberValue(target, name);
            if (v is not null)
            {
                try { return Convert.ToInt32(v); } catch { /* keep scanning */ }
            }
            var getter = Refl.ZeroArgMethodIgnoreCase(target.GetType(), name);
            if (getter is not null)
            {
                try { return Convert.ToInt32(getter.Invoke(target, null)); } catch { continue; }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first trimmed, non-blank text found in a member or in a zero-argument getter
    /// matched ignoring case. Whitespace-only values count as absent, and scanning continues.
    /// </summary>
    private static string? ReadStringMember(object target, params string[] names)
    {
        foreach (var name in names)
        {
            var v = GetMemberValue(target, name)?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(v)) return v;
            var getter = Refl.ZeroArgMethodIgnoreCase(target.GetType(), name);
            if (getter is not null)
            {
                try
                {
                    v = getter.Invoke(target, null)?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// FirstDouble, FirstInt and FirstString are plain aliases for the three readers above.
    /// </summary>
    private static double? FirstDouble(object target, params string[] names) => ReadNumericMember(target, names);

    private static int? FirstInt(object target, params string[] names) => ReadIntMember(target, names);

    private static string? FirstString(object target, params string[] names) => ReadStringMember(target, names);

    /// <summary>
    /// Produces a yyyy-MM-dd day string. A positive long above 10^12 is read as Unix milliseconds
    /// and one above 10^9 as Unix seconds, both in local time; for example, 1_700_000_000 takes the
    /// seconds branch. Smaller longs and all other types fall through to text parsing.
    /// </summary>
    private static string? FormatAccountDate(object? value)
    {
        if (value is null) return null;
        if (value is DateTime dt) return dt.ToString("yyyy-MM-dd");

        if (value is long l && l > 0)
        {
            try
            {
                if (l > 1_000_000_000_000L)
                    return DateTimeOffset.FromUnixTimeMilliseconds(l).LocalDateTime.ToString("yyyy-MM-dd");
                if (l > 1_000_000_000L)
                    return DateTimeOffset.FromUnixTimeSeconds(l).LocalDateTime.ToString("yyyy-MM-dd");
            }
            catch { }
        }

        var str = value.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(str)) return null;
        if (DateTime.TryParse(str, out var parsed)) return parsed.ToString("yyyy-MM-dd");
        // When the whole text fails to parse, its first 10 characters are tried, so a date
        // followed by extra text can still yield a day.
        if (str.Length >= 10 && DateTime.TryParse(str[..10], out var p2)) return p2.ToString("yyyy-MM-dd");
        // Text that cannot be parsed is returned unchanged, cut to at most 32 characters.
        return str.Length > 32 ? str[..32] : str;
    }
}
