/*
 * Drives MT5 trading on the account acc5 through the bridge: market and pending orders, position
 * and pending lists, modify, close and delete, and then history, cashflow and bar requests. Each
 * test builds its own BrokerWorld and connects acc5. The private helpers Send, Positions and
 * Balance wrap the common jobs and read the ticket, position list or balance from the returned
 * element. History and cashflow tests check when results come live and when from the stored copy,
 * one of them reusing a data directory across two bridge instances. AssertBars holds the shared
 * checks on bar series.
 */
using System.Text.Json;
using Xunit;

namespace CymeRo.Tests;

/// <summary>MT5 trading, history, cashflow and bar jobs through the MT5 stand-in.</summary>
public sealed class Mt5TradingTests
{
    /// <summary>
    /// Returns the ticket of the sent order; orderType and price are left null for a market order.
    /// </summary>
    private static long Send(Bridge bridge, string symbol, string side, double volume = 0.1, string? orderType = null, double? price = null)
        => bridge.Ok(new { type = "order_send", order = new { accountId = "acc5", symbol, side, volume, orderType, price } })
            .GetProperty("result").GetProperty("Ticket").GetInt64();

    /// <summary>
    /// Lists the open positions of acc5. Pending orders are not included, as the pending-order test
    /// confirms.
    /// </summary>
    private static List<JsonElement> Positions(Bridge bridge)
        => bridge.Ok(new { type = "get_positions", accountId = "acc5" }).GetProperty("positions").EnumerateArray().ToList();

    private static double Balance(Bridge bridge)
        => bridge.Ok(new { type = "get_account_info", accountId = "acc5" }).GetProperty("account").GetProperty("balance").GetDouble();

    [Fact]
    public void OrdersFillMarketSidesAndKeepPendingPrices()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        // comment and magic are echoed back with the result, and a market buy is typed Buy.
        var buy = bridge.Ok(new { type = "order_send", order = new { accountId = "acc5", symbol = "EURUSD", side = "BUY", volume = 0.1, comment = "leg A", magic = 7 } });
        Assert.True(buy.GetProperty("result").GetProperty("Ticket").GetInt64() > 0);
        Assert.Equal("leg A", buy.GetProperty("comment").GetString());
        Assert.Equal(7, buy.GetProperty("magic").GetInt64());
        Assert.Equal("Buy", buy.GetProperty("orderType").GetString());
        var sell = Send(bridge, "USDJPY", "SELL", 0.2);
        // A buy limit keeps the requested 1.05 as its open price and is typed BuyLimit, while a
        // sell stop without a price is refused.
        var limit = bridge.Ok(new { type = "order_send", order = new { accountId = "acc5", symbol = "EURUSD", side = "BUY", volume = 0.1, orderType = "BUY LIMIT", price = 1.05 } });
        Assert.Equal(1.05, limit.GetProperty("result").GetProperty("OpenPrice").GetDouble());
        Assert.Equal("BuyLimit", limit.GetProperty("orderType").GetString());
        Assert.Equal("挂单必须指定触发价格", bridge.Error(new { type = "order_send", order = new { accountId = "acc5", symbol = "EURUSD", side = "SELL", volume = 0.1, orderType = "SELL STOP" } }));

        // A buy opens at the ask and is valued at the bid, a sell the other way round.
        var positions = Positions(bridge);
        // Only the two market orders are positions; the buy limit is not.
        Assert.Equal(2, positions.Count);
        var eur = positions.Single(p => p.GetProperty("symbol").GetString() == "EURUSD");
        Assert.Equal("BUY", eur.GetProperty("type").GetString());
        // The buy opened at the ask and is valued at the bid, so open minus current stays near the
        // spread. The range allows for price drift between the calls.
        Assert.InRange(eur.GetProperty("priceOpen").GetDouble() - eur.GetProperty("priceCurrent").GetDouble(), -0.0005, 0.0008);
        // Profit is the price move in 0.00001 ticks times the volume at 1 per tick per lot,
        // rounded to cents. For example, a move of -0.00012 gives -12 × 0.1 = -1.2.
        Assert.Equal(Math.Round((eur.GetProperty("priceCurrent").GetDouble() - eur.GetProperty("priceOpen").GetDouble()) / 0.00001 * 0.1, 2),
            eur.GetProperty("profit").GetDouble(), 2);
        var jpy = positions.Single(p => p.GetProperty("ticket").GetInt64() == sell);
        Assert.Equal("SELL", jpy.GetProperty("type").GetString());
        Assert.Equal(0.2, jpy.GetProperty("volume").GetDouble());
    }

    [Fact]
    public void PositionChangesArePushed()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        // Position pushes arrive without any trading, so the first one is awaited before sending.
        // A later push must then list the new ticket, tagged with the account and a server time.
        Assert.NotNull(bridge.WaitLine(e => e.TryGetProperty("type", out var t) && t.GetString() == "push_position", 10000));
        var ticket = Send(bridge, "XAUUSD", "BUY");
        var push = bridge.WaitLine(e => e.TryGetProperty("type", out var t) && t.GetString() == "push_position"
            && e.GetProperty("positions").EnumerateArray().Any(p => p.GetProperty("ticket").GetInt64() == ticket), 10000);
        Assert.NotNull(push);
        Assert.Equal("acc5", push.Value.GetProperty("accountId").GetString());
        Assert.True(push.Value.TryGetProperty("serverTime", out _));
    }

    [Fact]
    public void PendingOrdersAreListedApartFromPositions()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        Send(bridge, "EURUSD", "BUY");
        // The lowercase buy_limit form is accepted and listed as BUY LIMIT with pending status,
        // price 1.05 and volume 0.3, while the market buy stays the only position.
        var limit = Send(bridge, "EURUSD", "BUY", 0.3, "buy_limit", 1.05);
        var orders = bridge.Ok(new { type = "get_pending_orders", accountId = "acc5" }).GetProperty("orders").EnumerateArray().ToList();
        var pending = Assert.Single(orders);
        Assert.Equal(limit, pending.GetProperty("ticket").GetInt64());
        Assert.Equal("BUY LIMIT", pending.GetProperty("type").GetString());
        Assert.Equal("pending", pending.GetProperty("status").GetString());
        Assert.Equal(1.05, pending.GetProperty("price").GetDouble());
        Assert.Equal(0.3, pending.GetProperty("volume").GetDouble());
        Assert.Single(Positions(bridge));
    }

    [Fact]
    public void ModifySetsStopsOnAPosition()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var ticket = Send(bridge, "EURUSD", "BUY");
        // The modify result reports the new stop loss and the position's volume, and the position
        // list then shows both stops.
        var modified = bridge.Ok(new { type = "order_modify", modify = new { accountId = "acc5", ticket, symbol = "EURUSD", sl = 1.02, tp = 1.2 } });
        Assert.Equal(1.02, modified.GetProperty("sl").GetDouble());
        Assert.Equal(0.1, modified.GetProperty("volume").GetDouble());
        var position = Assert.Single(Positions(bridge));
        Assert.Equal(1.02, position.GetProperty("sl").GetDouble());
        Assert.Equal(1.2, position.GetProperty("tp").GetDouble());
        // An unknown ticket is refused with this message.
        Assert.Equal("无效手数，无法修改 SL/TP", bridge.Error(new { type = "order_modify", modify = new { accountId = "acc5", ticket = 424242, symbol = "EURUSD", sl = 1.0 } }));
    }

    [Fact]
    public void CloseBooksProfitIntoTheBalanceAndCloseAllFiltersBySymbol()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var first = Send(bridge, "EURUSD", "BUY", 0.5);
        Send(bridge, "EURUSD", "SELL");
        Send(bridge, "USDJPY", "SELL");
        Send(bridge, "XAUUSD", "BUY", 0.02);
        var before = Balance(bridge);
        // Closing the 0.5-lot buy reports its close price both as price and as result.ClosePrice.
        // The balance grows by the profit rounded to cents, leaving three positions.
        var closed = bridge.Ok(new { type = "order_close", close = new { accountId = "acc5", ticket = first, symbol = "EURUSD", volume = 0.5, side = "BUY" } });
        var profit = closed.GetProperty("result").GetProperty("Profit").GetDouble();
        Assert.Equal(closed.GetProperty("price").GetDouble(), closed.GetProperty("result").GetProperty("ClosePrice").GetDouble());
        Assert.Equal(Math.Round(before + profit, 2), Balance(bridge), 2);
        Assert.Equal(3, Positions(bridge).Count);

        // The symbol filter ignores case, so eurusd finds the one EURUSD sell still open. Closing
        // it leaves the USDJPY and XAUUSD positions, which the unfiltered call then closes.
        var eur = bridge.Ok(new { type = "order_close_all", accountId = "acc5", symbol = "eurusd" });
        Assert.Equal(1, eur.GetProperty("total").GetInt32());
        Assert.Equal(1, eur.GetProperty("closed").GetInt32());
        Assert.Equal(0, eur.GetProperty("remaining").GetInt32());
        Assert.Equal(2, Positions(bridge).Count);
        var rest = bridge.Ok(new { type = "order_close_all", accountId = "acc5" });
        Assert.Equal(2, rest.GetProperty("closed").GetInt32());
        Assert.Equal(0, rest.GetProperty("remaining").GetInt32());
        Assert.Equal("MT5", rest.GetProperty("platform").GetString());
        // With nothing open, close-all reports mode empty.
        Assert.Equal("empty", bridge.Ok(new { type = "order_close_all", accountId = "acc5" }).GetProperty("mode").GetString());
    }

    [Fact]
    public void DeleteRemovesOnlyAnExistingPendingOrder()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var stop = Send(bridge, "EURUSD", "SELL", 0.1, "SELL STOP", 1.01);
        // The delete returns the ticket and empties the pending list. A repeat delete finds
        // nothing, and ticket 0 is refused as missing.
        var deleted = bridge.Ok(new { type = "order_delete", order = new { accountId = "acc5", ticket = stop } });
        Assert.Equal(stop, deleted.GetProperty("ticket").GetInt64());
        Assert.Equal(0, bridge.Ok(new { type = "get_pending_orders", accountId = "acc5" }).GetProperty("orders").GetArrayLength());
        Assert.Equal("没有找到这笔挂单", bridge.Error(new { type = "order_delete", order = new { accountId = "acc5", ticket = stop } }));
        Assert.Equal("ticket is required", bridge.Error(new { type = "order_delete", order = new { accountId = "acc5", ticket = 0 } }));
    }

    [Fact]
    public void HistoryIsFetchedLiveThenServedFromTheStoreUntilForced()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var ticket = Send(bridge, "EURUSD", "BUY");
        bridge.Ok(new { type = "order_close", close = new { accountId = "acc5", ticket, symbol = "EURUSD", volume = 0.1, side = "BUY" } });
        Send(bridge, "USDJPY", "SELL");

        // The live fetch lists only the closed EURUSD buy; the USDJPY sell is still open and is
        // absent.
        var live = bridge.Ok(new { type = "get_history_orders", accountId = "acc5", days = 30 });
        Assert.False(live.GetProperty("fromCache").GetBoolean());
        Assert.True(live.GetProperty("fetchOk").GetBoolean());
        var order = Assert.Single(live.GetProperty("orders").EnumerateArray());
        Assert.Equal(ticket, order.GetProperty("ticket").GetInt64());
        Assert.Equal("BUY", order.GetProperty("type").GetString());

        // The same 30-day request is answered from the store, which reports the window it holds.
        var stored = bridge.Ok(new { type = "get_history_orders", accountId = "acc5", days = 30 });
        Assert.True(stored.GetProperty("fromCache").GetBoolean());
        Assert.Equal(30, stored.GetProperty("storedDays").GetInt32());
        Assert.Equal(ticket, Assert.Single(stored.GetProperty("orders").EnumerateArray()).GetProperty("ticket").GetInt64());
        // A wider window of 90 days, force, or preferCache false each goes back to a live fetch.
        Assert.False(bridge.Ok(new { type = "get_history_orders", accountId = "acc5", days = 90 }).GetProperty("fromCache").GetBoolean());
        Assert.False(bridge.Ok(new { type = "get_history_orders", accountId = "acc5", days = 30, force = true }).GetProperty("fromCache").GetBoolean());
        Assert.False(bridge.Ok(new { type = "get_history_orders", accountId = "acc5", days = 30, preferCache = false }).GetProperty("fromCache").GetBoolean());
    }

    [Fact]
    public void StoredHistoryOutlivesTheProgramAndAnswersBeforeAnyConnect()
    {
        // A fresh temporary directory serves as the data home for both bridge instances and is
        // removed in finally even if an assertion fails.
        var dataHome = Directory.CreateTempSubdirectory("cymero-store-").FullName;
        try
        {
            long ticket;
            using (var world = new BrokerWorld(dataHome: dataHome))
            {
                world.ConnectMt5();
                ticket = Send(world.Bridge, "GBPUSD", "SELL");
                world.Bridge.Ok(new { type = "order_close", close = new { accountId = "acc5", ticket, symbol = "GBPUSD", volume = 0.1, side = "SELL" } });
                // Without days the request fetches live and leaves a stored window behind for the
                // second instance to read.
                Assert.False(world.Bridge.Ok(new { type = "get_history_orders", accountId = "acc5" }).GetProperty("fromCache").GetBoolean());
            }

            // A new bridge on the same data home answers from the stored history with no connect.
            // The 60 days asked fit within the 90 stored, while 120 would need a live fetch and
            // fails as not logged in.
            using var again = new Bridge(dataHome: dataHome);
            var stored = again.Ok(new { type = "get_history_orders", accountId = "acc5", days = 60 });
            Assert.True(stored.GetProperty("fromCache").GetBoolean());
            Assert.Equal(90, stored.GetProperty("storedDays").GetInt32());
            Assert.Equal(ticket, Assert.Single(stored.GetProperty("orders").EnumerateArray()).GetProperty("ticket").GetInt64());
            Assert.Equal("未登录", again.Error(new { type = "get_history_orders", accountId = "acc5", days = 120 }));
        }
        finally
        {
            Directory.Delete(dataHome, true);
        }
    }

    [Fact]
    public void CashflowTotalsTheDepositAndClosedProfitAndIsStored()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var ticket = Send(bridge, "XAUUSD", "SELL", 0.05);
        var profit = bridge.Ok(new { type = "order_close", close = new { accountId = "acc5", ticket, symbol = "XAUUSD", volume = 0.05, side = "SELL" } })
            .GetProperty("result").GetProperty("Profit").GetDouble();

        // Totals count the single 10000 deposit, which is the only record, so net equals total.
        // Balance equals deposit plus closed profit; for example, a profit of -3.5 gives 9996.5.
        var account = bridge.Ok(new { type = "get_account_info", accountId = "acc5", includeCashflow = true }).GetProperty("account");
        Assert.Equal(10000, account.GetProperty("totalDeposit").GetDouble());
        Assert.Equal(10000, account.GetProperty("netDeposit").GetDouble());
        Assert.Equal(profit, account.GetProperty("closedProfit").GetDouble(), 2);
        Assert.Equal(Math.Round(10000 + profit, 2), account.GetProperty("balance").GetDouble(), 2);
        var record = Assert.Single(account.GetProperty("cashflowRecords").EnumerateArray());
        Assert.Equal("deposit", record.GetProperty("type").GetString());
        Assert.Equal(10000, record.GetProperty("amount").GetDouble());
        Assert.Equal(world.DepositDate.ToString("yyyy-MM-dd"), account.GetProperty("firstDepositDate").GetString());
        // The first read computes the cashflow; a repeat read comes from SQLite, and a forced read
        // does not.
        Assert.False(account.GetProperty("cashflowSqliteHit").GetBoolean());

        var stored = bridge.Ok(new { type = "get_account_info", accountId = "acc5", includeCashflow = true }).GetProperty("account");
        Assert.True(stored.GetProperty("cashflowSqliteHit").GetBoolean());
        Assert.Equal(profit, stored.GetProperty("closedProfit").GetDouble(), 2);
        var forced = bridge.Ok(new { type = "get_account_info", accountId = "acc5", includeCashflow = true, force = true }).GetProperty("account");
        Assert.False(forced.GetProperty("cashflowSqliteHit").GetBoolean());
    }

    /// <summary>
    /// Checks one series named by suffix, empty for a single symbol and A or B for a pair. It
    /// verifies the count and a fixed step between times. For every bar, the high must be at or
    /// above open and close, the low at or below them, and the low positive.
    /// </summary>
    private static void AssertBars(JsonElement data, int count, int stepSeconds, string suffix = "")
    {
        var times = data.GetProperty("times" + suffix).EnumerateArray().Select(t => t.GetInt64()).ToList();
        Assert.Equal(count, data.GetProperty("barCount" + suffix).GetInt32());
        Assert.Equal(count, times.Count);
        Assert.All(times.Zip(times.Skip(1)), p => Assert.Equal(stepSeconds, p.Second - p.First));
        var opens = data.GetProperty("opens" + suffix).EnumerateArray().Select(x => x.GetDouble()).ToList();
        var highs = data.GetProperty("highs" + suffix).EnumerateArray().Select(x => x.GetDouble()).ToList();
        var lows = data.GetProperty("lows" + suffix).EnumerateArray().Select(x => x.GetDouble()).ToList();
        var closes = data.GetProperty("closes" + suffix).EnumerateArray().Select(x => x.GetDouble()).ToList();
        for (var i = 0; i < count; i++)
        {
            Assert.True(highs[i] >= Math.Max(opens[i], closes[i]) && lows[i] <= Math.Min(opens[i], closes[i]) && lows[i] > 0);
        }
    }

    [Fact]
    public void BarsForOneSymbolAPairAndABatch()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        // H1 bars step 3600 seconds. The last bar time lies within two hours before now in server
        // time, which is UTC shifted by the book's offset.
        var one = bridge.Ok(new { type = "get_rate_one", accountId = "acc5", symbol = "EURUSD", timeframe = "H1", count = 200 });
        AssertBars(one, 200, 3600);
        Assert.Equal(JsonValueKind.Null, one.GetProperty("error").ValueKind);
        var now = DateTimeOffset.UtcNow.AddHours(world.Book.GetProperty("serverUtcOffsetHours").GetDouble()).ToUnixTimeSeconds();
        Assert.InRange(one.GetProperty("times").EnumerateArray().Last().GetInt64(), now - 7200, now);

        // D1 series step 86400 seconds on both sides, and the first gold close lies between 2300
        // and 2400.
        var pair = bridge.Ok(new { type = "get_rates_pair", accountId = "acc5", symbolA = "EURUSD", symbolB = "XAUUSD", timeframe = "D1", count = 60 });
        AssertBars(pair, 60, 86400, "A");
        AssertBars(pair, 60, 86400, "B");
        Assert.InRange(pair.GetProperty("closesB").EnumerateArray().First().GetDouble(), 2300, 2400);

        // symbols may be a single string split at the comma and the newline, in any case. The
        // three symbols are scanned and keyed in upper case. A single symbol, or an empty one for
        // a single read, is refused.
        var batch = bridge.Ok(new { type = "get_rates_batch", accountId = "acc5", symbols = "eurusd, usdjpy\nXAUUSD", timeframe = "H4", count = 100 });
        Assert.Equal(3, batch.GetProperty("symbolsScanned").GetInt32());
        Assert.Equal(100, batch.GetProperty("priceMap").GetProperty("USDJPY").GetArrayLength());
        Assert.Equal("At least 2 symbols required for scan.", bridge.Error(new { type = "get_rates_batch", accountId = "acc5", symbols = new[] { "EURUSD" } }));
        Assert.Equal("symbol is required.", bridge.Error(new { type = "get_rate_one", accountId = "acc5", symbol = "" }));
    }

    [Fact]
    public void BarsBeforeATimeEndBeforeIt()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var one = world.Bridge.Ok(new { type = "get_rate_one", accountId = "acc5", symbol = "XAUUSD", timeframe = "M15", count = 300 });
        // A chart pages back from its oldest bar, each page ending just before the previous one.
        var until = one.GetProperty("times").EnumerateArray().First().GetInt64();
        for (var page = 0; page < 2; page++)
        {
            // Each page of 300 M15 bars lies before until and ends one 900-second step earlier.
            // For example, until 1800000 gives a last bar at 1799100. oldestTime equals the page's
            // first bar, which becomes the next until.
            var before = world.Bridge.Ok(new { type = "get_rate_before", accountId = "acc5", symbol = "XAUUSD", timeframe = "M15", count = 300, untilTime = until });
            var times = before.GetProperty("times").EnumerateArray().Select(t => t.GetInt64()).ToList();
            Assert.Equal(300, times.Count);
            Assert.All(times, t => Assert.True(t < until));
            Assert.Equal(until - 900, times.Last());
            Assert.Equal(times.First(), before.GetProperty("oldestTime").GetInt64());
            until = times.First();
        }
        // A request for bars before a time is refused when untilTime is missing.
        Assert.Equal("untilTime is required.", world.Bridge.Error(new { type = "get_rate_before", accountId = "acc5", symbol = "XAUUSD" }));
    }
}
