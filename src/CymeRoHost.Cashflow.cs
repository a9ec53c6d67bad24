/*
 * Collects account figures from trading-terminal API objects through name-based member lookups,
 * and derives deposit, withdrawal and closed-profit totals from closed order history. The MT4 path
 * takes history from the session cache, a stored SQLite cashflow snapshot, or a fresh fetch. It
 * classifies each order as a trade, a cashflow or neither, totals the amounts and saves the result
 * as a snapshot. The MT5 path reads account fields from several API sources in priority order and
 * can add cashflow stats. ApplyAccountBalanceFallbacks then fills in missing balance and equity,
 * or infers the deposit, before margin level is computed from the final equity and margin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Data.Sqlite;

internal sealed partial class CymeRoHost
{
    // ===================================================================
    // Cashflow Parsing - deterministic direction classification with comment hints
    // ===================================================================

    private static string PendingTypeLabel(object order)
    {
        // The first of these members that returns a non-null value wins, so an order exposing both
        // Type and Op is labelled from Type.
        object typeRaw = GetMemberValue(order, "Type")
            ?? GetMemberValue(order, "Op")
            ?? GetMemberValue(order, "Cmd")
            ?? GetMemberValue(order, "OrderType");
        string typeText = typeRaw?.ToString() ?? string.Empty;
        // Text matching comes first and ignores case, so both enum names such as "BuyLimit" and
        // spaced labels such as "buy limit" resolve without the numeric path.
        string upper = typeText.ToUpperInvariant();
        if (upper.Contains("BUYLIMIT") || upper.Contains("BUY LIMIT"))
            return "BUY LIMIT";
        if (upper.Contains("SELLLIMIT") || upper.Contains("SELL LIMIT"))
            return "SELL LIMIT";
        if (upper.Contains("BUYSTOP") || upper.Contains("BUY STOP"))
            return "BUY STOP";
        if (upper.Contains("SELLSTOP") || upper.Contains("SELL STOP"))
            return "SELL STOP";

        if (typeRaw != null)
        {
            try
            {
                // An enum value or a numeric string converts to its integer code here. Non-numeric
                // text throws, and the catch leaves the upper-cased text as the label.
                int typeCode = Convert.ToInt32(typeRaw);
                return typeCode switch
                {
                    2 => "BUY LIMIT",
                    3 => "SELL LIMIT",
                    4 => "BUY STOP",
                    5 => "SELL STOP",
                    _ => upper,
                };
            }
            catch { }
        }

        // Unknown non-empty types come back upper-cased as they are; only a missing or blank type
        // becomes the generic "PENDING".
        return string.IsNullOrWhiteSpace(upper) ? "PENDING" : upper;
    }

    private static bool IsCashflowComment(string comment)
    {
        string normalized = (comment ?? "").ToLowerInvariant();
        // Matches by substring on the lower-cased text, so "Deposit #123" or "balance correction"
        // both count. The non-English keywords are split the same way into deposit and withdraw
        // hints in ResolveCashflowType.
        return normalized.Contains("deposit") || normalized.Contains("withdraw") || normalized.Contains("balance") || normalized.Contains("transfer") || normalized.Contains("credit")
            || normalized.Contains("入金") || normalized.Contains("出金") || normalized.Contains("存款") || normalized.Contains("取款");
    }

    private static string ResolveCashflowType(double profit, string comment, bool isCredit)
    {
        string normalized = (comment ?? "").ToLowerInvariant();
        bool hasWithdrawHint = normalized.Contains("withdraw") || normalized.Contains("出金") || normalized.Contains("取款");
        bool hasDepositHint = normalized.Contains("deposit") || normalized.Contains("入金") || normalized.Contains("存款");

        // The sign of the amount decides the direction, and a comment hint only overrides it when
        // it contradicts the sign. For example, profit 500 with comment "withdraw reversal" gives
        // "withdraw", and profit -200 with "deposit fix" gives "deposit".
        if (profit > 0)
        {
            if (hasWithdrawHint) return "withdraw";
            return isCredit ? "credit" : "deposit";
        }

        if (profit < 0)
        {
            if (hasDepositHint) return "deposit";
            return "withdraw";
        }

        // Zero-amount records become "balance", or "credit" when flagged as credit.
        // ApplyCashflowAmount ignores both because their absolute amount is 0.
        return isCredit ? "credit" : "balance";
    }

    private static bool IsDepositCashflowType(string cashflowType)
        => cashflowType == "deposit" || cashflowType == "credit";

    private static void ApplyCashflowAmount(
        string cashflowType,
        double profit,
        ref double totalDeposit,
        ref double totalWithdraw,
        ref DateTime? firstDepositDate,
        object order)
    {
        // The sign has already been turned into the type, so only the magnitude is added. A
        // "withdraw" record with profit -300 adds 300 to totalWithdraw.
        double amount = Math.Abs(profit);
        if (amount <= 0)
            return;

        // Credits count toward totalDeposit just like deposits. A "balance" type reaches neither
        // branch and is dropped.
        if (IsDepositCashflowType(cashflowType))
        {
            totalDeposit += amount;
            DateTime? eventTime = GetOrderEventTime(order);
            if (eventTime.HasValue)
                firstDepositDate = (!firstDepositDate.HasValue || eventTime.Value < firstDepositDate.Value) ? eventTime : firstDepositDate;
        }
        else if (cashflowType == "withdraw")
        {
            totalWithdraw += amount;
        }
    }

    private static bool IsMt4BalanceOp(int op, string opText)
    {
        // Codes 6 and 7 are taken as balance operations. For string-typed orders, the label text
        // is checked instead.
        if (op == 6 || op == 7)
            return true;
        return opText.Contains("Balance", StringComparison.OrdinalIgnoreCase) || opText.Contains("Credit", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMt4TradeOp(int op, string opText)
    {
        if (op is 0 or 1)
            return true;
        // Limit and Stop labels are excluded so that pending order types are not counted as
        // executed buys or sells.
        return (opText.Contains("Buy", StringComparison.OrdinalIgnoreCase) || opText.Contains("Sell", StringComparison.OrdinalIgnoreCase))
            && !opText.Contains("Limit", StringComparison.OrdinalIgnoreCase)
            && !opText.Contains("Stop", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasMt4EventTime(object order) => GetOrderEventTime(order).HasValue;

    private static bool IsMt4CashflowOrder(object order, int op, string opText, double lots, double profit, string symbol, string comment)
    {
        // Balance operations count whenever they carry a timestamp, regardless of symbol, lots or
        // comment.
        if (IsMt4BalanceOp(op, opText))
            return HasMt4EventTime(order);
        // A buy or sell with volume is a trade; AccumulateCashflow adds its profit to closed P/L
        // instead.
        if (IsMt4TradeOp(op, opText) && lots > 0)
            return false;
        if (!HasMt4EventTime(order))
            return false;
        // A zero-amount record without a cashflow comment is not a cashflow.
        if (Math.Abs(profit) <= 0 && !IsCashflowComment(comment))
            return false;
        // With no symbol, any remaining timed non-trade record with an amount or cashflow comment
        // counts. With a symbol, a cashflow comment is required.
        if (string.IsNullOrWhiteSpace(symbol))
            return true;
        return IsCashflowComment(comment);
    }

    private static void AccumulateCashflow(object order, ref double totalDeposit, ref double totalWithdraw, ref double closedProfit, ref DateTime? firstDepositDate)
    {
        // OrderType is not in this fallback chain, unlike PendingTypeLabel, so the text checks see
        // only Type, Op or Cmd.
        object typeRaw = GetMemberValue(order, "Type")
            ?? GetMemberValue(order, "Op")
            ?? GetMemberValue(order, "Cmd");
        string typeText = typeRaw?.ToString() ?? "";

        int op = ResolveMt4OrderOp(order);
        double profit = ReadNumericMember(order, "Profit") ?? 0.0;
        // Lots is preferred over Volume, and a missing volume reads as 0. Such a buy or sell then
        // cannot count as a trade.
        double lots = ReadNumericMember(order, "Lots") ?? ReadNumericMember(order, "Volume") ?? 0.0;

        string symbol = GetMemberValue(order, "Symbol")?.ToString();
        string comment = GetMemberValue(order, "Comment")?.ToString();

        if (IsMt4TradeOp(op, typeText) && lots > 0)
        {
            // Only the Profit member is added for trades; no other per-order amounts are read.
            closedProfit += profit;
            return;
        }

        if (!IsMt4CashflowOrder(order, op, typeText, lots, profit, symbol, comment))
            return;

        // Op code 7 or a label containing "Credit" marks the record as credit. ResolveCashflowType
        // then reports positive amounts as "credit" rather than "deposit".
        bool isCredit = op == 7 || typeText.Contains("Credit", StringComparison.OrdinalIgnoreCase);
        string cashflowType = ResolveCashflowType(profit, comment, isCredit);
        ApplyCashflowAmount(cashflowType, profit, ref totalDeposit, ref totalWithdraw, ref firstDepositDate, order);
    }

    private static DateTime? GetOrderEventTime(object order)
    {
        // Close time is tried first, so closed orders are dated by when they closed; open and
        // generic times are fallbacks.
        string[] names = { "CloseTime", "OpenTimeAsDateTime", "OpenTime", "Time", "HistoryTime" };
        foreach (string nm in names)
        {
            DateTime? dt = CoerceDateTime(GetMemberValue(order, nm));
            if (dt.HasValue)
                return dt;
        }
        return null;
    }

    private void AppendMt4CashflowStats(
        SessionHandle session,
        Dictionary<string, object> info,
        string accountId = null,
        CancellationToken cancel = default,
        bool preferSqliteCashflow = true)
    {
        double totalDeposit = 0;
        double totalWithdraw = 0;
        double closedProfit = 0;
        DateTime? firstDepositDate = null;
        List<object> data;
        bool cacheHit = false;

        // A raw history cache entry for the 180-day window takes priority and skips the SQLite
        // snapshot lookup. Totals are then recomputed from that history and re-saved as a
        // snapshot.
        if (!string.IsNullOrWhiteSpace(accountId) && SessionHistoryCache.TryGetRaw(accountId, 180, out List<object> cachedHistory, out _))
        {
            data = cachedHistory;
            cacheHit = true;
        }
        else
        {
            // On a snapshot hit the stored values are applied to info and the method returns at
            // once, so none of the fields below are written on this path.
            if (preferSqliteCashflow && !string.IsNullOrWhiteSpace(accountId)
                && HistorySqliteStore.TryApplyCashflowSnapshot(accountId, info))
            {
                Console.Error.WriteLine("[get_account_info] MT4 cashflow sqliteHit account=" + accountId);
                return;
            }
            cancel.ThrowIfCancellationRequested();
            // Network fetching is allowed only when the SQLite history for the account is not
            // warm. An empty accountId is passed when none is given.
            bool allowNetworkFetch = !SessionHistoryCache.IsSqliteWarm(accountId ?? "", 180);
            data = CollectMt4HistoryOrders(session, days: 180, useDedicatedClient: allowNetworkFetch, accountId: accountId, cancel: cancel);
        }

        int cashflowRecordCount = 0;
        var cashflowRecords = new List<Dictionary<string, object>>();
        // Each order is examined twice: here to build the record list and count, and in
        // AccumulateCashflow to update the totals. Both use the same IsMt4CashflowOrder test, so
        // the count and the totals come from the same set of records.
        foreach (object order in data)
        {
            cancel.ThrowIfCancellationRequested();
            int op = ResolveMt4OrderOp(order);
            object typeRaw = GetMemberValue(order, "Type") ?? GetMemberValue(order, "Op") ?? GetMemberValue(order, "Cmd");
            string typeText = typeRaw?.ToString() ?? "";
            double profit = ReadNumericMember(order, "Profit") ?? 0.0;
            double lots = ReadNumericMember(order, "Lots") ?? ReadNumericMember(order, "Volume") ?? 0.0;
            string symbol = GetMemberValue(order, "Symbol")?.ToString();
            string comment = GetMemberValue(order, "Comment")?.ToString();

            if (IsMt4CashflowOrder(order, op, typeText, lots, profit, symbol, comment))
            {
                cashflowRecordCount++;
                bool isCredit = op == 7 || typeText.Contains("Credit", StringComparison.OrdinalIgnoreCase);
                string cashflowType = ResolveCashflowType(profit, comment, isCredit);
                // Zero-amount "balance" records are counted in cashflowOrderCount but never listed
                // as records.
                if (IsDepositCashflowType(cashflowType) || cashflowType == "withdraw")
                {
                    var rec = MapCashflowRecord(order, cashflowType, profit, comment);
                    if (rec != null)
                        cashflowRecords.Add(rec);
                }
            }

            AccumulateCashflow(order, ref totalDeposit, ref totalWithdraw, ref closedProfit, ref firstDepositDate);
        }

        info["totalDeposit"] = Math.Round(totalDeposit, 2);
        info["totalWithdrawal"] = Math.Round(totalWithdraw, 2);
        info["netDeposit"] = Math.Round(totalDeposit - totalWithdraw, 2);
        info["closedProfit"] = Math.Round(closedProfit, 2);
        info["cashflowOrderCount"] = cashflowRecordCount;
        info["cashflowCacheHit"] = cacheHit;
        info["cashflowSqliteHit"] = false;
        // Sorting uses the formatted time text, descending. Records with no time have an empty
        // string and fall to the end.
        info["cashflowRecords"] = cashflowRecords
            .OrderByDescending(r => r.GetValueOrDefault("time")?.ToString() ?? "")
            .ToList();
        if (firstDepositDate.HasValue)
        {
            // Registration is overwritten with the earliest deposit date, replacing any
            // registration value already in info.
            info["registration"] = FormatAccountDate(firstDepositDate.Value);
            info["firstDepositDate"] = FormatAccountDate(firstDepositDate.Value);
        }
        // The snapshot is saved whether the data came from the cache or a fetch, so a later call
        // with preferSqliteCashflow can return early.
        if (!string.IsNullOrWhiteSpace(accountId))
            HistorySqliteStore.SaveCashflowSnapshot(accountId, info);

        Console.Error.WriteLine($"[get_account_info] MT4 history orders={data.Count} cashflow={cashflowRecordCount} cacheHit={cacheHit} deposit={totalDeposit:F2} withdraw={totalWithdraw:F2} closedProfit={closedProfit:F2}");
    }

    private static Dictionary<string, object> MapCashflowRecord(object order, string cashflowType, double profit, string comment)
    {
        double amount = Math.Abs(profit);
        // Zero-amount records yield null and are not added to the list.
        if (amount <= 0)
            return null;
        // Falls back from Ticket to Deal to Order, and uses 0 when none is present.
        long ticket = Convert.ToInt64(GetMemberValue(order, "Ticket") ?? GetMemberValue(order, "Deal") ?? GetMemberValue(order, "Order") ?? 0L);
        DateTime? eventTime = GetOrderEventTime(order);
        return new Dictionary<string, object>
        {
            ["ticket"] = ticket,
            ["time"] = FormatDateTime(eventTime) ?? "",
            ["type"] = cashflowType == "credit" ? "deposit" : cashflowType,
            ["amount"] = Math.Round(amount, 2),
            ["method"] = cashflowType == "credit" ? "Credit" : "Balance",
            ["status"] = "completed",
            ["comment"] = comment ?? "",
        };
    }

    private static void ApplyAccountBalanceFallbacks(Dictionary<string, object> info)
    {
        // The pattern "as double?" only yields a value when a boxed double is stored. Any other
        // type, or a missing key, reads as 0 or null here.
        double netDeposit = info.GetValueOrDefault("netDeposit") as double? ?? 0;
        double closedProfit = info.GetValueOrDefault("closedProfit") as double? ?? 0;
        double totalDeposit = info.GetValueOrDefault("totalDeposit") as double? ?? 0;
        double? balance = info.GetValueOrDefault("balance") as double?;
        double? equity = info.GetValueOrDefault("equity") as double?;
        double? profit = info.GetValueOrDefault("profit") as double?;
        double profitValue = profit ?? 0;
        // Combined closed and floating P/L, used only by the deposit inference below.
        double floatEquity = closedProfit + profitValue;

        if (info["balance"] == null)
        {
            // When only closed history is available, balance ≈ net deposit + closed P/L (floating excluded).
            if (netDeposit != 0 || closedProfit != 0)
            {
                // For example, netDeposit 1000 and closedProfit 250 give balance 1250. When both
                // are zero, balance stays null.
                info["balance"] = Math.Round(netDeposit + closedProfit, 2);
                balance = info["balance"] as double?;
            }
        }

        if (info["equity"] == null && balance.HasValue)
        {
            double balanceValue = balance.Value;
            // Continuing the example, a floating profit of 30 gives equity 1280. A missing profit
            // counts as 0, so equity then equals balance.
            info["equity"] = Math.Round(balanceValue + profitValue, 2);
            equity = info["equity"] as double?;
        }

        // No cashflow records: infer the deposit from the current balance/equity.
        int cashflowOrderCount = info.GetValueOrDefault("cashflowOrderCount") as int? ?? 0;
        bool cashflowLoaded = (info.GetValueOrDefault("cashflowLoaded") as bool?) ?? false;
        // Inference runs only when cashflow was not marked unloaded-as-loaded, no deposits or
        // cashflow records exist, and combined P/L is more than 0.01 away from zero.
        if (!cashflowLoaded && totalDeposit <= 0 && cashflowOrderCount == 0 && Math.Abs(floatEquity) > 0.01)
        {
            double anchorBalance = equity ?? balance ?? 0;
            if (anchorBalance > 0)
            {
                // Reverse: deposit = current balance/equity - closed profit - floating P/L.
                double inferredDeposit = anchorBalance - floatEquity;
                if (inferredDeposit > 0)
                {
                    info["totalDeposit"] = Math.Round(inferredDeposit, 2);
                    // The inferred net deposit subtracts any withdrawals that were already
                    // totalled.
                    info["netDeposit"] = Math.Round(inferredDeposit - (info.GetValueOrDefault("totalWithdrawal") as double? ?? 0), 2);
                    info["depositInferred"] = true;
                }
            }
        }
    }

    private static Dictionary<string, object> ReadMt5AccountInfo(object api, bool includeCashflow = false, string accountId = null, CancellationToken cancel = default, bool preferSqliteCashflow = true)
    {
        // API members are the first source, and each field lists alternative member names in
        // priority order. marginLevel starts null and is always set at the end.
        var info = new Dictionary<string, object>
        {
            ["balance"] = ReadNumericMember(api, "AccountBalance", "Balance"),
            ["equity"] = ReadNumericMember(api, "AccountEquity", "Equity"),
            ["profit"] = ReadNumericMember(api, "AccountProfit", "Profit"),
            ["margin"] = ReadNumericMember(api, "AccountMargin", "Margin"),
            ["marginFree"] = ReadNumericMember(api, "AccountFreeMargin", "FreeMargin", "MarginFree"),
            ["marginLevel"] = null as double?,
            ["leverage"] = ReadIntMember(api, "AccountLeverage", "Leverage"),
            ["currency"] = ReadStringMember(api, "AccountCurrency", "Currency"),
            ["login"] = ReadStringMember(api, "User", "Login", "Account"),
            ["registration"] = FormatAccountDate(
                GetMemberValue(api, "AccountRegistration")
                ?? GetMemberValue(api, "Registration")
                ?? GetMemberValue(api, "RegDate")),
        };

        object account = GetMemberValue(api, "Account");
        if (account != null)
        {
            // The Account sub-object fills only the fields that are still null, so values already
            // read from the API object are never replaced.
            if (info["balance"] == null) info["balance"] = ReadNumericMember(account, "Balance", "AccountBalance");
            if (info["equity"] == null) info["equity"] = ReadNumericMember(account, "Equity", "AccountEquity");
            if (info["profit"] == null) info["profit"] = ReadNumericMember(account, "Profit", "AccountProfit");
            if (info["margin"] == null) info["margin"] = ReadNumericMember(account, "Margin", "AccountMargin");
            if (info["marginFree"] == null) info["marginFree"] = ReadNumericMember(account, "MarginFree", "FreeMargin", "AccountFreeMargin");
            if (info["leverage"] == null) info["leverage"] = ReadIntMember(account, "Leverage", "AccountLeverage");
            if (info["currency"] == null) info["currency"] = ReadStringMember(account, "Currency", "AccountCurrency");
            if (info["registration"] == null) info["registration"] = FormatAccountDate(GetMemberValue(account, "Registration") ?? GetMemberValue(account, "RegDate") ?? GetMemberValue(account, "AccountRegistration"));
        }

        // Any public parameterless method named AccountInfo or GetAccountInfo is called as a third
        // source. Exceptions are swallowed, so a failing call just leaves fields null.
        foreach (MethodInfo method in api.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (method.GetParameters().Length != 0)
                continue;
            string name = method.Name;
            if (name != "AccountInfo" && name != "GetAccountInfo")
                continue;
            try
            {
                object result = method.Invoke(api, null);
                if (result == null)
                    continue;
                if (info["balance"] == null) info["balance"] = ReadNumericMember(result, "Balance", "AccountBalance");
                if (info["equity"] == null) info["equity"] = ReadNumericMember(result, "Equity", "AccountEquity");
                if (info["profit"] == null) info["profit"] = ReadNumericMember(result, "Profit", "AccountProfit");
                if (info["margin"] == null) info["margin"] = ReadNumericMember(result, "Margin", "AccountMargin");
                if (info["marginFree"] == null) info["marginFree"] = ReadNumericMember(result, "MarginFree", "FreeMargin", "AccountFreeMargin");
                if (info["leverage"] == null) info["leverage"] = ReadIntMember(result, "Leverage", "AccountLeverage");
                if (info["currency"] == null) info["currency"] = ReadStringMember(result, "Currency", "AccountCurrency");
                if (info["registration"] == null) info["registration"] = FormatAccountDate(
                    GetMemberValue(result, "Registration")
                    ?? GetMemberValue(result, "RegDate")
                    ?? GetMemberValue(result, "AccountRegistration"));
            }
            catch { }
        }

        // Registration gets extra attempts: an AccountInfoExecute method, then the Account
        // sub-object's Registration or RegDate members.
        if (string.IsNullOrEmpty(info["registration"] as string))
        {
            try
            {
                MethodInfo execMethod = Refl.Method(api.GetType(), "AccountInfoExecute", Type.EmptyTypes);
                if (execMethod != null)
                {
                    object result = execMethod.Invoke(api, null);
                    if (result != null)
                    {
                        info["registration"] = FormatAccountDate(
                            GetMemberValue(result, "Registration")
                            ?? GetMemberValue(result, "RegDate"));
                    }
                }
            }
            catch { }

            object acct = GetMemberValue(api, "Account");
            if (acct != null && info["registration"] == null)
            {
                info["registration"] = FormatAccountDate(
                    GetMemberValue(acct, "Registration")
                    ?? GetMemberValue(acct, "RegDate"));
            }
        }

        Console.Error.WriteLine($"[get_account_info] MT5 registration='{info.GetValueOrDefault("registration")}'");

        if (includeCashflow)
        {
            cancel.ThrowIfCancellationRequested();
            // A stored snapshot is applied when available. Otherwise stats are computed from the
            // API, marked as not coming from SQLite, and saved for the next call.
            if (preferSqliteCashflow && !string.IsNullOrWhiteSpace(accountId)
                && HistorySqliteStore.TryApplyCashflowSnapshot(accountId, info))
            {
                Console.Error.WriteLine("[get_account_info] MT5 cashflow sqliteHit account=" + accountId);
            }
            else
            {
                AppendMt5CashflowStats(api, info, cancel);
                info["cashflowSqliteHit"] = false;
                if (!string.IsNullOrWhiteSpace(accountId))
                    HistorySqliteStore.SaveCashflowSnapshot(accountId, info);
            }
        }
        else
        {
            // Marks cashflow as not loaded. Deposit inference in ApplyAccountBalanceFallbacks can
            // then still run when floating P/L is nonzero.
            info["cashflowLoaded"] = false;
        }

        // Must run after the cashflow step so that netDeposit and closedProfit are available to
        // derive balance and equity.
        ApplyAccountBalanceFallbacks(info);

        AppendServerTimeFields(info, GetMt5ServerTime(api));

        double? equity = info.GetValueOrDefault("equity") as double?;
        double? margin = info.GetValueOrDefault("margin") as double?;
        // Uses equity after fallbacks: equity 1280 with margin 256 gives a margin level of 500.
        // Zero or missing margin or equity reports 0.0 rather than dividing by zero.
        if (equity.HasValue && margin.HasValue)
        {
            double equityValue = equity.Value;
            double marginValue = margin.Value;
            if (marginValue > 0)
                info["marginLevel"] = Math.Round(equityValue / marginValue * 100.0, 2);
            else
                info["marginLevel"] = 0.0;
        }
        else
        {
            info["marginLevel"] = 0.0;
        }

        return info;
    }
}
