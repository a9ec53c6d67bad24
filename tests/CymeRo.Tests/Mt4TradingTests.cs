/*
 * Exercises MT4 trading through the bridge against a fresh BrokerWorld per test. Each test
 * connects the MT4 account acc4, then sends JSON jobs whose type field picks the operation, and
 * checks the returned elements. bridge.Ok yields a job's result element and bridge.Error its error
 * text, which the tests compare against exact messages. The private helpers fix the account to
 * acc4 and pull out the ticket or balance, so orders sent through them land in the same session
 * that later queries read. Tests share no state, and each world is disposed when its test ends.
 */
using System.Text.Json;
using Xunit;

namespace CymeRo.Tests;

/// <summary>MT4 trading, history, cashflow and bar jobs through the MT4 stand-in.</summary>
public sealed class Mt4TradingTests
{
    /// <summary>
    /// Returns the ticket from the order_send result. orderType and price stay null for a market
    /// order; a pending type needs a price or the job fails, as the first test shows.
    /// </summary>
    private static long Send(Bridge bridge, string symbol, string side, double volume = 0.1, string? orderType = null, double? price = null)
        => bridge.Ok(new { type = "order_send", order = new { accountId = "acc4", symbol, side, volume, orderType, price } })
            .GetProperty("result").GetProperty("Ticket").GetInt64();

    /// <summary>
    /// Closes a ticket on acc4 and returns the whole result element, so callers can read the booked
    /// Profit from result.
    /// </summary>
    private static JsonElement Close(Bridge bridge, long ticket, string symbol, string side, double volume = 0.1)
        => bridge.Ok(new { type = "order_close", close = new { accountId = "acc4", ticket, symbol, volume, side } });

    /// <summary>
    /// Reads the account balance, used before and after a close to check that the closed profit was
    /// booked.
    /// </summary>
    private static double Balance(Bridge bridge)
        => bridge.Ok(new { type = "get_account_info", accountId = "acc4" }).GetProperty("account").GetProperty("balance").GetDouble();

    [Fact]
    public void OrdersGoThroughTheOrderClientAndListAsPositionsOrPending()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        var buy = Send(bridge, "EURUSD", "BUY");
        var sell = Send(bridge, "USDJPY", "SELL", 0.3);
        // The stop order is sent directly rather than through Send because the test reads its
        // result Type. That comes back as SellStop, while the pending list later reports the same
        // order as SELL STOP.
        var stop = bridge.Ok(new { type = "order_send", order = new { accountId = "acc4", symbol = "EURUSD", side = "SELL", volume = 0.2, orderType = "SELL STOP", price = 1.02 } });
        Assert.Equal("SellStop", stop.GetProperty("result").GetProperty("Type").GetString());
        // A pending type sent without a trigger price is refused with this message instead of
        // being placed.
        Assert.Equal("挂单必须指定触发价格", bridge.Error(new { type = "order_send", order = new { accountId = "acc4", symbol = "EURUSD", side = "BUY", volume = 0.1, orderType = "BUY LIMIT" } }));

        var positions = bridge.Ok(new { type = "get_positions", accountId = "acc4" }).GetProperty("positions").EnumerateArray().ToList();
        // Sorting the tickets and comparing them with buy then sell relies on tickets growing in
        // send order. The pending stop is not among the positions.
        Assert.Equal(new[] { buy, sell }, positions.Select(p => p.GetProperty("ticket").GetInt64()).OrderBy(t => t));
        var jpy = positions.Single(p => p.GetProperty("ticket").GetInt64() == sell);
        Assert.Equal("SELL", jpy.GetProperty("type").GetString());
        Assert.Equal(0.3, jpy.GetProperty("volume").GetDouble());
        // USDJPY quotes above 140, so a current price taken from another symbol would fail this
        // check.
        Assert.True(jpy.GetProperty("priceCurrent").GetDouble() > 140);

        // Only the stop order is pending, so exactly one entry is expected, with the price and
        // volume it was sent with.
        var pending = Assert.Single(bridge.Ok(new { type = "get_pending_orders", accountId = "acc4" }).GetProperty("orders").EnumerateArray());
        Assert.Equal("SELL STOP", pending.GetProperty("type").GetString());
        Assert.Equal(1.02, pending.GetProperty("price").GetDouble());
        Assert.Equal(0.2, pending.GetProperty("volume").GetDouble());
    }

    [Fact]
    public void ModifyCloseAndDelete()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        var ticket = Send(bridge, "XAUUSD", "BUY", 0.05);
        // Sets both stops on the open gold position; the result echoes StopLoss, and the position
        // list then shows the new take-profit.
        var modified = bridge.Ok(new { type = "order_modify", modify = new { accountId = "acc4", ticket, symbol = "XAUUSD", sl = 2000.0, tp = 2600.0 } });
        Assert.Equal(2000, modified.GetProperty("result").GetProperty("StopLoss").GetDouble());
        var position = Assert.Single(bridge.Ok(new { type = "get_positions", accountId = "acc4" }).GetProperty("positions").EnumerateArray());
        Assert.Equal(2600, position.GetProperty("tp").GetDouble());
        // Ticket 0 names no order, so modify is refused.
        Assert.Equal("无效订单号", bridge.Error(new { type = "order_modify", modify = new { accountId = "acc4", ticket = 0, symbol = "XAUUSD", sl = 1.0 } }));

        var before = Balance(bridge);
        var closed = Close(bridge, ticket, "XAUUSD", "BUY", 0.05);
        // The new balance must equal the old one plus the reported profit rounded to cents. For
        // example, 5000 with a profit of 12.34 must read 5012.34.
        Assert.Equal(Math.Round(before + closed.GetProperty("result").GetProperty("Profit").GetDouble(), 2), Balance(bridge), 2);
        Assert.Equal("无效订单号", bridge.Error(new { type = "order_close", close = new { accountId = "acc4", ticket = 0, symbol = "XAUUSD", volume = 0.05, side = "BUY" } }));

        var limit = Send(bridge, "GBPUSD", "BUY", 0.1, "BUY LIMIT", 1.2);
        // order_delete answers with the deleted ticket. The pending list is then empty, and a
        // second delete of the same ticket fails because the order no longer exists.
        Assert.Equal(limit, bridge.Ok(new { type = "order_delete", order = new { accountId = "acc4", ticket = limit } }).GetProperty("ticket").GetInt64());
        Assert.Equal(0, bridge.Ok(new { type = "get_pending_orders", accountId = "acc4" }).GetProperty("orders").GetArrayLength());
        Assert.Equal("没有找到这笔挂单", bridge.Error(new { type = "order_delete", order = new { accountId = "acc4", ticket = limit } }));
    }

    [Fact]
    public void CloseAllWithAndWithoutASymbol()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        Send(bridge, "EURUSD", "BUY");
        Send(bridge, "EURUSD", "SELL");
        Send(bridge, "USDJPY", "BUY");
        // Filtering by EURUSD closes the buy and the sell on that symbol and leaves the USDJPY
        // position open.
        var eur = bridge.Ok(new { type = "order_close_all", accountId = "acc4", symbol = "EURUSD" });
        Assert.Equal(2, eur.GetProperty("total").GetInt32());
        Assert.Equal(2, eur.GetProperty("closed").GetInt32());
        Assert.Equal("MT4", eur.GetProperty("platform").GetString());
        // Without a symbol the one remaining position is closed, leaving none; a further call with
        // nothing open reports mode empty.
        var rest = bridge.Ok(new { type = "order_close_all", accountId = "acc4" });
        Assert.Equal(1, rest.GetProperty("closed").GetInt32());
        Assert.Equal(0, rest.GetProperty("remaining").GetInt32());
        Assert.Equal("empty", bridge.Ok(new { type = "order_close_all", accountId = "acc4" }).GetProperty("mode").GetString());
    }

    [Fact]
    public void HistoryListsClosedTradesNewestFirstThenComesFromTheStore()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        var first = Send(bridge, "EURUSD", "BUY");
        var second = Send(bridge, "USDJPY", "SELL");
        Send(bridge, "XAUUSD", "BUY", 0.02);
        Close(bridge, first, "EURUSD", "BUY");
        // The pause keeps the two close times at least a second apart, so the newest-first order
        // of the history is fixed.
        Thread.Sleep(1100);
        Close(bridge, second, "USDJPY", "SELL");

        // The first history request is fetched live. Only the two closed trades are listed, newest
        // close first, and the still-open XAUUSD trade is left out.
        var live = bridge.Ok(new { type = "get_history_orders", accountId = "acc4", days = 200 });
        Assert.False(live.GetProperty("fromCache").GetBoolean());
        Assert.True(live.GetProperty("fetchOk").GetBoolean());
        Assert.Equal(new[] { second, first }, live.GetProperty("orders").EnumerateArray().Select(o => o.GetProperty("ticket").GetInt64()));
        var sold = live.GetProperty("orders")[0];
        Assert.Equal("SELL", sold.GetProperty("type").GetString());
        // For this trade the total P&L equals its profit.
        Assert.Equal(sold.GetProperty("profit").GetDouble(), sold.GetProperty("totalPnl").GetDouble());

        // Repeating the same 200-day request is served from the store, which reports the window it
        // holds and returns the same orders in the same order.
        var stored = bridge.Ok(new { type = "get_history_orders", accountId = "acc4", days = 200 });
        Assert.True(stored.GetProperty("fromCache").GetBoolean());
        Assert.Equal(200, stored.GetProperty("storedDays").GetInt32());
        Assert.Equal(new[] { second, first }, stored.GetProperty("orders").EnumerateArray().Select(o => o.GetProperty("ticket").GetInt64()));
    }

    [Fact]
    public void CashflowTotalsTheBalanceRowAndClosedProfitThenComesFromTheSnapshot()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        var ticket = Send(bridge, "EURUSD", "SELL", 0.4);
        var profit = Close(bridge, ticket, "EURUSD", "SELL", 0.4).GetProperty("result").GetProperty("Profit").GetDouble();

        // includeCashflow adds deposit totals, closed profit and the cashflow records to the
        // account info. This first read is computed rather than taken from the SQLite snapshot.
        var account = bridge.Ok(new { type = "get_account_info", accountId = "acc4", includeCashflow = true }).GetProperty("account");
        Assert.Equal(5000, account.GetProperty("totalDeposit").GetDouble());
        Assert.Equal(profit, account.GetProperty("closedProfit").GetDouble(), 2);
        Assert.Equal(1, account.GetProperty("cashflowOrderCount").GetInt32());
        // The first deposit date matches the world's deposit date formatted as yyyy-MM-dd, and the
        // single cashflow record is that deposit.
        Assert.Equal(world.DepositDate.ToString("yyyy-MM-dd"), account.GetProperty("firstDepositDate").GetString());
        Assert.Equal("Deposit", Assert.Single(account.GetProperty("cashflowRecords").EnumerateArray()).GetProperty("comment").GetString());
        Assert.False(account.GetProperty("cashflowSqliteHit").GetBoolean());

        // A new session starts with no history in memory, so the stored snapshot answers.
        bridge.Ok(new { type = "disconnect", accountId = "acc4" });
        // Reconnecting after the disconnect gives a fresh acc4 session.
        world.ConnectMt4();
        var stored = bridge.Ok(new { type = "get_account_info", accountId = "acc4", includeCashflow = true }).GetProperty("account");
        Assert.True(stored.GetProperty("cashflowSqliteHit").GetBoolean());
        Assert.Equal(5000, stored.GetProperty("totalDeposit").GetDouble());
        Assert.Equal(profit, stored.GetProperty("closedProfit").GetDouble(), 2);
    }

    [Fact]
    public void BarsComeFromTheHistoryDownloadAndItsEvent()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        // M30 bars are 1800 seconds apart, so each consecutive pair of the 120 times differs by
        // exactly 1800, and error comes back as JSON null.
        var one = bridge.Ok(new { type = "get_rate_one", accountId = "acc4", symbol = "EURUSD", timeframe = "M30", count = 120 });
        Assert.Equal(120, one.GetProperty("barCount").GetInt32());
        var times = one.GetProperty("times").EnumerateArray().Select(t => t.GetInt64()).ToList();
        Assert.All(times.Zip(times.Skip(1)), p => Assert.Equal(1800, p.Second - p.First));
        Assert.Equal(JsonValueKind.Null, one.GetProperty("error").ValueKind);

        // A pair request returns separate A and B bar series, each holding the 80 bars requested.
        var pair = bridge.Ok(new { type = "get_rates_pair", accountId = "acc4", symbolA = "USDJPY", symbolB = "EURUSD", count = 80 });
        Assert.Equal(80, pair.GetProperty("barCountA").GetInt32());
        Assert.Equal(80, pair.GetProperty("barCountB").GetInt32());
        // A batch scans each listed symbol and keys its prices by symbol in priceMap, here 60
        // entries for XAUUSD.
        var batch = bridge.Ok(new { type = "get_rates_batch", accountId = "acc4", symbols = new[] { "EURUSD", "GBPUSD", "XAUUSD" }, count = 60 });
        Assert.Equal(3, batch.GetProperty("symbolsScanned").GetInt32());
        Assert.Equal(60, batch.GetProperty("priceMap").GetProperty("XAUUSD").GetArrayLength());

        // A chart pages back from its oldest bar, each page ending just before the previous one.
        var until = times.First();
        for (var page = 0; page < 2; page++)
        {
            // Each page of 100 bars lies strictly before until and ends one M30 step earlier. For
            // example, until 1000800 gives a last bar at 999000, and the next page starts from
            // this page's first bar.
            var before = bridge.Ok(new { type = "get_rate_before", accountId = "acc4", symbol = "EURUSD", timeframe = "M30", count = 100, untilTime = until });
            var beforeTimes = before.GetProperty("times").EnumerateArray().Select(t => t.GetInt64()).ToList();
            Assert.Equal(100, beforeTimes.Count);
            Assert.All(beforeTimes, t => Assert.True(t < until));
            Assert.Equal(until - 1800, beforeTimes.Last());
            until = beforeTimes.First();
        }
    }
}
