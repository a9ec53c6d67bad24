/*
 * Stand-in for the broker's MT5 client library: the members the bridge reaches, doing the work
 * against the stand-in broker (stubs/Shared) — a TCP link to the access point, the book's accounts
 * and symbols, prices that move with time, and a ledger of orders, history and deals.
 */
using System.Collections;
using System.Text.Json;
using BrokerStandIn;

namespace mtapi.mt5;

/// <summary>
/// Each member hands its work to the inherited Terminal. Symbol lookups go through Catalog and
/// Symbol, and orders, history and deals go through Trading, so all of them throw until Connect has
/// brought the link up. OrderClientSafe reaches the same ledger through the client it wraps.
/// OrderSend, OrderClose and OrderModify pass only some of their arguments to the ledger:
/// deviation, fill policy, expiration, placed type and close-by ticket go unused, and OrderClose
/// drops its volume, so a close always closes the whole position. DownloadOrderHistory keeps kinds
/// 0 to 5, which drops balance rows, and DownloadQuoteHistoryMonth takes timeframe as minutes per
/// bar.
/// </summary>
public enum OrderType { Buy, Sell, BuyLimit, SellLimit, BuyStop, SellStop }

public enum FillPolicy { Any }

public enum TradeType { Transfer }

public enum PlacedType { Manually }

public enum ExpirationType { GTC }

/// <summary>When a pending order expires; GTC keeps it until it is cancelled.</summary>
public class Expiration
{
    public ExpirationType Type { get; set; }
}

public class MT5API : Terminal
{
    public MT5API(ulong login, string password, string host, int port)
        : base((long)login, password, host, port, "MT5") => User = login;

    public ulong User { get; }
    public DateTime AccountRegistration => Trading.Account.DepositDate;

    public SymbolCollection Symbols => new(Catalog.Select(s => new SymbolInfo(s)).ToList());

    public Order[] GetOpenedOrders() => Trading.Open().Select(Order.From).ToArray();

    public Order? GetOpenedOrder(long ticket) => Trading.Find(ticket) is { } o ? Order.From(o) : null;

    public Order OrderSend(string symbol, double volume, double price, OrderType type, double sl, double tp, ulong deviation,
        string comment, long magic, FillPolicy fillPolicy, TradeType tradeType, double stopLimitPrice,
        Expiration? expiration, long closeByTicket, PlacedType placedType)
        => Order.From(Trading.Place(symbol, (int)type, volume, price, sl, tp, comment, magic));

    public Order OrderClose(long ticket, string symbol, double price, double volume, OrderType type, ulong deviation,
        FillPolicy fillPolicy, long expertId, string comment, long closeByTicket, PlacedType placedType)
        => Order.From(Trading.Close(ticket, price));

    public Order OrderModify(long ticket, string symbol, double volume, double price, OrderType type, double sl, double tp,
        long magic, double stopLimitPrice, Expiration? expiration, string comment)
        => Order.From(Trading.Modify(ticket, sl, tp, price));

    /// <summary>Closed trades whose close time lies in [from, to].</summary>
    public Order[] DownloadOrderHistory(DateTime from, DateTime to)
        => Trading.History(from, to).Where(o => o.Kind <= 5).Select(Order.From).ToArray();

    public DealInfo[] GetDeals() => Trading.Deals().Select(DealInfo.From).ToArray();

    /// <summary>Bars from the first of the month through the end of the given day, oldest first.</summary>
    public Bar[] DownloadQuoteHistoryMonth(string symbol, int year, int month, int day, int timeframe)
    {
        var s = Symbol(symbol);
        if (s == null) return Array.Empty<Bar>();
        var from = new DateTime(year, month, 1);
        var to = new DateTime(year, month, day).AddDays(1).AddTicks(-1);
        return Market.Bars(s, timeframe, from, to).Select(Bar.From).ToArray();
    }

    /// <summary>
    /// Reads the stand-in's own plain server list (a JSON array of {name, access[]}, as in the
    /// book), not a terminal's binary file.
    /// </summary>
    public static ServerRecord[] LoadServersDat(string path)
    {
        var servers = JsonSerializer.Deserialize<List<BookServer>>(File.ReadAllText(path), Book.Json) ?? new();
        return servers.Select(s => new ServerRecord
        {
            ServerInfo = new ServerInfo { ServerName = s.Name },
            Accesses = new[] { new AccessGroup { Addresses = s.Access.Select(a => new AccessAddress { Address = a }).ToArray() } },
        }).ToArray();
    }
}

/// <summary>Cancels pending orders of a connected client.</summary>
public class OrderClientSafe
{
    private readonly MT5API _api;

    public OrderClientSafe(MT5API api) => _api = api;

    public void OrderDelete(long ticket, OrderType type, string symbol, double volume, double price) => _api.Trading.Delete(ticket);
}

public class SymbolCollection : IEnumerable<SymbolInfo>
{
    private readonly List<SymbolInfo> _items;

    internal SymbolCollection(List<SymbolInfo> items) => _items = items;

    public string[] Names => _items.Select(s => s.Name).ToArray();

    public SymbolInfo? GetInfo(string symbol)
        => _items.FirstOrDefault(s => string.Equals(s.Name, symbol?.Trim(), StringComparison.OrdinalIgnoreCase));

    public IEnumerator<SymbolInfo> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}




public class Order
{
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public OrderType OrderType { get; set; }
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public double Profit { get; set; }
    public double Commission { get; set; }
    public double Swap { get; set; }
    public string Comment { get; set; } = "";
    public long ExpertId { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }
    public DateTime Expiration { get; set; }

    internal static Order From(TradeRecord o) => new()
    {
        Ticket = o.Ticket, Symbol = o.Symbol, OrderType = (OrderType)o.Kind, Lots = o.Lots, OpenPrice = o.OpenPrice,
        ClosePrice = o.ClosePrice, StopLoss = o.StopLoss, TakeProfit = o.TakeProfit, Profit = o.Profit,
        Comment = o.Comment, ExpertId = o.Magic, OpenTime = o.OpenTime, CloseTime = o.CloseTime,
    };
}

public class DealInfo
{
    public long Deal { get; set; }
    public long Order { get; set; }
    public long PositionId { get; set; }
    public string Symbol { get; set; } = "";
    public int Action { get; set; }
    public int Entry { get; set; }
    public double Volume { get; set; }
    public double Price { get; set; }
    public double Profit { get; set; }
    public double Commission { get; set; }
    public double Swap { get; set; }
    public DateTime Time { get; set; }
    public string Comment { get; set; } = "";

    internal static DealInfo From(DealRecord d) => new()
    {
        Deal = d.Deal, Order = d.Order, PositionId = d.PositionId, Symbol = d.Symbol, Action = d.Action, Entry = d.Entry,
        Volume = d.Volume, Price = d.Price, Profit = d.Profit, Time = d.Time, Comment = d.Comment,
    };
}

public class ServerRecord
{
    public ServerInfo ServerInfo { get; set; } = new();
    public AccessGroup[] Accesses { get; set; } = Array.Empty<AccessGroup>();
}

public class ServerInfo
{
    public string ServerName { get; set; } = "";
}

public class AccessGroup
{
    public AccessAddress[] Addresses { get; set; } = Array.Empty<AccessAddress>();
}

public class AccessAddress
{
    public string Address { get; set; } = "";
}
