/*
 * Turns a broker symbol into lot-sizing data for MT4 or MT5 sessions. It reads the connector
 * object through reflection, because the member and method names it probes differ between
 * connector types. GetSymbolTradeInfo tries candidate names, warms each one up, fetches a
 * symbol-info object, and lets BuildSymbolTradeInfo gather volume step, minimum volume, contract
 * size and tick value/size. When tick data is missing for a currency pair, it falls back to an
 * estimate from a live mid price. ResolveDollarPerLot then picks a per-lot value and flags when
 * tick data and contract size disagree. The request handlers look the session up by accountId and
 * branch on Platform, while reflection errors are swallowed so lookups degrade to null or empty
 * results.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class CymeRoHost
{
    /// <summary>ISO codes that make a six-letter name a currency pair.</summary>
    private static readonly HashSet<string> ForexCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "EUR", "USD", "GBP", "JPY", "CHF", "AUD", "CAD", "NZD",
        "SEK", "NOK", "DKK", "SGD", "HKD", "CNH", "MXN", "ZAR", "TRY", "PLN",
    };

    /// <summary>
    /// Rounds to the nearest multiple of step, then to two decimals to drop floating noise; for
    /// example volume 0.127 with step 0.01 gives 12.7, rounded to 13 steps, so 0.13.
    /// </summary>
    private static double RoundVolumeToStep(double volume, double step)
    {
        // A zero or negative step would divide by zero or flip the sign below, so it falls back to
        // 0.01.
        if (step <= 0) step = 0.01;
        // After the step guard the step is positive, so a zero or negative volume yields one step
        // and this method never returns zero.
        if (volume <= 0) return step;
        return Math.Round(Math.Round(volume / step) * step, 2);
    }

    /// <summary>
    /// Rounds volume down to the broker volume step. MT5 rejects order volume
    /// when (volume - volumeMin) is not an integer multiple of volumeStep
    /// (floating rounding may cause “not divisible” errors).
    /// </summary>
    private static double FloorVolumeToStep(double volume, double step)
    {
        // Same guards as RoundVolumeToStep: a non-positive step becomes 0.01 and a non-positive
        // volume returns one step.
        if (step <= 0) step = 0.01;
        if (volume <= 0) return step;
        // The 1e-9 nudge stops division noise from losing a whole step: 0.3 / 0.1 is
        // 2.9999999999999996, which would floor to 2 without it and floors to 3 with it; the final
        // two-decimal round turns 0.30000000000000004 into 0.3.
        return Math.Round(Math.Floor(volume / step + 1e-9) * step, 2);
    }

    /// <summary>
    /// Reduces a name to its first six letters or digits, uppercased, so broker decorations fall
    /// away; for example "eur/usd.ecn" becomes "EURUSDECN" and then "EURUSD", and null becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeForexSymbol(string symbol)
    {
        var raw = new string((symbol ?? "").Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Shorter names come back whole, so callers that need a pair must check for length 6
        // themselves.
        return raw.Length >= 6 ? raw[..6] : raw;
    }

    private static bool IsForexSymbol(string symbol)
    {
        // Checked first, so any name carrying a metal or energy marker is never treated as a
        // currency pair, whatever the six-letter split would say.
        if (IsUsdQuotedMetalOrEnergy(symbol)) return false;
        var n = NormalizeForexSymbol(symbol);
        if (n.Length != 6) return false;
        // Splits the normalized name into three-letter base and quote codes, and both must appear
        // in ForexCurrencies.
        var b = n[..3];
        var q = n[3..];
        return ForexCurrencies.Contains(b) && ForexCurrencies.Contains(q);
    }

    private static double ResolveForexPipSize(string symbol, double tickSize, int? digits)
    {
        // The result depends only on the quote currency after normalization: USDJPY gives 0.01 and
        // EURUSD gives 0.0001; tickSize and digits do not change it.
        var quote = NormalizeForexSymbol(symbol).EndsWith("JPY", StringComparison.OrdinalIgnoreCase);
        return quote ? 0.01 : 0.0001;
    }

    private static double DollarPerPip(double tickValue, double tickSize, double pipSize)
    {
        // Guards the division below and means "no pip value", which makes ResolveDollarPerLot fall
        // through to its generic rules.
        if (tickSize <= 0 || pipSize <= 0) return 0;
        // Scales the tick value by ticks per pip; tickValue 1, tickSize 0.00001 and pipSize 0.0001
        // give 10 ticks per pip, so 10.
        return tickValue * (pipSize / tickSize);
    }

    /// <summary>
    /// Returns the per-lot value, a mode label, the inputs it used and a divergence flag. Currency
    /// pairs get a pip value first. Otherwise the result is the tick-derived value per whole price
    /// unit or the contract size, and when both exist their ratio decides which one wins.
    /// </summary>
    private static (double Value, string ValueMode, double? TickValue, double? ContractSize, bool Divergent) ResolveDollarPerLot(
        string symbol, double tickValue, double tickSize, double? contractSize, int? digits = null)
    {
        // Value per one whole unit of price movement per lot; tickValue 1 with tickSize 0.01 gives
        // 100.
        var tickDerived = tickSize > 0 ? tickValue / tickSize : 0.0;
        // A null, zero or negative contract size counts as absent (0).
        var contract = contractSize is > 0 ? contractSize.Value : 0.0;

        if (IsForexSymbol(symbol))
        {
            var pip = ResolveForexPipSize(symbol, tickSize, digits);
            var pipValue = DollarPerPip(tickValue, tickSize, pip);
            // A zero pip value means the tick data was unusable, so a currency pair then falls
            // through to the same rules as other symbols.
            if (pipValue > 0)
                return (pipValue, "forex_pip", tickDerived, contract > 0 ? contract : null, false);
        }

        // Neither source is usable, so the caller gets 0 with mode "none".
        if (tickDerived <= 0 && contract <= 0)
            return (0, "none", null, null, false);
        if (contract <= 0)
            return (tickDerived, "tick", tickDerived, null, false);
        if (tickDerived <= 0)
            return (contract, "contract_size", null, contract, false);

        // Ratios from 0.75 to 1.33 count as agreement; tickDerived 100 against contract 100 gives
        // 1.0 and returns "tick" without a flag.
        var ratio = tickDerived / contract;
        var divergent = ratio < 0.75 || ratio > 1.33;
        if (!divergent)
            return (tickDerived, "tick", tickDerived, contract, false);

        // When a metal or energy disagrees, the contract size is preferred; tickDerived 10 against
        // contract 100 gives a ratio of 0.1 and returns "contract_size" flagged divergent.
        if (IsUsdQuotedMetalOrEnergy(symbol))
            return (contract, "contract_size", tickDerived, contract, true);

        // Only divergent cases reach here, so the flag is true; ratios from 0.5 to 2.0 still use
        // the tick value.
        if (ratio >= 0.5 && ratio <= 2.0)
            return (tickDerived, "tick", tickDerived, contract, divergent);

        // Ratios outside 0.5–2.0 keep the tick value but are labelled "tick_warn" so callers can
        // tell.
        return (tickDerived, "tick_warn", tickDerived, contract, true);
    }

    private static bool IsUsdQuotedMetalOrEnergy(string symbol)
    {
        // Matching is by substring on the uppercased name, so broker suffixes or prefixes around a
        // marker such as XAU or OIL still match.
        var s = (symbol ?? "").Trim().ToUpperInvariant();
        return s.Contains("XAU", StringComparison.Ordinal)
            || s.Contains("XAG", StringComparison.Ordinal)
            || s.Contains("XPT", StringComparison.Ordinal)
            || s.Contains("XPD", StringComparison.Ordinal)
            || s.Contains("GOLD", StringComparison.Ordinal)
            || s.Contains("SILVER", StringComparison.Ordinal)
            || s.Contains("PLAT", StringComparison.Ordinal)
            || s.Contains("PALL", StringComparison.Ordinal)
            || s.Contains("COPPER", StringComparison.Ordinal)
            || s.Contains("XCU", StringComparison.Ordinal)
            || s.Contains("OIL", StringComparison.Ordinal)
            || s.Contains("WTI", StringComparison.Ordinal)
            || s.Contains("BRENT", StringComparison.Ordinal)
            || s.Contains("NGAS", StringComparison.Ordinal)
            || s.Contains("XNG", StringComparison.Ordinal);
    }

    private static SymbolTradeInfo? GetSymbolTradeInfo(SessionHandle session, string symbol)
    {
        // Only the exact string "MT4" selects the MT4 path; any other platform value goes to MT5.
        return session.Platform == "MT4"
            ? GetMt4SymbolTradeInfo(session.Api, symbol)
            : GetMt5SymbolTradeInfo(session.Api, symbol);
    }

    private static SymbolTradeInfo? GetMt5SymbolTradeInfo(object api, string symbol)
    {
        // Candidates are de-duplicated case-insensitively so a name is not warmed up twice; the
        // first candidate that yields full tick data wins, and BuildSymbolTradeInfo returning null
        // moves on to the next.
        foreach (var resolved in SymbolCandidates(symbol).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            TryWarmupSymbol(api, resolved, isMt4: false);

            object? info = TryGetMt5SymbolInfo(api, resolved);
            var built = BuildSymbolTradeInfo(api, resolved, info, isMt4: false);
            if (built != null) return built;
        }

        Console.Error.WriteLine($"[calc_volume] MT5 tick read failed for {symbol}");
        return null;
    }

    private static SymbolTradeInfo? GetMt4SymbolTradeInfo(object quoteClient, string symbol)
    {
        // At most 12 candidates are tried, because each attempt makes several calls on the
        // connector.
        foreach (var resolved in Mt4ResolvedCandidates(quoteClient, symbol).Take(12))
        {
            TryWarmupSymbol(quoteClient, resolved, isMt4: true);

            object? info = TryGetMt4SymbolInfo(quoteClient, resolved);
            var built = BuildSymbolTradeInfo(quoteClient, resolved, info, isMt4: true);
            if (built != null) return built;
        }

        // Logged only after every candidate failed; the caller receives null.
        Console.Error.WriteLine($"[calc_volume] MT4 tick read failed for {symbol}");
        return null;
    }

    /// <summary>
    /// Best effort: every call is wrapped so that a missing or throwing method leaves the symbol
    /// simply not warmed.
    /// </summary>
    private static void TryWarmupSymbol(object api, string symbol, bool isMt4)
    {
        TryInvoke(api, "Subscribe", symbol);
        if (isMt4)
        {
            Mt4WarmupQuote(api, symbol);
            return;
        }

        // Asks for a SELL quote before selecting; the price is discarded and only the request
        // matters here.
        TryMt5QuotePrice(api, symbol, "SELL");
        foreach (var method in new[] { "SymbolSelect", "SelectSymbol", "AddSymbol" })
        {
            foreach (var m in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                // Methods match by name case-insensitively, and only overloads taking (string) or
                // (string, bool) are called, the latter with true; any other signature is skipped.
                if (!string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var pars = m.GetParameters();
                    if (pars.Length == 1 && pars[0].ParameterType == typeof(string))
                        m.Invoke(api, new object[] { symbol });
                    else if (pars.Length == 2 && pars[0].ParameterType == typeof(string) && pars[1].ParameterType == typeof(bool))
                        m.Invoke(api, new object[] { symbol, true });
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns null unless a positive tick value and tick size were found, which tells the
    /// candidate loops in GetMt4/GetMt5SymbolTradeInfo to try the next name.
    /// </summary>
    private static SymbolTradeInfo? BuildSymbolTradeInfo(object api, string resolved, object? info, bool isMt4)
    {
        double volumeStep = 0.01;
        double volumeMin = 0.01;
        double? contractSize = null;

        if (info != null)
        {
            // The first positive field wins, and the trailing 0.01 is the last resort.
            volumeStep = FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "VolumeStep")),
                ToDouble(GetMemberValue(info, "LotStep")),
                ToDouble(GetMemberValue(info, "MinVolume")),
                0.01) ?? 0.01;
            // When no minimum-volume field is positive, the minimum equals the step just resolved.
            volumeMin = FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "VolumeMin")),
                ToDouble(GetMemberValue(info, "MinVolume")),
                ToDouble(GetMemberValue(info, "MinLot")),
                volumeStep) ?? volumeStep;
            // No default here: the contract size stays null when no field is positive, and
            // ResolveDollarPerLot treats that as absent.
            contractSize = FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "ContractSize")),
                ToDouble(GetMemberValue(info, "TradeContractSize")),
                ToDouble(GetMemberValue(info, "Lotsize")),
                ToDouble(GetMemberValue(info, "LotSize")));
        }

        (double? tickValue, double? tickSize, string mode) = ResolveTickValueAndSize(
            api, resolved, info, isMt4);

        // The forex estimate is tried only when either tick value or tick size is still missing;
        // for other symbols it returns null and nothing changes.
        if (tickValue is not > 0 || tickSize is not > 0)
        {
            var forexEstimate = EstimateForexTickValue(api, resolved, info, contractSize, tickSize, isMt4);
            if (forexEstimate != null)
            {
                tickValue = forexEstimate.Value.tickValue;
                tickSize = forexEstimate.Value.tickSize;
                mode = forexEstimate.Value.mode;
            }
        }

        if (tickValue is not > 0 || tickSize is not > 0)
            return null;

        // Digits are read only when a symbol-info object exists, so they stay null otherwise.
        int? digits = info == null ? null : ReadIntMember(info, "Digits", "digits", "PointDigits");

        return SymbolTradeInfo.Create(
            resolved,
            tickValue.Value,
            tickSize.Value,
            volumeStep,
            volumeMin,
            contractSize,
            mode,
            digits);
    }

    /// <summary>
    /// MetaQuotes often returns empty TickValue on Demo; estimate via
    /// tickValue = contractSize * point / referencePrice (account currency per 1 lot).
    /// </summary>
    private static (double tickValue, double tickSize, string mode)? EstimateForexTickValue(
        object api, string symbol, object? info, double? contractSize, double? tickSizeHint, bool isMt4)
    {
        // Applies only to six-letter currency pairs; any other symbol returns null and keeps
        // BuildSymbolTradeInfo's missing values.
        if (!IsForexSymbol(symbol)) return null;

        // When the symbol info has no positive contract size, 100000 units are assumed.
        var cs = contractSize is > 0 ? contractSize.Value : 100_000.0;
        // A tick size found earlier takes priority, and the last entry falls back to 0.001 for
        // JPY-quoted pairs and 0.00001 for others.
        var point = FirstPositiveDouble(
            tickSizeHint,
            ToDouble(GetMemberValue(info, "Point")),
            ToDouble(GetMemberValue(info, "TickSize")),
            ToDouble(GetMemberValue(info, "TradeTickSize")),
            NormalizeForexSymbol(symbol).EndsWith("JPY", StringComparison.OrdinalIgnoreCase) ? 0.001 : 0.00001);
        if (point is not > 0) return null;

        var n = NormalizeForexSymbol(symbol);
        if (n.Length != 6) return null;
        var quote = n[3..];

        // May be 0 when no quote is available, which only matters for non-USD quotes below.
        double refPrice = TrySymbolMidPrice(api, symbol, isMt4);

        double accountMove;
        // A USD quote needs no price: 100000 × 0.00001 gives 1. A USD base divides by the pair's
        // mid price; for example 100000 × 0.001 / 150 gives about 0.667. A cross converts its
        // quote currency through USD{quote} (divide) or {quote}USD (multiply).
        if (string.Equals(quote, "USD", StringComparison.OrdinalIgnoreCase))
            accountMove = cs * point.Value;
        else if (string.Equals(n[..3], "USD", StringComparison.OrdinalIgnoreCase) && refPrice > 0)
            accountMove = cs * point.Value / refPrice;
        else if ((refPrice = TrySymbolMidPrice(api, "USD" + quote, isMt4)) > 0)
            accountMove = cs * point.Value / refPrice;
        else if ((refPrice = TrySymbolMidPrice(api, quote + "USD", isMt4)) > 0)
            accountMove = cs * point.Value * refPrice;
        else
            return null;

        // Rejects zero or non-finite results, so a bad price can't produce an estimate.
        if (accountMove <= 0 || !double.IsFinite(accountMove)) return null;
        return (accountMove, point.Value, "forex_estimate");
    }

    private static double TrySymbolMidPrice(object api, string symbol, bool isMt4)
    {
        // Returns the bid/ask midpoint when both are positive; otherwise the bid if positive, or
        // else the ask, which may itself be zero or negative and is then treated by callers as no
        // price.
        if (isMt4)
        {
            var bid = TryMt4QuotePrice(api, symbol, "SELL");
            var ask = TryMt4QuotePrice(api, symbol, "BUY");
            if (bid > 0 && ask > 0) return (bid + ask) / 2;
            return bid > 0 ? bid : ask;
        }

        var bid5 = TryMt5QuotePrice(api, symbol, "SELL");
        var ask5 = TryMt5QuotePrice(api, symbol, "BUY");
        if (bid5 > 0 && ask5 > 0) return (bid5 + ask5) / 2;
        return bid5 > 0 ? bid5 : ask5;
    }

    /// <summary>
    /// Sources in order: direct GetTickValue/GetTickSize calls, then symbol-info fields, then, for
    /// non-forex symbols only, the contract size and point. A missing value stays null, and mode
    /// names the source that completed the pair.
    /// </summary>
    private static (double? tickValue, double? tickSize, string mode) ResolveTickValueAndSize(
        object api, string symbol, object? info, bool isMt4)
    {
        var tv = TryInvokeDouble(api, "GetTickValue", symbol);
        var ts = TryInvokeDouble(api, "GetTickSize", symbol);
        // "api" only when both direct calls gave positive values; "info" is a provisional label
        // that later steps may replace.
        string mode = tv > 0 && ts > 0 ? "api" : "info";

        if (info != null)
        {
            // The ??= only fills values the direct calls left null, because TryInvokeDouble
            // returns null rather than a non-positive number.
            tv ??= FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "TickValue")),
                ToDouble(GetMemberValue(info, "TradeTickValue")),
                ToDouble(GetMemberValue(info, "TickValueProfit")),
                ToDouble(GetMemberValue(info, "ProfitTickValue")),
                ToDouble(GetMemberValue(info, "TradeTickValueProfit")),
                ToDouble(GetMemberValue(info, "Tickvalue")));

            ts ??= FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "TickSize")),
                ToDouble(GetMemberValue(info, "TradeTickSize")),
                ToDouble(GetMemberValue(info, "Point")),
                ToDouble(GetMemberValue(info, "TradePoint")));

            // Keeps "api" when it already applies, and otherwise records that the symbol info
            // completed the pair.
            if (tv is > 0 && ts is > 0 && mode != "api")
                mode = "symbol_info";
        }

        if ((tv is not > 0 || ts is not > 0) && info != null)
        {
            var cs = FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "ContractSize")),
                ToDouble(GetMemberValue(info, "TradeContractSize")));
            var point = FirstPositiveDouble(
                ToDouble(GetMemberValue(info, "Point")),
                ToDouble(GetMemberValue(info, "TradeTickSize")),
                ts);
            // Currency pairs are left out so EstimateForexTickValue can price them; other symbols
            // take the contract size as tick value and the point as tick size, and again only null
            // slots are filled.
            if (cs is > 0 && point is > 0 && !IsForexSymbol(symbol))
            {
                tv ??= cs;
                ts ??= point;
                mode = isMt4 ? "contract_size_mt4" : "contract_size_mt5";
            }
        }

        return (tv, ts, mode);
    }

    private static object? TryGetMt5SymbolInfo(object api, string symbol)
    {
        // First tries a GetInfo or GetSymbol(string) method on the Symbols member; the first such
        // overload that doesn't throw decides the result.
        object? symbols = GetMemberValue(api, "Symbols");
        if (symbols == null) return null;

        foreach (var m in symbols.GetType().GetMethods().Where(m =>
            m.Name is "GetInfo" or "GetSymbol"))
        {
            var pars = m.GetParameters();
            try
            {
                if (pars.Length == 1 && pars[0].ParameterType == typeof(string))
                    return m.Invoke(symbols, new object[] { symbol });
            }
            catch { }
        }

        // Otherwise scans the collection and accepts an exact case-insensitive match, then a
        // normalized-name match, then Mt4SymbolMatches, in that order for each item.
        if (symbols is System.Collections.IEnumerable enumerable)
        {
            var want = NormalizeSymbolName(symbol);
            foreach (var item in enumerable)
            {
                if (item == null) continue;
                // An item's name comes from Name, Symbol or Currency, whichever is non-null first.
                var name = GetMemberValue(item, "Name")?.ToString()
                    ?? GetMemberValue(item, "Symbol")?.ToString()
                    ?? GetMemberValue(item, "Currency")?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (string.Equals(name, symbol, StringComparison.OrdinalIgnoreCase)) return item;
                if (NormalizeSymbolName(name) == want) return item;
                if (Mt4SymbolMatches(name, symbol)) return item;
            }
        }

        return null;
    }

    private static object? TryGetMt4SymbolInfo(object quoteClient, string symbol)
    {
        MethodInfo? fallback = null;
        // Considers public methods whose name contains "Symbol", take one string and return an
        // object type. Methods named with "SymbolInfo" are called at once and their first non-null
        // result wins; the first other match is kept as a fallback and is called only after the
        // loop.
        foreach (var method in quoteClient.GetType().GetMethods())
        {
            if (!method.Name.Contains("Symbol", StringComparison.OrdinalIgnoreCase)) continue;
            var pars = method.GetParameters();
            if (pars.Length != 1 || pars[0].ParameterType != typeof(string)) continue;
            var returnType = method.ReturnType;
            if (returnType == typeof(void) || returnType.IsPrimitive || returnType == typeof(string)) continue;
            if (method.Name.Contains("SymbolInfo", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var info = method.Invoke(quoteClient, new object[] { symbol });
                    if (info != null) return info;
                }
                catch { }
            }
            else
                fallback ??= method;
        }

        if (fallback != null)
        {
            try { return fallback.Invoke(quoteClient, new object[] { symbol }); }
            catch { }
        }

        return null;
    }

    private static double? TryInvokeDouble(object target, string methodName, string symbol)
    {
        // Tries every overload of the given name taking (string) or (string, int), passing 5000 as
        // the int. Null, non-positive or throwing results are skipped, so null means no overload
        // gave a positive number.
        foreach (var method in target.GetType().GetMethods().Where(m => m.Name == methodName))
        {
            try
            {
                var pars = method.GetParameters();
                object? result = pars.Length switch
                {
                    1 when pars[0].ParameterType == typeof(string) => method.Invoke(target, new object[] { symbol }),
                    2 when pars[0].ParameterType == typeof(string) && pars[1].ParameterType == typeof(int) => method.Invoke(target, new object[] { symbol, 5000 }),
                    _ => null,
                };
                if (result == null) continue;
                var d = Convert.ToDouble(result);
                if (d > 0) return d;
            }
            catch { }
        }

        return null;
    }

    private static double? ToDouble(object? value)
    {
        // Null, unconvertible values, NaN and infinities all become null, so callers only see
        // finite numbers.
        if (value == null) return null;
        try
        {
            var d = Convert.ToDouble(value);
            return double.IsFinite(d) ? d : null;
        }
        catch { return null; }
    }

    private static double? FirstPositiveDouble(params double?[] values)
    {
        // Nulls, zeros and negatives are skipped; (null, 0, 0.01) gives 0.01, and an
        // all-non-positive list gives null.
        foreach (var v in values)
        {
            if (v is > 0) return v;
        }
        return null;
    }

    private object ListSymbols(JsonElement root)
    {
        // GetProperty throws when accountId is absent, so the request fails before any session is
        // touched.
        var accountId = root.GetProperty("accountId").GetString()!;
        var session = Session(accountId);
        var symbols = session.Platform == "MT4"
            ? CollectMt4Symbols(session.Api)
            : CollectMt5Symbols(session.Api);
        // The snapshot is updated only with a non-empty list.
        if (symbols.Count > 0)
            SymbolResolver.UpdateSnapshot(session.Api, symbols);
        // 不要用静态模板 fallback 覆盖终端里真实解析出来的品种名。
        // 普通话术查价/下单常用 EURUSD，但部分经纪商 API 的 symbol_list 会返回
        // EURUSD.ecn / EURUSDm 等实际交易名；用 EURUSD 再去报价很容易报
        // “品种不存在”。这些实际名称必须返回给上层，交易时再按真实名称下单。
        if (symbols.Count == 0)
            return Ok(new { symbols = DefaultSymbolList(), fromAccount = false, message = "未从终端读取到品种，已使用默认列表" });
        // fromAccount tells the caller whether the names came from the terminal (true) or from the
        // fixed fallback list (false).
        return Ok(new { symbols, fromAccount = true });
    }

    /// <summary>
    /// Fixed fallback returned by ListSymbols only when the terminal yields no symbols.
    /// </summary>
    private static string[] DefaultSymbolList() => new[]
    {
        "EURUSD","GBPUSD","USDJPY","USDCHF","AUDUSD","USDCAD","NZDUSD",
        "EURGBP","EURJPY","EURCHF","EURAUD","EURCAD","EURNZD",
        "GBPJPY","GBPCHF","GBPAUD","GBPCAD","GBPNZD",
        "AUDJPY","AUDNZD","AUDCAD","AUDCHF","NZDJPY","NZDCAD","NZDCHF",
        "CADJPY","CADCHF","CHFJPY","XAUUSD",
    };

    internal static List<string> CollectMt4Symbols(object quoteClient)
    {
        // The case-insensitive set merges duplicates from all sources, and the result is sorted
        // for a stable order.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectSymbolsFromValue(GetMemberValue(quoteClient, "Symbols"), set);
        foreach (var method in quoteClient.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.GetParameters().Length != 0) continue;
            // Only parameterless methods with these exact names are called; a throwing call adds
            // nothing.
            if (method.Name is not ("GetSymbols" or "SymbolsList" or "AllSymbols")) continue;
            try { CollectSymbolsFromValue(method.Invoke(quoteClient, null), set); } catch { }
        }

        if (set.Count == 0)
            Console.Error.WriteLine("[list_symbols] MT4 symbol collect empty");

        return set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Merges every source it can reach: Symbols.Names, parameterless list methods on Symbols, the
    /// Symbols collection itself, the api's Symbols member again, and index-based lookup. Overlap
    /// is harmless because the set drops duplicates case-insensitively.
    /// </summary>
    internal static List<string> CollectMt5Symbols(object api)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var syms = GetMemberValue(api, "Symbols");
        if (syms != null)
        {
            CollectSymbolsFromValue(GetMemberValue(syms, "Names"), set);
            foreach (var method in syms.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.GetParameters().Length != 0) continue;
                if (method.Name is not ("GetNames" or "Names" or "All" or "ToArray" or "GetAll")) continue;
                try { CollectSymbolsFromValue(method.Invoke(syms, null), set); } catch { }
            }
            if (syms is string[] arr) CollectSymbolsFromValue(arr, set);
            if (syms is System.Collections.IEnumerable ie && syms is not string)
            {
                foreach (var item in ie)
                {
                    if (item == null) continue;
                    // Plain strings are taken directly; other items give their Name, Symbol or
                    // Currency member.
                    if (item is string s) { if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim()); continue; }
                    var name = GetMemberValue(item, "Name")?.ToString()
                        ?? GetMemberValue(item, "Symbol")?.ToString()
                        ?? GetMemberValue(item, "Currency")?.ToString();
                    if (!string.IsNullOrWhiteSpace(name)) set.Add(name.Trim());
                }
            }
        }

        CollectSymbolsFromValue(GetMemberValue(api, "Symbols"), set);

        CollectMt5SymbolsByIndex(api, set);

        if (set.Count == 0)
        {
            // Logs the runtime type of Symbols so an empty result can be traced to the connector's
            // shape.
            var symType = syms?.GetType().FullName ?? "null";
            Console.Error.WriteLine($"[list_symbols] MT5 symbol collect empty; Symbols type={symType}");
        }

        return set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void CollectMt5SymbolsByIndex(object api, HashSet<string> set)
    {
        // The count comes from a parameterless SymbolsTotal or GetSymbolsTotal method, stopping at
        // the first positive result; a property of that name is tried only when the methods give
        // none.
        int total = 0;
        foreach (var method in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.GetParameters().Length != 0) continue;
            if (method.Name is not ("SymbolsTotal" or "GetSymbolsTotal")) continue;
            try
            {
                total = Convert.ToInt32(method.Invoke(api, null));
                if (total > 0) break;
            }
            catch { }
        }

        if (total <= 0)
        {
            var prop = api.GetType().GetProperty("SymbolsTotal", BindingFlags.Public | BindingFlags.Instance);
            if (prop != null)
            {
                try { total = Convert.ToInt32(prop.GetValue(api)); } catch { }
            }
        }

        // Counts above 100000 are treated as implausible and skipped, which bounds the loop below.
        if (total <= 0 || total > 100000) return;

        // For each index, the first SymbolName or GetSymbolName(int) overload that returns a
        // non-blank name supplies it; indices with no name are skipped.
        for (int i = 0; i < total; i++)
        {
            string? name = null;
            foreach (var method in api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var pars = method.GetParameters();
                if (method.Name is not ("SymbolName" or "GetSymbolName")) continue;
                if (pars.Length != 1 || pars[0].ParameterType != typeof(int)) continue;
                try
                {
                    name = method.Invoke(api, new object[] { i })?.ToString();
                    if (!string.IsNullOrWhiteSpace(name)) break;
                }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(name))
                set.Add(name.Trim());
        }
    }

    /// <summary>Adds every name ExtractSymbolNames finds; a source that fails while enumerating adds what it gave.</summary>
    private static void CollectSymbolsFromValue(object? value, HashSet<string> set)
    {
        try
        {
            foreach (var name in ExtractSymbolNames(value))
                set.Add(name);
        }
        catch { }
    }

    /// <summary>
    /// Yields trimmed, non-blank names lazily from a single string, a string array, or any
    /// enumerable whose items are strings or carry a Name, Symbol or Currency member.
    /// </summary>
    private static IEnumerable<string> ExtractSymbolNames(object? value)
    {
        if (value == null) yield break;
        if (value is string s)
        {
            if (!string.IsNullOrWhiteSpace(s)) yield return s.Trim();
            yield break;
        }
        if (value is string[] arr)
        {
            foreach (var item in arr)
                if (!string.IsNullOrWhiteSpace(item)) yield return item.Trim();
            yield break;
        }
        if (value is not System.Collections.IEnumerable enumerable) yield break;
        foreach (var item in enumerable)
        {
            if (item == null) continue;
            if (item is string str)
            {
                if (!string.IsNullOrWhiteSpace(str)) yield return str.Trim();
                continue;
            }
            var name = GetMemberValue(item, "Name")?.ToString()
                ?? GetMemberValue(item, "Symbol")?.ToString()
                ?? GetMemberValue(item, "Currency")?.ToString();
            if (!string.IsNullOrWhiteSpace(name)) yield return name.Trim();
        }
    }

    private object GetPositions(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString()!;
        var session = Session(accountId);
        // Positions are read per platform and then wrapped by BuildServerTimePayload, so the reply
        // carries the server time alongside them.
        var positions = session.Platform == "MT4"
            ? Mt4GetPositions(session.Api)
            : Mt5GetPositions(session.Api);
        var payload = BuildServerTimePayload(session.Api, new Dictionary<string, object?>
        {
            ["positions"] = positions,
        });
        // GetValueOrDefault logs an empty value when the payload has no serverTime entry.
        Console.Error.WriteLine($"[get_positions] {session.Platform} count={positions.Count} serverTime={payload.GetValueOrDefault("serverTime")}");
        return Ok(payload);
    }

    private object GetServerTime(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString()!;
        var session = Session(accountId);
        // Starts from an empty dictionary, so the reply holds only what BuildServerTimePayload
        // adds.
        return Ok(BuildServerTimePayload(session.Api, new Dictionary<string, object?>()));
    }
}
