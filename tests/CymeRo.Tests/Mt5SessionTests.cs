/*
 * Covers MT5 sessions through the bridge: connecting by explicit access addresses or by server
 * name, refusing bad logins, reusing and dropping sessions, server time, account and symbol data,
 * quotes, pushed quotes, and switching or healing access points. Each test builds its own
 * BrokerWorld, which supplies the bridge and two access points, Primary and Secondary. Most tests
 * connect the account acc5 through world.ConnectMt5 before sending jobs. Results are read from
 * bridge.Ok and error text from bridge.Error, while pushed lines are awaited with WaitLine or
 * retried with Poll.
 */
using System.Text.Json;
using Xunit;

namespace CymeRo.Tests;

/// <summary>MT5 connect, session and market-data jobs through the MT5 stand-in.</summary>
public sealed class Mt5SessionTests
{
    [Fact]
    public void ConnectDialsTheReachableAddressOfTwo()
    {
        using var world = new BrokerWorld();
        // Pairs an address on a free port with the primary one. The connect must succeed on the
        // primary port, and its tried list holds only the primary address.
        var dead = "127.0.0.1:" + AccessPointListener.FreePort();
        var connect = world.Bridge.Ok(new { type = "connect_mt5", account = BrokerWorld.Mt5Account("acc5", dead, world.Primary.Address) });
        Assert.Equal("acc5", connect.GetProperty("accountId").GetString());
        Assert.Equal(world.Primary.Port, connect.GetProperty("port").GetInt32());
        Assert.True(connect.GetProperty("connected").GetBoolean());
        Assert.Equal(new[] { world.Primary.Address }, connect.GetProperty("tried").EnumerateArray().Select(e => e.GetString()));
        // Status lists the connected session ids, here just acc5.
        Assert.Equal(new[] { "acc5" }, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void ConnectFindsTheServerNameInServersDat()
    {
        // With serversDat set, the account gives only platform, login, password and server, so the
        // access address has to be found from the server name. The id is built as
        // MT5:server:login, and either access point may be chosen.
        using var world = new BrokerWorld(serversDat: true);
        var connect = world.Bridge.Ok(new
        {
            type = "connect_mt5",
            account = new { platform = "MT5", login = BrokerWorld.Mt5Login, password = BrokerWorld.Mt5Password, server = BrokerWorld.Mt5Server },
        });
        Assert.Equal($"MT5:{BrokerWorld.Mt5Server}:{BrokerWorld.Mt5Login}", connect.GetProperty("accountId").GetString());
        Assert.Contains(connect.GetProperty("port").GetInt32(), new[] { world.Primary.Port, world.Secondary.Port });
    }

    [Fact]
    public void ConnectRefusesWrongCredentialsBadLoginsAndUnknownServers()
    {
        using var world = new BrokerWorld();
        // The right server with a wrong password fails on every access point, and no session is
        // left behind.
        var account = new { platform = "MT5", login = BrokerWorld.Mt5Login, password = "wrong", server = BrokerWorld.Mt5Server, onlineAccess = new[] { world.Primary.Address } };
        Assert.StartsWith("MT5 登录失败：所有接入点均无法连接", world.Bridge.Error(new { type = "connect_mt5", account }));
        Assert.Equal(0, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").GetArrayLength());
        // A non-numeric login is rejected with its own message, and a server name that cannot be
        // resolved fails with another.
        Assert.Equal("MT5 login must be numeric.", world.Bridge.Error(new { type = "connect_mt5", account = new { platform = "mt5", login = "abc", password = "x", server = "s" } }));
        Assert.StartsWith("无法解析 MT5 服务器「Nowhere-Demo」", world.Bridge.Error(new { type = "connect_mt5", account = new { platform = "MT5", login = "1", password = "x", server = "Nowhere-Demo" } }));
    }

    [Fact]
    public void ConnectAgainWhileLiveReusesTheSession()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        // Connecting again while the first session is live reports endpointSource reuse and stays
        // connected.
        var again = world.ConnectMt5();
        Assert.Equal("reuse", again.GetProperty("endpointSource").GetString());
        Assert.True(again.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void DisconnectDropsOneSessionOrAll()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        // Reads still queued on the account when it disconnects get an answer too.
        var queued = new[] { "q1", "q2", "q3", "q4" };
        foreach (var id in queued)
            world.Bridge.SendRaw(JsonSerializer.Serialize(new { id, type = "get_rate_one", accountId = "acc5", symbol = "EURUSD", timeframe = "M1", count = 2000 }));
        var one = world.Bridge.Ok(new { type = "disconnect", accountId = "acc5" });
        Assert.True(one.GetProperty("disconnected").GetBoolean());
        Assert.All(queued, id => world.Bridge.Reply(id, 10000));
        // A second disconnect of the same account finds no session and reports false.
        Assert.False(world.Bridge.Ok(new { type = "disconnect", accountId = "acc5" }).GetProperty("disconnected").GetBoolean());
        world.ConnectMt5("other");
        // Disconnect without an account drops all sessions. Only other is left by now, so the
        // count is 1, and a later job on other fails as not logged in.
        var all = world.Bridge.Ok(new { type = "disconnect" });
        Assert.True(all.GetProperty("all").GetBoolean());
        Assert.Equal(1, all.GetProperty("count").GetInt32());
        Assert.Equal(0, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").GetArrayLength());
        Assert.Equal("未登录", world.Bridge.Error(new { type = "get_server_time", accountId = "other" }));
    }

    [Fact]
    public void ServerTimeRunsAtTheBooksOffset()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        // The book's serverUtcOffsetHours drives the server clock. serverTime must lie within five
        // seconds of UTC plus that offset, and the reported offset is measured against UTC+8; for
        // example, a book offset of 2 gives -6.
        var offset = world.Book.GetProperty("serverUtcOffsetHours").GetDouble();
        var time = world.Bridge.Ok(new { type = "get_server_time", accountId = "acc5" });
        var serverTime = DateTime.Parse(time.GetProperty("serverTime").GetString()!);
        Assert.InRange((serverTime - DateTime.UtcNow.AddHours(offset)).TotalSeconds, -5, 5);
        Assert.Equal(offset - 8, time.GetProperty("serverTimeOffsetHours").GetDouble(), 1);
        var status = world.Bridge.Ok(new { type = "status" });
        // Status carries both the server time and the Beijing time.
        Assert.True(status.TryGetProperty("serverTime", out _));
        Assert.True(status.TryGetProperty("beijingTime", out _));
    }

    [Fact]
    public void AccountInfoComesFromTheBook()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        // Balance, equity and free margin all read 10000 with no margin used, and the registration
        // date matches the world's deposit date. Cashflow stays unloaded when includeCashflow is
        // not asked for.
        var account = world.Bridge.Ok(new { type = "get_account_info", accountId = "acc5" }).GetProperty("account");
        Assert.Equal(10000, account.GetProperty("balance").GetDouble());
        Assert.Equal(10000, account.GetProperty("equity").GetDouble());
        Assert.Equal(0, account.GetProperty("margin").GetDouble());
        Assert.Equal(10000, account.GetProperty("marginFree").GetDouble());
        Assert.Equal(100, account.GetProperty("leverage").GetInt32());
        Assert.Equal("USD", account.GetProperty("currency").GetString());
        Assert.Equal(BrokerWorld.Mt5Login, account.GetProperty("login").GetString());
        Assert.Equal(world.DepositDate.ToString("yyyy-MM-dd"), account.GetProperty("registration").GetString());
        Assert.False(account.GetProperty("cashflowLoaded").GetBoolean());
    }

    [Fact]
    public void SymbolCatalogTradeSpecsSwapsAndVolumes()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var list = bridge.Ok(new { type = "list_symbols", accountId = "acc5" });
        Assert.True(list.GetProperty("fromAccount").GetBoolean());
        // The symbol list comes from the account and holds the four catalog symbols in this order.
        Assert.Equal(new[] { "EURUSD", "GBPUSD", "USDJPY", "XAUUSD" }, list.GetProperty("symbols").EnumerateArray().Select(e => e.GetString()));

        var eurusd = bridge.Ok(new { type = "get_symbol_trade", accountId = "acc5", symbol = "EURUSD" });
        Assert.Equal("EURUSD", eurusd.GetProperty("symbol").GetString());
        Assert.Equal(1, eurusd.GetProperty("tick_value").GetDouble());
        Assert.Equal(0.00001, eurusd.GetProperty("tick_size").GetDouble(), 10);
        // One lot of EURUSD is worth 10, which matches ten 0.00001 ticks of value 1 for a 0.0001
        // move; the source is labeled forex_pip. Gold comes out at 100 per lot.
        Assert.Equal(10, eurusd.GetProperty("dollar_per_lot").GetDouble());
        Assert.Equal("forex_pip", eurusd.GetProperty("dpl_source").GetString());
        var gold = bridge.Ok(new { type = "get_symbol_trade", accountId = "acc5", symbol = "XAUUSD" });
        Assert.Equal(100, gold.GetProperty("dollar_per_lot").GetDouble());
        // An unknown symbol has no trade spec, and a blank symbol is rejected with its own
        // message.
        Assert.Equal("trade spec unavailable for NOPE", bridge.Error(new { type = "get_symbol_trade", accountId = "acc5", symbol = "NOPE" }));
        Assert.Equal("symbol is required.", bridge.Error(new { type = "get_symbol_trade", accountId = "acc5", symbol = " " }));

        // Without a symbols list the swaps of all four symbols are returned; a list narrows the
        // result, here to XAUUSD alone.
        var swaps = bridge.Ok(new { type = "get_symbol_swaps", accountId = "acc5" });
        Assert.Equal(4, swaps.GetProperty("count").GetInt32());
        var eurSwap = swaps.GetProperty("symbols").EnumerateArray().Single(s => s.GetProperty("symbol").GetString() == "EURUSD");
        Assert.Equal(-6.2, eurSwap.GetProperty("swapLong").GetDouble());
        Assert.Equal(1.4, eurSwap.GetProperty("swapShort").GetDouble());
        Assert.Equal(5, eurSwap.GetProperty("digits").GetInt32());
        Assert.Equal(1, bridge.Ok(new { type = "get_symbol_swaps", accountId = "acc5", symbols = new[] { "XAUUSD" } }).GetProperty("count").GetInt32());

        // Dollar-neutral sizing gives 1.5 lots of USDJPY against 1 lot of EURUSD. With beta 2.0
        // the expected GBPUSD volume is 0.5 × 2.0 = 1.0, and a zero volumeA is refused.
        var volume = bridge.Ok(new { type = "calc_volume", accountId = "acc5", symbolA = "EURUSD", symbolB = "USDJPY", volumeA = 1.0 });
        Assert.True(volume.GetProperty("dollar_neutral").GetBoolean());
        Assert.Equal(1.5, volume.GetProperty("volume_b").GetDouble(), 2);
        Assert.Equal("USDJPY", volume.GetProperty("resolved_symbol_b").GetString());
        var hedged = bridge.Ok(new { type = "calc_volume", accountId = "acc5", symbolA = "EURUSD", symbolB = "GBPUSD", volumeA = 0.5, beta = 2.0 });
        Assert.Equal(1.0, hedged.GetProperty("volume_b").GetDouble(), 2);
        Assert.Equal("volumeA must be positive.", bridge.Error(new { type = "calc_volume", accountId = "acc5", symbolA = "EURUSD", symbolB = "USDJPY", volumeA = 0 }));
    }

    [Fact]
    public void QuotesSingleBatchAndPair()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        var quote = bridge.Ok(new { type = "get_symbol_quote", accountId = "acc5", symbol = "EURUSD" });
        var bid = quote.GetProperty("bid").GetDouble();
        var ask = quote.GetProperty("ask").GetDouble();
        // The EURUSD spread sits near 0.00012, and mid is the average of bid and ask, checked to
        // six places.
        Assert.InRange(ask - bid, 0.00011, 0.00013);
        Assert.InRange(bid, 1.08, 1.09);
        Assert.Equal((bid + ask) / 2, quote.GetProperty("mid").GetDouble(), 6);
        Assert.Equal("quote unavailable for NOPE", bridge.Error(new { type = "get_symbol_quote", accountId = "acc5", symbol = "NOPE" }));

        // The batch drops the unknown NOPE and keeps the rest in request order, each under its
        // resolved name; an empty list is an error.
        var quotes = bridge.Ok(new { type = "get_symbol_quotes", accountId = "acc5", symbols = new[] { "EURUSD", "NOPE", "XAUUSD" } });
        Assert.Equal(new[] { "EURUSD", "XAUUSD" }, quotes.GetProperty("quotes").EnumerateArray().Select(q => q.GetProperty("resolved").GetString()));
        Assert.Equal("symbols is required.", bridge.Error(new { type = "get_symbol_quotes", accountId = "acc5", symbols = Array.Empty<string>() }));

        var pair = bridge.Ok(new { type = "get_pair_quotes", accountId = "acc5", symbolA = "EURUSD", symbolB = "USDJPY" });
        // The USDJPY mid lies near 150 and the A side's ask exceeds its bid, while an empty
        // symbolB fails.
        Assert.InRange(pair.GetProperty("midB").GetDouble(), 149, 151.5);
        Assert.True(pair.GetProperty("askA").GetDouble() > pair.GetProperty("bidA").GetDouble());
        Assert.Equal("symbolA and symbolB are required.", bridge.Error(new { type = "get_pair_quotes", accountId = "acc5", symbolA = "EURUSD", symbolB = "" }));
    }

    [Fact]
    public void PushQuotesFlowForSubscribedSymbolsUntilUnsubscribed()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        var bridge = world.Bridge;
        bridge.Ok(new { type = "push_sub", accountId = "acc5", symbols = new[] { "EURUSD", "XAUUSD" } });
        // A line counts as a push for the given symbol when its type is push_quote and its symbol
        // matches.
        bool IsPush(JsonElement e, string symbol) => e.TryGetProperty("type", out var t) && t.GetString() == "push_quote"
            && e.GetProperty("symbol").GetString() == symbol;
        // Quotes for both subscribed symbols must arrive as pushes tagged with the account, each
        // with ask above bid.
        var gold = bridge.WaitLine(e => IsPush(e, "XAUUSD"), 10000);
        Assert.NotNull(gold);
        Assert.Equal("acc5", gold.Value.GetProperty("accountId").GetString());
        Assert.True(gold.Value.GetProperty("ask").GetDouble() > gold.Value.GetProperty("bid").GetDouble());
        Assert.NotNull(bridge.WaitLine(e => IsPush(e, "EURUSD"), 10000));

        bridge.Ok(new { type = "push_unsub", accountId = "acc5" });
        // The pause lets pushes sent before the unsubscribe arrive ahead of the mark. Only lines
        // after the mark are then checked, and none may appear within 2.5 seconds.
        Thread.Sleep(800);
        var mark = bridge.LineCount;
        Assert.Null(bridge.WaitLine(e => IsPush(e, "EURUSD") || IsPush(e, "XAUUSD"), 2500, mark));
    }

    [Fact]
    public void PingScanAndSwitchAccessPoints()
    {
        using var world = new BrokerWorld();
        world.Bridge.Ok(new { type = "connect_mt5", account = BrokerWorld.Mt5Account("acc5", world.Primary.Address, world.Secondary.Address) });
        var bridge = world.Bridge;
        // Ping measures over TCP and must report between 0 and 2000 ms.
        var ping = bridge.Ok(new { type = "ping", accountId = "acc5" });
        Assert.Equal("tcp", ping.GetProperty("source").GetString());
        Assert.InRange(ping.GetProperty("pingMs").GetInt32(), 0, 2000);
        Assert.Equal("MT5", ping.GetProperty("platform").GetString());

        // Scanning both access points yields one row each with a non-negative ping, and exactly
        // one row is marked current.
        var scan = bridge.Ok(new { type = "access_scan", accountId = "acc5" });
        var rows = scan.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal(2, rows.Count);
        Assert.Single(rows, r => r.GetProperty("current").GetBoolean());
        Assert.All(rows, r => Assert.True(r.GetProperty("pingMs").GetInt32() >= 0));
        var current = scan.GetProperty("current").GetString();
        var other = rows.Single(r => !r.GetProperty("current").GetBoolean());

        // Switching to the non-current row's port makes it the current access point, and a quote
        // still succeeds over it afterwards.
        var switched = bridge.Ok(new { type = "access_switch", accountId = "acc5", host = "127.0.0.1", port = other.GetProperty("port").GetInt32() });
        Assert.Equal(other.GetProperty("access").GetString(), switched.GetProperty("access").GetString());
        Assert.Equal(other.GetProperty("access").GetString(), bridge.Ok(new { type = "access_scan", accountId = "acc5" }).GetProperty("current").GetString());
        Assert.NotEqual(current, other.GetProperty("access").GetString());
        bridge.Ok(new { type = "get_symbol_quote", accountId = "acc5", symbol = "EURUSD" });

        // Port 0 is refused as no access point chosen, and an unknown account is reported as not
        // logged in.
        Assert.Equal("请选择接入点", bridge.Error(new { type = "access_switch", accountId = "acc5", host = "127.0.0.1", port = 0 }));
        Assert.Equal("未登录", bridge.Error(new { type = "access_scan", accountId = "nobody" }));
    }

    [Fact]
    public void SessionHealsOntoTheOtherAddressWhenItsAccessPointGoesAway()
    {
        using var world = new BrokerWorld();
        var bridge = world.Bridge;
        var connect = bridge.Ok(new { type = "connect_mt5", account = BrokerWorld.Mt5Account("acc5", world.Primary.Address, world.Secondary.Address) });
        // Whichever access point the session landed on is the one taken away, and the other is
        // expected to take over.
        var (lost, kept) = connect.GetProperty("port").GetInt32() == world.Primary.Port
            ? (world.Primary, world.Secondary)
            : (world.Secondary, world.Primary);
        lost.Dispose();

        // Poll repeats the scan for up to 40 seconds until the current access is the surviving
        // address. The session must then still be listed and serve a quote with a positive bid.
        var scan = bridge.Poll(new { type = "access_scan", accountId = "acc5" },
            r => r.GetProperty("ok").GetBoolean() && r.GetProperty("data").GetProperty("current").GetString() == kept.Address, 40000);
        Assert.Equal(kept.Address, scan.GetProperty("data").GetProperty("current").GetString());
        Assert.Contains("acc5", bridge.Ok(new { type = "status" }).GetProperty("sessions").EnumerateArray().Select(e => e.GetString()));
        Assert.True(bridge.Ok(new { type = "get_symbol_quote", accountId = "acc5", symbol = "EURUSD" }).GetProperty("bid").GetDouble() > 0);
    }
}
