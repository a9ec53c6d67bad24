/*
 * Routes JSON order requests to one of two broker API objects, chosen by the session's platform
 * string. "MT4" goes to the Mt4 methods and anything else takes the MT5 path. Every broker call is
 * made by reflection: methods are found by name and parameter count, and enum values by type and
 * member name, so each argument array must match the shape of the overload found. Volume, price,
 * symbol or order type that a request leaves out are filled in from the live order looked up by
 * ticket. MT4 trades go through an order client object cached per quote client, and results are
 * wrapped by Ok or Error and logged to standard error.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

internal sealed partial class CymeRoHost
{
    /// <summary>One MT4 order client per quote client, dropped with the quote client.</summary>
    private static readonly ConditionalWeakTable<object, object> Mt4OrderClientCache = new();

    /// <summary>
    /// The member of an enum named "Ns.Type, Assembly", ignoring case; an unknown member gives the
    /// enum value of fallback, and an unknown type gives fallback itself.
    /// </summary>
    private static object EnumValue(string typeName, string member, int fallback)
    {
        var type = ResolveTypeAq(typeName);
        if (type is not { IsEnum: true })
            return fallback;
        try
        {
            return Enum.Parse(type, member, ignoreCase: true);
        }
        catch
        {
            return Enum.ToObject(type, fallback);
        }
    }

    /// <summary>Good-till-cancelled expiration for MT5 OrderSend/OrderModify; null when the type is missing.</summary>
    private static object? CreateMt5ExpirationGtc()
    {
        var type = ResolveType("mt5api", "mtapi.mt5.Expiration");
        if (type == null)
            return null;
        var expiration = Activator.CreateInstance(type);
        type.GetProperty("Type")?.SetValue(expiration, EnumValue("mtapi.mt5.ExpirationType, mt5api", "GTC", 0));
        return expiration;
    }

    /// <summary>
    /// A library result as JSON-safe values: primitives, text, enum names and dates as they are,
    /// lists as lists and objects as their public properties. It never throws, because the trade
    /// it describes has already happened.
    /// </summary>
    private static object? ToPlain(object? value) => ToPlain(value, 0);

    private static object? ToPlain(object? value, int depth)
    {
        try
        {
            switch (value)
            {
                case null:
                    return null;
                case Enum e:
                    return e.ToString();
                case double d:
                    return double.IsFinite(d) ? d : null;
                case float f:
                    return float.IsFinite(f) ? f : null;
                case string or bool or decimal or DateTime or DateTimeOffset:
                    return value;
            }

            var type = value.GetType();
            if (type.IsPrimitive)
                return value;
            if (depth > 4)
                return value.ToString();
            if (value is System.Collections.IEnumerable items)
                return items.Cast<object?>().Select(x => ToPlain(x, depth + 1)).ToList();
            var plain = new Dictionary<string, object?>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length == 0)
                    plain[p.Name] = ToPlain(GetMemberValue(value, p.Name), depth + 1);
            }

            return plain;
        }
        catch
        {
            return value?.ToString();
        }
    }

    /// <summary>
    /// Places a new order. MT4 sessions are handed off whole before any symbol work. For MT5 the
    /// symbol is resolved and subscribed, a missing price is taken from a quote for market orders,
    /// and the 15-parameter OrderSend is called. Exceptions from that call are not caught here, so
    /// they leave this method wrapped in TargetInvocationException.
    /// </summary>
    private object OrderSend(JsonElement order)
    {
        var session = Session(order.GetProperty("accountId").GetString());
        if (session.Platform == "MT4")
        {
            return Mt4OrderSend(session.Api, order);
        }
        var api = session.Api;
        var rawSymbol = order.GetProperty("symbol").GetString() ?? "";
        // When Mt5ResolveSymbol yields null, the raw text is used trimmed and upper-cased, so "
        // eurusd " becomes "EURUSD".
        var symbol = Mt5ResolveSymbol(api, rawSymbol) ?? rawSymbol.Trim().ToUpperInvariant();
        TryInvoke(api, "Subscribe", symbol);
        var volume = order.GetProperty("volume").GetDouble();
        var side = order.GetProperty("side").GetString() ?? "BUY";
        var orderTypeName = ResolvePendingOrderTypeName(order, side);
        // A missing or JSON null price becomes 0, but a string or other non-number kind makes
        // GetDouble throw InvalidOperationException; the modify path instead reads only Number
        // values.
        var price = order.TryGetProperty("price", out var priceElement) && priceElement.ValueKind != JsonValueKind.Null ? priceElement.GetDouble() : 0;
        // A price of 0 means "not given": a pending type cannot proceed without a trigger price,
        // while a market order takes the current quote for its side.
        if (price <= 0)
        {
            if (IsPendingTypeName(orderTypeName))
            {
                return Error("挂单必须指定触发价格");
            }
            price = TryMt5QuotePrice(api, symbol, side);
        }
        var sl = order.TryGetProperty("sl", out var slElement) && slElement.ValueKind != JsonValueKind.Null ? slElement.GetDouble() : 0;
        var tp = order.TryGetProperty("tp", out var tpElement) && tpElement.ValueKind != JsonValueKind.Null ? tpElement.GetDouble() : 0;
        // The resolved comment and magic are echoed in the response, so the caller sees exactly
        // what was sent rather than only what it asked for.
        var orderComment = ResolveOrderComment(order, "PairsTrading");
        var orderMagic = ResolveOrderMagic(order, 234000L);
        var orderType = EnumValue("mtapi.mt5.OrderType, mt5api", orderTypeName, 0);
        var fillPolicy = EnumValue("mtapi.mt5.FillPolicy, mt5api", "Any", 0);
        var tradeType = EnumValue("mtapi.mt5.TradeType, mt5api", "Transfer", 0);
        var expiration = CreateMt5ExpirationGtc();
        var placedType = EnumValue("mtapi.mt5.PlacedType, mt5api", "Manually", 0);
        // The overload is picked by name and a count of 15 parameters only, so the argument array
        // must follow its order: symbol, volume, price, type, sl, tp, 20, comment, magic, fill
        // policy, trade type, 0, expiration, 0, placed type.
        var method = api.GetType().GetMethods().FirstOrDefault(m => m.Name == "OrderSend" && m.GetParameters().Length == 15) ?? throw new MissingMethodException("MT5API.OrderSend overload not found.");
        Console.Error.WriteLine(
            $"[order_send] MT5 {symbol} {orderTypeName} vol={volume} price={price} sl={sl} tp={tp} comment=\"{orderComment}\" magic={orderMagic}");
        // The invoke runs inside the anonymous object initializer, so a failed send throws before
        // any response is built.
        return Ok(new
        {
            result = ToPlain(method.Invoke(api, new object?[] { symbol, volume, price, orderType, sl, tp, 20UL, orderComment, orderMagic, fillPolicy, tradeType, 0d, expiration, 0L, placedType })),
            symbol,
            comment = orderComment,
            magic = orderMagic,
            sl,
            tp,
            orderType = orderTypeName
        });
    }

    /// <summary>
    /// Dispatches a modify request by session platform; both paths read the same JSON fields but
    /// fill missing values and pick the order type differently.
    /// </summary>
    private object OrderModify(JsonElement modify)
    {
        var session = Session(modify.GetProperty("accountId").GetString());
        if (session.Platform == "MT4")
        {
            return Mt4OrderModify(session.Api, modify);
        }

        return Mt5OrderModify(session.Api, modify);
    }

    /// <summary>
    /// Changes SL/TP on an MT5 order through the 11-parameter OrderModify. That call also needs
    /// volume and open price, so missing ones are read from the opened order for the ticket. A
    /// failed call is returned as Error with the inner exception's message rather than thrown.
    /// </summary>
    private object Mt5OrderModify(object api, JsonElement modify)
    {
        var ticket = modify.GetProperty("ticket").GetInt64();
        var rawSymbol = modify.GetProperty("symbol").GetString() ?? "";
        var symbol = Mt5ResolveSymbol(api, rawSymbol) ?? rawSymbol.Trim().ToUpperInvariant();
        // Only JSON numbers count here; a missing, null or string value becomes 0 and triggers the
        // lookup below.
        var volume = modify.TryGetProperty("volume", out var volElement) && volElement.ValueKind == JsonValueKind.Number ? volElement.GetDouble() : 0;
        var price = modify.TryGetProperty("price", out var priceElement) && priceElement.ValueKind == JsonValueKind.Number ? priceElement.GetDouble() : 0;
        var side = modify.TryGetProperty("side", out var sideElement) ? (sideElement.GetString() ?? "BUY") : "BUY";
        var sl = modify.TryGetProperty("sl", out var slElement) && slElement.ValueKind == JsonValueKind.Number ? slElement.GetDouble() : 0;
        var tp = modify.TryGetProperty("tp", out var tpElement) && tpElement.ValueKind == JsonValueKind.Number ? tpElement.GetDouble() : 0;
        // A comment that is present but JSON null yields "QUAVERIA_MODIFY", just as a missing one
        // does.
        var comment = modify.TryGetProperty("comment", out var commentElement) ? (commentElement.GetString() ?? "QUAVERIA_MODIFY") : "QUAVERIA_MODIFY";
        var magic = modify.TryGetProperty("magic", out var magicElement) && magicElement.ValueKind == JsonValueKind.Number
            ? magicElement.GetInt64()
            : 0;
        // The lookup runs only when volume or price is missing, and magic is filled only inside
        // it, so a request giving both volume and price but no magic sends magic 0. For example,
        // {ticket: 123, sl: 1.08} takes volume from Lots (or Volume), price from OpenPrice (or
        // Price) and magic from ExpertId (or MagicNumber).
        if (volume <= 0 || price <= 0)
        {
            // Any lookup failure is swallowed; the checks below then report whichever value is
            // still missing.
            try
            {
                var open = Refl.Method(api.GetType(), "GetOpenedOrder", typeof(long))?.Invoke(api, new object[] { ticket });
                if (open != null)
                {
                    if (volume <= 0)
                    {
                        volume = Convert.ToDouble(GetMemberValue(open, "Lots") ?? GetMemberValue(open, "Volume") ?? 0d);
                    }

                    if (price <= 0)
                    {
                        price = Convert.ToDouble(GetMemberValue(open, "OpenPrice") ?? GetMemberValue(open, "Price") ?? 0d);
                    }

                    if (magic == 0)
                    {
                        magic = Convert.ToInt64(GetMemberValue(open, "ExpertId") ?? GetMemberValue(open, "MagicNumber") ?? 0L);
                    }
                }
            }
            catch
            {
            }
        }

        // These checks come after the lookup, so they fire only when neither the request nor the
        // live order supplied a positive value.
        if (volume <= 0)
        {
            return Error("无效手数，无法修改 SL/TP");
        }

        if (price <= 0)
        {
            return Error("无效开仓价，无法修改 SL/TP");
        }

        var orderTypeName = ResolveModifyOrderType(modify, side);
        var orderType = EnumValue("mtapi.mt5.OrderType, mt5api", orderTypeName, 0);
        var expiration = CreateMt5ExpirationGtc();
        // As with OrderSend, the overload is matched by name and 11 parameters, so the array order
        // must follow it: ticket, symbol, volume, price, type, sl, tp, magic, 0, expiration,
        // comment.
        var method = api.GetType().GetMethods().FirstOrDefault(m => m.Name == "OrderModify" && m.GetParameters().Length == 11)
            ?? throw new MissingMethodException("MT5API.OrderModify overload not found.");
        Console.Error.WriteLine(
            $"[order_modify] MT5 ticket={ticket} {symbol} type={orderTypeName} side={side} vol={volume} price={price} sl={sl} tp={tp}");
        try
        {
            method.Invoke(api, new object?[] { ticket, symbol, volume, price, orderType, sl, tp, magic, 0d, expiration, comment });
            return Ok(new { ticket, symbol, sl, tp, volume, price });
        }
        catch (Exception ex)
        {
            // Reflection wraps the broker's exception, so the inner message is preferred because
            // it describes the actual failure.
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.Error.WriteLine($"[order_modify] MT5 FAIL ticket={ticket}: {msg}");
            return Error(msg);
        }
    }

    /// <summary>
    /// Changes SL/TP on an MT4 order by trying every 8-parameter OrderModify on the order client
    /// until one succeeds. When the live order is found, it overrides the requested symbol and
    /// supplies the op, the expiration and any missing volume or price.
    /// </summary>
    private object Mt4OrderModify(object quoteClient, JsonElement modify)
    {
        var ticket = modify.GetProperty("ticket").GetInt64();
        if (ticket <= 0)
        {
            return Error("无效订单号");
        }

        var rawSymbol = modify.GetProperty("symbol").GetString() ?? "";
        // ResolveMt4TradeSymbol also subscribes the symbol it returns; the live order's own symbol
        // below still replaces it when present.
        var symbol = ResolveMt4TradeSymbol(quoteClient, rawSymbol);
        var volume = modify.TryGetProperty("volume", out var volElement) && volElement.ValueKind == JsonValueKind.Number ? volElement.GetDouble() : 0;
        var price = modify.TryGetProperty("price", out var priceElement) && priceElement.ValueKind == JsonValueKind.Number ? priceElement.GetDouble() : 0;
        var side = modify.TryGetProperty("side", out var sideElement) ? (sideElement.GetString() ?? "BUY") : "BUY";
        var sl = modify.TryGetProperty("sl", out var slElement) && slElement.ValueKind == JsonValueKind.Number ? slElement.GetDouble() : 0;
        var tp = modify.TryGetProperty("tp", out var tpElement) && tpElement.ValueKind == JsonValueKind.Number ? tpElement.GetDouble() : 0;

        var liveOrder = FindMt4OpenedOrder(quoteClient, ticket);
        if (liveOrder != null)
        {
            var brokerSymbol = GetMemberValue(liveOrder, "Symbol")?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(brokerSymbol))
            {
                symbol = brokerSymbol;
            }

            if (volume <= 0)
            {
                volume = Convert.ToDouble(GetMemberValue(liveOrder, "Lots") ?? GetMemberValue(liveOrder, "Volume") ?? 0d);
            }

            if (price <= 0)
            {
                price = Convert.ToDouble(GetMemberValue(liveOrder, "OpenPrice") ?? GetMemberValue(liveOrder, "Price") ?? 0d);
            }
        }

        var orderClient = GetMt4OrderClient(quoteClient);
        var opType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Op")
            ?? throw new MissingMethodException("TradingAPI.MT4Server.Op not found.");
        // The op comes from the live order when ResolveMt4OrderOp gives a non-negative number.
        // Otherwise the name from ResolveModifyOrderType is parsed case-insensitively, and
        // Enum.Parse throws if that name is not an Op member.
        var opNumber = liveOrder != null ? ResolveMt4OrderOp(liveOrder) : -1;
        var op = opNumber >= 0 ? Enum.ToObject(opType, opNumber) : Enum.Parse(opType, ResolveModifyOrderType(modify, side), ignoreCase: true);
        // Passing the order's existing expiration keeps it unchanged on modify; without a live
        // order DateTime.MinValue is sent.
        var expiration = Mt4OrderExpiration(liveOrder);
        Console.Error.WriteLine(
            $"[order_modify] MT4 ticket={ticket} {symbol} op={op} side={side} vol={volume} price={price} sl={sl} tp={tp}");

        // Each failed overload overwrites lastError, so the returned message comes from the last
        // attempt.
        Exception? lastError = null;
        foreach (var method in orderClient.GetType().GetMethods().Where(m => m.Name == "OrderModify"))
        {
            var parameters = method.GetParameters();
            try
            {
                if (parameters.Length != 8)
                {
                    continue;
                }

                // The conversion sits inside the try, so a ticket beyond int range raises
                // OverflowException, which is caught and reported like a failed overload.
                var ticketArg = Convert.ToInt32(ticket);
                var result = method.Invoke(orderClient, new object?[] { ticketArg, symbol, op, volume, price, sl, tp, expiration });
                Console.Error.WriteLine($"[order_modify] MT4 OK ticket={ticket}");
                return Ok(new { result = ToPlain(result), ticket, symbol, sl, tp });
            }
            catch (Exception ex)
            {
                lastError = ex.InnerException ?? ex;
                Console.Error.WriteLine($"[order_modify] MT4 try failed: {lastError.Message}");
            }
        }

        // Reached when every 8-parameter overload threw or none exists; the fixed text is used
        // only in the latter case.
        return Error(lastError?.Message ?? "MT4 OrderModify 失败：未找到可用重载");
    }

    /// <summary>
    /// Closes an MT5 position with the 11-parameter OrderClose; MT4 sessions go to Mt4OrderClose.
    /// The price comes from ResolveMt5ClosePrice, which is given the opposite quote side, the
    /// ticket and any requested price.
    /// </summary>
    private object OrderClose(JsonElement close)
    {
        var session = Session(close.GetProperty("accountId").GetString());
        if (session.Platform == "MT4")
        {
            return Mt4OrderClose(session.Api, close);
        }

        var api = session.Api;
        var ticket = close.GetProperty("ticket").GetInt64();
        var rawSymbol = close.GetProperty("symbol").GetString() ?? "";
        var symbol = Mt5ResolveSymbol(api, rawSymbol) ?? rawSymbol.Trim().ToUpperInvariant();
        var volume = close.GetProperty("volume").GetDouble();
        var side = close.GetProperty("side").GetString() ?? "BUY";
        // A position closes at the other side's price, so a SELL position is quoted on the BUY
        // side and a BUY position on the SELL side. Any side other than "SELL" (case-insensitive)
        // counts as BUY.
        var isSell = side.Equals("SELL", StringComparison.OrdinalIgnoreCase);
        var quoteSide = isSell ? "BUY" : "SELL";
        var requestedPrice = 0d;
        if (close.TryGetProperty("price", out var priceElement) && priceElement.ValueKind == JsonValueKind.Number)
        {
            requestedPrice = priceElement.GetDouble();
        }

        // A requested price of 0 means none was given, and a resolved price of 0 or less stops the
        // close with an error instead of sending an unpriced request.
        var price = ResolveMt5ClosePrice(api, symbol, quoteSide, ticket, requestedPrice);
        if (price <= 0)
        {
            return Error("无有效平仓报价（GetQuote 与持仓现价均不可用，请确认品种已订阅）");
        }

        var comment = close.TryGetProperty("comment", out var commentElement) ? (commentElement.GetString() ?? "QUAVERIA_CLOSE") : "QUAVERIA_CLOSE";
        // closeByTicket stays 0 unless the request carries a number for it.
        var closeByTicket = 0L;
        if (close.TryGetProperty("closeByTicket", out var closeByElement) && closeByElement.ValueKind == JsonValueKind.Number)
        {
            closeByTicket = closeByElement.GetInt64();
        }

        // The order type passed is the position's own side, "Sell" or "Buy", not the quote side.
        var closeTypeName = isSell ? "Sell" : "Buy";
        var orderType = EnumValue("mtapi.mt5.OrderType, mt5api", closeTypeName, 0);
        // Here the third argument to EnumValue is 3, where the send path passes 0 for the same
        // "Any" member.
        var fillPolicy = EnumValue("mtapi.mt5.FillPolicy, mt5api", "Any", 3);
        var placedType = EnumValue("mtapi.mt5.PlacedType, mt5api", "Manually", 0);
        var method = api.GetType().GetMethods().FirstOrDefault(m => m.Name == "OrderClose" && m.GetParameters().Length == 11)
            ?? throw new MissingMethodException("MT5API.OrderClose overload not found.");
        Console.Error.WriteLine(
            $"[order_close] MT5 ticket={ticket} {symbol} posSide={side} orderType={closeTypeName} vol={volume} price={price} quoteSide={quoteSide} closeBy={closeByTicket}");
        try
        {
            // The reported price is the one resolved above and sent with the close.
            return Ok(new
            {
                result = ToPlain(method.Invoke(api, new object?[] { ticket, symbol, price, volume, orderType, 20UL, fillPolicy, 0L, comment, closeByTicket, placedType })),
                symbol,
                ticket,
                price
            });
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.Error.WriteLine($"[order_close] MT5 FAIL ticket={ticket}: {msg}");
            return Error(msg);
        }
    }

    /// <summary>
    /// Finds an MT4 opened order by scanning GetOpenedOrders and comparing each item's Ticket (or
    /// Order) member with the ticket. It returns null for a non-positive ticket, for no match and
    /// for any failure. Failures are logged with the order_modify tag even when the caller is the
    /// delete path.
    /// </summary>
    private static object? FindMt4OpenedOrder(object quoteClient, long ticket)
    {
        if (ticket <= 0)
        {
            return null;
        }

        try
        {
            var getOpenedOrders = Refl.Method(quoteClient.GetType(), "GetOpenedOrders", Type.EmptyTypes);
            foreach (var order in EnumerateOrders(getOpenedOrders?.Invoke(quoteClient, null)))
            {
                var orderTicket = Convert.ToInt64(GetMemberValue(order, "Ticket") ?? GetMemberValue(order, "Order") ?? 0L);
                if (orderTicket == ticket)
                {
                    return order;
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[order_modify] MT4 lookup ticket={ticket}: {ex.InnerException?.Message ?? ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Reads an MT4 order's expiration from Expiration or ExpirationTime and keeps it only when its
    /// year is after 2000. A null order, an unreadable value or an early date all become
    /// DateTime.MinValue; for example, a 1970 date or year 1 yields MinValue.
    /// </summary>
    private static DateTime Mt4OrderExpiration(object? order)
    {
        if (order == null)
        {
            return DateTime.MinValue;
        }

        var expiration = CoerceDateTime(GetMemberValue(order, "Expiration") ?? GetMemberValue(order, "ExpirationTime"));
        return expiration.HasValue && expiration.Value.Year > 2000 ? expiration.Value : DateTime.MinValue;
    }

    /// <summary>
    /// Returns the MT4 order client for a quote client, memoised in Mt4OrderClientCache keyed by
    /// that quote client. It tries the quote client's OrderClient member first. Failing that, it
    /// constructs one from a single-parameter constructor accepting the quote client, or from a
    /// parameterless one followed by an Init call that takes it.
    /// </summary>
    private static object GetMt4OrderClient(object quoteClient)
    {
        if (Mt4OrderClientCache.TryGetValue(quoteClient, out var cached) && cached != null)
        {
            return cached;
        }

        var existing = GetMemberValue(quoteClient, "OrderClient");
        if (existing != null)
        {
            Mt4OrderClientCache.Add(quoteClient, existing);
            return existing;
        }

        var orderClientType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.OrderClient")
            ?? throw new MissingMethodException("TradingAPI.MT4Server.OrderClient type not found.");
        var quoteType = quoteClient.GetType();
        object? created = null;
        foreach (var ctor in orderClientType.GetConstructors())
        {
            var parameters = ctor.GetParameters();
            // Constructor and Init failures are swallowed so the next constructor can be tried, and
            // an instance whose Init threw is not kept; the method throws only when none yields an
            // instance.
            try
            {
                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(quoteType))
                {
                    created = ctor.Invoke(new object[] { quoteClient });
                }
                else if (parameters.Length == 0)
                {
                    created = ctor.Invoke(Array.Empty<object>());
                    // Init is looked up by the quote client's exact type first, then as any
                    // one-parameter Init; if neither exists, the parameterless instance is used
                    // without it.
                    var init = Refl.Method(created.GetType(), "Init", quoteType) ?? created.GetType().GetMethods().FirstOrDefault(m => m.Name == "Init" && m.GetParameters().Length == 1);
                    init?.Invoke(created, new object[] { quoteClient });
                }

                if (created != null)
                {
                    break;
                }
            }
            catch
            {
                created = null;
            }
        }

        if (created == null)
        {
            throw new MissingMethodException("MT4 QuoteClient.OrderClient not available.");
        }

        Mt4OrderClientCache.Add(quoteClient, created);
        return created;
    }

    /// <summary>
    /// Returns the first of up to eight candidates from Mt4ResolvedCandidates after subscribing it;
    /// the loop never reaches a second candidate. With no candidates the input comes back unchanged
    /// (not trimmed or upper-cased) and nothing is subscribed.
    /// </summary>
    private static string ResolveMt4TradeSymbol(object quoteClient, string symbol)
    {
        foreach (var candidate in Mt4ResolvedCandidates(quoteClient, symbol).Take(8))
        {
            TryInvoke(quoteClient, "Subscribe", candidate);
            return candidate;
        }

        return symbol;
    }

    /// <summary>
    /// Sends an MT4 order by trying each OrderSend overload on the order client. The 11-, 10- and
    /// 9-parameter forms share their leading arguments (symbol, op, volume, price, 30, sl, tp,
    /// comment, magic), and the longer ones add DateTime.MinValue and the placed type. Other
    /// parameter counts and null results move on to the next overload. When nothing succeeds it
    /// throws InvalidOperationException with FriendlyError's text for the last exception.
    /// </summary>
    private static object InvokeMt4OrderSend(object orderClient, string symbol, object op, double volume, double price, double sl, double tp, string comment, int magic)
    {
        var placedType = EnumValue("TradingAPI.MT4Server.PlacedType, MT4ServerAPI", "Client", 0);
        Exception? lastError = null;
        foreach (var method in orderClient.GetType().GetMethods().Where(m => m.Name == "OrderSend"))
        {
            try
            {
                object? result = method.GetParameters().Length switch
                {
                    11 => method.Invoke(orderClient, new object?[] { symbol, op, volume, price, 30, sl, tp, comment, magic, DateTime.MinValue, placedType }),
                    10 => method.Invoke(orderClient, new object?[] { symbol, op, volume, price, 30, sl, tp, comment, magic, DateTime.MinValue }),
                    9 => method.Invoke(orderClient, new object?[] { symbol, op, volume, price, 30, sl, tp, comment, magic }),
                    _ => null
                };
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        throw new InvalidOperationException(FriendlyError(lastError ?? new Exception("MT4 OrderClient.OrderSend overload not found.")));
    }

    /// <summary>
    /// Places an MT4 order. The symbol is resolved and its quote warmed before the price check, so
    /// a market order without a price reads the quote only after Mt4WarmupQuote has run. Failures
    /// from the send are not caught here and leave the method as exceptions.
    /// </summary>
    private object Mt4OrderSend(object quoteClient, JsonElement order)
    {
        var rawSymbol = order.GetProperty("symbol").GetString() ?? "";
        var volume = order.GetProperty("volume").GetDouble();
        var side = order.GetProperty("side").GetString() ?? "BUY";
        var orderType = ResolvePendingOrderTypeName(order, side);
        var price = order.TryGetProperty("price", out var priceElement) && priceElement.ValueKind != JsonValueKind.Null ? priceElement.GetDouble() : 0;
        var sl = order.TryGetProperty("sl", out var slElement) && slElement.ValueKind != JsonValueKind.Null ? slElement.GetDouble() : 0;
        var tp = order.TryGetProperty("tp", out var tpElement) && tpElement.ValueKind != JsonValueKind.Null ? tpElement.GetDouble() : 0;
        // The comment is cut to at most 31 bytes in the MT4 wire encoding, so its limit is in
        // bytes, not characters.
        var orderComment = TrimToEncodingBytes(ResolveOrderComment(order, "PairsTrading"), Mt4WireEncoding(), 31);
        // The magic is narrowed from long to int with an explicit cast because InvokeMt4OrderSend
        // takes an int.
        var orderMagic = (int)ResolveOrderMagic(order, 234000L);
        var symbol = ResolveMt4TradeSymbol(quoteClient, rawSymbol);
        Mt4WarmupQuote(quoteClient, symbol);
        if (price <= 0)
        {
            if (IsPendingTypeName(orderType))
            {
                return Error("挂单必须指定触发价格");
            }
            // TryMt4QuotePrice returns 0 when no quote is usable, and that 0 is then sent as the
            // price.
            price = TryMt4QuotePrice(quoteClient, symbol, side);
        }
        var orderClient = GetMt4OrderClient(quoteClient);
        var op = EnumValue("TradingAPI.MT4Server.Op, MT4ServerAPI", orderType, 0);
        Console.Error.WriteLine(
            $"[order_send] MT4 {symbol} {orderType} vol={volume} price={price} sl={sl} tp={tp} comment=\"{orderComment}\" magic={orderMagic}");
        return Ok(new
        {
            result = ToPlain(InvokeMt4OrderSend(orderClient, symbol, op, volume, price, sl, tp, orderComment, orderMagic)),
            symbol,
            comment = orderComment,
            magic = orderMagic,
            sl,
            tp,
            orderType
        });
    }

    /// <summary>
    /// Cancels a pending order. The ticket is checked before the platform dispatch, so both
    /// platforms reject a non-positive ticket with the same message.
    /// </summary>
    private object OrderDelete(JsonElement order)
    {
        var session = Session(order.GetProperty("accountId").GetString());
        var ticket = order.GetProperty("ticket").GetInt64();
        if (ticket <= 0)
        {
            return Error("ticket is required");
        }

        if (session.Platform == "MT4")
        {
            return Mt4OrderDelete(session.Api, ticket);
        }

        return Mt5OrderDelete(session.Api, ticket, order);
    }

    /// <summary>
    /// Cancels an MT5 pending order through an OrderClientSafe instance built around the API
    /// object. Symbol, volume, price and type all come from the opened order found by ticket; the
    /// request's symbol is used only when that order has none.
    /// </summary>
    private object Mt5OrderDelete(object api, long ticket, JsonElement order)
    {
        object? existing = null;
        try
        {
            existing = Refl.Method(api.GetType(), "GetOpenedOrder", typeof(long))?.Invoke(api, new object[] { ticket });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[order_delete] MT5 lookup ticket={ticket}: {ex.InnerException?.Message ?? ex.Message}");
        }

        if (existing == null)
        {
            return Error("没有找到这笔挂单");
        }

        var symbol = GetMemberValue(existing, "Symbol")?.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(symbol) && order.TryGetProperty("symbol", out var symElement))
        {
            symbol = symElement.GetString() ?? "";
        }

        // An empty symbol is passed through as an empty string rather than resolved.
        var brokerSymbol = !string.IsNullOrWhiteSpace(symbol)
            ? Mt5ResolveSymbol(api, symbol) ?? symbol.Trim().ToUpperInvariant()
            : "";
        var volume = Convert.ToDouble(GetMemberValue(existing, "Lots") ?? GetMemberValue(existing, "Volume") ?? 0d);
        // The price falls back through OpenPrice, PriceOrder and Price, in that order.
        var price = Convert.ToDouble(GetMemberValue(existing, "OpenPrice") ?? GetMemberValue(existing, "PriceOrder") ?? GetMemberValue(existing, "Price") ?? 0d);
        var typeRaw = GetMemberValue(existing, "OrderType") ?? GetMemberValue(existing, "Type");
        var mt5Op = ResolveType("mt5api", "mtapi.mt5.OrderType");
        if (typeRaw == null || mt5Op == null)
        {
            return Error("无法识别挂单类型");
        }

        // A type that is already the OrderType enum is used as is. Any other value is converted to
        // int and mapped onto that enum, and Convert.ToInt32 throws, uncaught here, if the value
        // is not numeric.
        var mtType = typeRaw.GetType() == mt5Op ? typeRaw : Enum.ToObject(mt5Op, Convert.ToInt32(typeRaw));
        if (volume <= 0 || price <= 0)
        {
            return Error("挂单手数或价格无效，无法撤销");
        }

        var orderUpdateType = ResolveType("mt5api", "mtapi.mt5.OrderClientSafe")
            ?? throw new MissingMethodException("mtapi.mt5.OrderClientSafe not found.");
        // OrderClientSafe gets the API object as its only constructor argument, and its
        // 5-parameter OrderDelete is then called with ticket, type, symbol, volume and price.
        var orderUpdate = Activator.CreateInstance(orderUpdateType, api)
            ?? throw new MissingMethodException("MT5 OrderClientSafe 无法创建");
        var method = orderUpdateType.GetMethods()
            .FirstOrDefault(m => m.Name == "OrderDelete" && m.GetParameters().Length == 5)
            ?? throw new MissingMethodException("MT5 OrderDelete overload not found.");
        try
        {
            method.Invoke(orderUpdate, new object?[] { ticket, mtType, brokerSymbol, volume, price });
            Console.Error.WriteLine($"[order_delete] MT5 OK ticket={ticket} {brokerSymbol} type={mtType} vol={volume} price={price}");
            return Ok(new { ticket, symbol = brokerSymbol });
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.Error.WriteLine($"[order_delete] MT5 FAIL ticket={ticket}: {msg}");
            return Error(msg);
        }
    }

    /// <summary>
    /// Cancels an MT4 pending order by trying each OrderDelete on the order client whose five
    /// parameters start with an int or long ticket. Symbol, volume, price and op come only from the
    /// live order; the request's fields are not read.
    /// </summary>
    private object Mt4OrderDelete(object quoteClient, long ticket)
    {
        var existing = FindMt4OpenedOrder(quoteClient, ticket);
        if (existing == null)
        {
            return Error("没有找到这笔挂单");
        }

        var symbol = GetMemberValue(existing, "Symbol")?.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return Error("挂单缺少品种，无法撤销");
        }

        var brokerSymbol = ResolveMt4TradeSymbol(quoteClient, symbol);
        var volume = Convert.ToDouble(GetMemberValue(existing, "Lots") ?? GetMemberValue(existing, "Volume") ?? 0d);
        var price = Convert.ToDouble(GetMemberValue(existing, "OpenPrice") ?? GetMemberValue(existing, "Price") ?? 0d);
        var opNumber = ResolveMt4OrderOp(existing);
        // Op numbers below 2, and non-positive volume or price, are rejected before any broker
        // call.
        if (opNumber < 2 || volume <= 0 || price <= 0)
        {
            return Error("挂单类型、手数或价格无效，无法撤销");
        }

        var opType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Op")
            ?? throw new MissingMethodException("TradingAPI.MT4Server.Op not found.");
        var op = Enum.ToObject(opType, opNumber);
        var orderClient = GetMt4OrderClient(quoteClient);
        Exception? lastError = null;
        foreach (var method in orderClient.GetType().GetMethods().Where(m => m.Name == "OrderDelete"))
        {
            var parameters = method.GetParameters();
            if (parameters.Length != 5)
            {
                continue;
            }

            if (parameters[0].ParameterType != typeof(int) && parameters[0].ParameterType != typeof(long))
            {
                continue;
            }

            try
            {
                // The ticket is passed as int or long to match the overload's first parameter.
                // Narrowing a large ticket to int throws OverflowException, which is caught below
                // like any other failure.
                var ticketArg = parameters[0].ParameterType == typeof(int) ? (object)Convert.ToInt32(ticket) : ticket;
                method.Invoke(orderClient, new object?[] { ticketArg, op, brokerSymbol, volume, price });
                Console.Error.WriteLine($"[order_delete] MT4 OK ticket={ticket} {brokerSymbol} op={op} vol={volume} price={price}");
                return Ok(new { ticket, symbol = brokerSymbol });
            }
            catch (Exception ex)
            {
                lastError = ex.InnerException ?? ex;
                Console.Error.WriteLine($"[order_delete] MT4 FAIL ticket={ticket}: {lastError.Message}");
            }
        }

        // lastError is null when no overload fits, and the fixed message is returned instead.
        return Error(lastError?.Message ?? "撤销失败");
    }

    /// <summary>
    /// Reads a price from the first GetQuote overload that yields a usable quote; the 1-parameter
    /// form takes only the symbol, and the 3-parameter form also gets 5000 and 120000. SELL takes
    /// Bid when it is positive; otherwise Ask is used, so a SELL falls back to Ask when Bid is 0.
    /// Example: with Bid 1.0850 and Ask 1.0852, SELL gives 1.0850 and BUY gives 1.0852. A quote
    /// with neither side positive, or an exception, moves on to the next overload, and 0 is
    /// returned when none works.
    /// </summary>
    private static double TryMt4QuotePrice(object quoteClient, string symbol, string side)
    {
        foreach (var method in quoteClient.GetType().GetMethods().Where(m => m.Name == "GetQuote"))
        {
            try
            {
                object? quote = method.GetParameters().Length switch
                {
                    1 => method.Invoke(quoteClient, new object?[] { symbol }),
                    3 => method.Invoke(quoteClient, new object?[] { symbol, 5000, 120000 }),
                    _ => null
                };
                if (quote == null)
                {
                    continue;
                }

                var bid = Convert.ToDouble(GetMemberValue(quote, "Bid") ?? 0d);
                var ask = Convert.ToDouble(GetMemberValue(quote, "Ask") ?? 0d);
                if (side.Equals("SELL", StringComparison.OrdinalIgnoreCase) && bid > 0)
                {
                    return bid;
                }

                if (ask > 0)
                {
                    return ask;
                }
            }
            catch
            {
            }
        }

        return 0;
    }
}
