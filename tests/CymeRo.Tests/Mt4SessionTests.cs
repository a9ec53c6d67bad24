/*
 * Checks the bridge's MT4 behaviour end to end. Each test builds its own BrokerWorld, so every
 * test gets a fresh process, book and pair of listeners that are all disposed by using. Most tests
 * connect the book's MT4 account as acc4 by host and port. They then send one request type at a
 * time and assert on the data or error text of the reply. The expected numbers and names are those
 * of the shipped broker book.
 */
using System.Text.Json;
using Xunit;

namespace CymeRo.Tests;

/// <summary>MT4 connect, session and market-data jobs through the MT4 stand-in.</summary>
public sealed class Mt4SessionTests
{
    [Fact]
    public void ConnectByHostAndPortRacesTheReachableAddresses()
    {
        using var world = new BrokerWorld();
        var connect = world.ConnectMt4();
        Assert.Equal("MT4", connect.GetProperty("platform").GetString());
        // Only the primary address is sent, yet either listener may win, because the bridge races
        // every reachable address of the server.
        Assert.Contains(connect.GetProperty("port").GetInt32(), new[] { world.Primary.Port, world.Secondary.Port });
        Assert.Equal("race", connect.GetProperty("endpointSource").GetString());
        Assert.Contains(world.Primary.Address + " (host-field, race)", connect.GetProperty("tried").EnumerateArray().Select(t => t.GetString()));
        // The status sessions list holds account ids, so exactly one session is left after the
        // connect.
        Assert.Equal(new[] { "acc4" }, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void ConnectByServerNameAloneFindsItThroughTheBrokerSearch()
    {
        using var world = new BrokerWorld();
        // No host, port or accountId is sent, and the platform is given in lower case.
        var connect = world.Bridge.Ok(new
        {
            type = "connect_mt5",
            account = new { platform = "mt4", login = BrokerWorld.Mt4Login, password = BrokerWorld.Mt4Password, server = BrokerWorld.Mt4Server },
        });
        // Without an accountId, the id is built as platform, server and login joined by colons.
        Assert.Equal($"MT4:{BrokerWorld.Mt4Server}:{BrokerWorld.Mt4Login}", connect.GetProperty("accountId").GetString());
        Assert.Contains(connect.GetProperty("port").GetInt32(), new[] { world.Primary.Port, world.Secondary.Port });
        // Every tried entry must name the broker search for the server, since no host field was
        // supplied.
        Assert.All(connect.GetProperty("tried").EnumerateArray(), t => Assert.Contains("broker-search:" + BrokerWorld.Mt4Server, t.GetString()));
    }

    [Fact]
    public void ConnectRefusesWrongPasswordsAndLettersForLogins()
    {
        using var world = new BrokerWorld();
        var wrong = world.Bridge.Error(new
        {
            type = "connect_mt5",
            account = new { platform = "MT4", login = BrokerWorld.Mt4Login, password = "wrong", server = BrokerWorld.Mt4Server, host = "127.0.0.1", port = world.Primary.Port },
        });
        // A wrong password yields the MT4 login-failure text with the protocol-failure part.
        Assert.StartsWith("MT4 登录失败：", wrong);
        Assert.Contains("协议失败 有", wrong);
        // The failed login leaves no session behind.
        Assert.Equal(0, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").GetArrayLength());
        // A non-numeric login is rejected with this English message.
        Assert.Equal("MT4 login must be numeric.", world.Bridge.Error(new { type = "connect_mt5", account = new { platform = "MT4", login = "abc", password = "x", server = BrokerWorld.Mt4Server } }));
    }

    [Fact]
    public void OnlyTheLastConnectedAccountStays()
    {
        using var world = new BrokerWorld();
        world.ConnectMt5();
        // Connecting MT4 after MT5 replaces the MT5 session instead of adding a second one.
        world.ConnectMt4();
        Assert.Equal(new[] { "acc4" }, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").EnumerateArray().Select(e => e.GetString()));
        // Requests for the dropped account get the not-logged-in error.
        Assert.Equal("未登录", world.Bridge.Error(new { type = "get_positions", accountId = "acc5" }));
    }

    [Fact]
    public void ServerTimeStatusAndDisconnect()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var offset = world.Book.GetProperty("serverUtcOffsetHours").GetDouble();
        var time = world.Bridge.Ok(new { type = "get_server_time", accountId = "acc4" });
        Assert.InRange((DateTime.Parse(time.GetProperty("serverTime").GetString()!) - DateTime.UtcNow.AddHours(offset)).TotalSeconds, -5, 5);
        Assert.True(world.Bridge.Ok(new { type = "status" }).TryGetProperty("serverTime", out _));
        Assert.True(world.Bridge.Ok(new { type = "disconnect", accountId = "acc4" }).GetProperty("disconnected").GetBoolean());
        // Disconnect reports true and leaves the status session list empty.
        Assert.Equal(0, world.Bridge.Ok(new { type = "status" }).GetProperty("sessions").GetArrayLength());
    }

    [Fact]
    public void AccountInfoReadsTheCurrencyNotAName()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var account = world.Bridge.Ok(new { type = "get_account_info", accountId = "acc4" }).GetProperty("account");
        // Currency must be the account's code USD. Balance and equity both equal the 5000 deposit
        // because no position is open.
        Assert.Equal("USD", account.GetProperty("currency").GetString());
        Assert.Equal(5000, account.GetProperty("balance").GetDouble());
        Assert.Equal(5000, account.GetProperty("equity").GetDouble());
        Assert.Equal(200, account.GetProperty("leverage").GetInt32());
        Assert.Equal(BrokerWorld.Mt4Login, account.GetProperty("login").GetString());
    }

    [Fact]
    public void SymbolCatalogTradeSpecsSwapsAndVolumes()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        // The catalog comes back in this order.
        Assert.Equal(new[] { "EURUSD", "GBPUSD", "USDJPY", "XAUUSD" },
            bridge.Ok(new { type = "list_symbols", accountId = "acc4" }).GetProperty("symbols").EnumerateArray().Select(e => e.GetString()));
        // The lower-case name resolves to the book's USDJPY.
        var jpy = bridge.Ok(new { type = "get_symbol_trade", accountId = "acc4", symbol = "usdjpy" });
        Assert.Equal("USDJPY", jpy.GetProperty("symbol").GetString());
        Assert.Equal(0.666, jpy.GetProperty("tick_value").GetDouble());
        // Compared to four decimal places.
        Assert.Equal(6.66, jpy.GetProperty("dollar_per_lot").GetDouble(), 4);
        var swaps = bridge.Ok(new { type = "get_symbol_swaps", accountId = "acc4" });
        Assert.Equal(4, swaps.GetProperty("count").GetInt32());
        var gold = swaps.GetProperty("symbols").EnumerateArray().Single(s => s.GetProperty("symbol").GetString() == "XAUUSD");
        Assert.Equal(-38.5, gold.GetProperty("swapLong").GetDouble());
        // swapRollover3Days is an int in SymbolInfo but is read here as a number.
        Assert.Equal(5, gold.GetProperty("swapRollover3Days").GetDouble());
        var volume = bridge.Ok(new { type = "calc_volume", accountId = "acc4", symbolA = "EURUSD", symbolB = "USDJPY", volumeA = 1.0 });
        // One lot of EURUSD must give 1.5 lots of USDJPY, to two decimal places.
        Assert.Equal(1.5, volume.GetProperty("volume_b").GetDouble(), 2);
    }

    [Fact]
    public void QuotesSingleBatchAndPair()
    {
        using var world = new BrokerWorld();
        world.ConnectMt4();
        var bridge = world.Bridge;
        var quote = bridge.Ok(new { type = "get_symbol_quote", accountId = "acc4", symbol = "XAUUSD" });
        // Bid and ask sit half a spread each side of the same mid and are each rounded to the
        // symbol's digits. Their difference is therefore the book spread for XAUUSD, checked to
        // two places.
        Assert.Equal(0.3, quote.GetProperty("ask").GetDouble() - quote.GetProperty("bid").GetDouble(), 2);
        // GetQuote returns null for a name the book lacks, and the bridge turns that into this
        // error.
        Assert.Equal("quote unavailable for NOPE", bridge.Error(new { type = "get_symbol_quote", accountId = "acc4", symbol = "NOPE" }));
        var quotes = bridge.Ok(new { type = "get_symbol_quotes", accountId = "acc4", symbols = new[] { "EURUSD", "NOPE", "USDJPY" } });
        // The unknown name is dropped from the batch, and the others keep their request order.
        Assert.Equal(new[] { "EURUSD", "USDJPY" }, quotes.GetProperty("quotes").EnumerateArray().Select(q => q.GetProperty("resolved").GetString()));
        var pair = bridge.Ok(new { type = "get_pair_quotes", accountId = "acc4", symbolA = "GBPUSD", symbolB = "EURUSD" });
        // Market.Mid stays within 0.31% (0.002 + 0.0008 + 0.0003) of the base price. This range
        // therefore holds for a GBPUSD base price between about 1.254 and 1.286.
        Assert.InRange(pair.GetProperty("midA").GetDouble(), 1.25, 1.29);
    }

    [Fact]
    public void PingScanAndSwitchAccessPoints()
    {
        using var world = new BrokerWorld();
        var connected = "127.0.0.1:" + world.ConnectMt4().GetProperty("port").GetInt32();
        // other is whichever listener the race did not pick.
        var other = connected == world.Primary.Address ? world.Secondary : world.Primary;
        var bridge = world.Bridge;
        var ping = bridge.Ok(new { type = "ping", accountId = "acc4" });
        Assert.Equal("tcp", ping.GetProperty("source").GetString());
        Assert.Equal("MT4", ping.GetProperty("platform").GetString());
        Assert.True(ping.GetProperty("pingMs").GetInt32() >= 0);

        var scan = bridge.Ok(new { type = "access_scan", accountId = "acc4" });
        Assert.Equal(connected, scan.GetProperty("current").GetString());
        var rows = scan.GetProperty("rows").EnumerateArray().ToList();
        // The scan must list the unused access point with a measured ping.
        Assert.True(rows.Single(r => r.GetProperty("access").GetString() == other.Address).GetProperty("pingMs").GetInt32() >= 0);

        bridge.Ok(new { type = "access_switch", accountId = "acc4", host = "127.0.0.1", port = other.Port });
        Assert.Equal(other.Address, bridge.Ok(new { type = "access_scan", accountId = "acc4" }).GetProperty("current").GetString());
        // After the switch, quotes still come through on the new link.
        Assert.True(bridge.Ok(new { type = "get_symbol_quote", accountId = "acc4", symbol = "EURUSD" }).GetProperty("bid").GetDouble() > 0);
        // FreePort gives a port with nothing listening, so the switch cannot connect and returns
        // this error.
        Assert.Equal("这条线路没有连上", bridge.Error(new { type = "access_switch", accountId = "acc4", host = "127.0.0.1", port = AccessPointListener.FreePort() }));
    }
}
