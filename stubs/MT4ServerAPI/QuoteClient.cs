/*
 * Stand-in for the broker's MT4 client library: the members the bridge reaches, doing the work
 * against the stand-in broker (stubs/Shared) — a TCP link to the access point, the book's accounts
 * and symbols, prices that move with time, a ledger of orders and history, and a broker search
 * over the book's server names.
 */
using BrokerStandIn;

namespace TradingAPI.MT4Server;

public enum Op { Buy, Sell, BuyLimit, SellLimit, BuyStop, SellStop, Balance, Credit }

public enum Timeframe { M1 = 1, M5 = 5, M15 = 15, M30 = 30, H1 = 60, H4 = 240, D1 = 1440, W1 = 10080, MN1 = 43200 }

public enum OrderSort { OpenTime, CloseTime }

public delegate void QuoteHistoryEventHandler(object sender, QuoteHistoryEventArgs args);

public class QuoteHistoryEventArgs : EventArgs
{
    public Bar[] Bars { get; set; } = Array.Empty<Bar>();
}

public class QuoteClient : Terminal
{
    public QuoteClient(int login, string password, string host, int port)
        : base(login, password, host, port, "MT4") => User = login;

    public int User { get; }

    /// <summary>Raised with bars as history arrives, and with a one-bar batch dated 1970-01-01 when it ends.</summary>
    public event QuoteHistoryEventHandler? OnQuoteHistory;

    public string[] Symbols => Catalog.Select(s => s.Name).ToArray();

    public SymbolInfo? GetSymbolInfo(string symbol) => Symbol(symbol) is { } s ? new SymbolInfo(s) : null;

    public Order[] GetOpenedOrders() => Trading.Open().Select(Order.From).ToArray();

    /// <summary>Closed trades and balance rows closed in [from, to], sorted by the chosen time.</summary>
    public Order[] DownloadOrderHistory(DateTime from, DateTime to, OrderSort sort, bool newestFirst)
    {
        var rows = Trading.History(from, to).Select(Order.From);
        Func<Order, DateTime> key = sort == OrderSort.CloseTime ? o => o.CloseTime : o => o.OpenTime;
        return (newestFirst ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToArray();
    }

    /// <summary>
    /// Bars from `from` onward, count of them at most (all up to now when count is 0). The end of
    /// the download is announced through OnQuoteHistory before the bars are returned.
    /// </summary>
    public Bar[] DownloadQuoteHistory(string symbol, Timeframe timeframe, DateTime from, int count)
    {
        var bars = History(symbol, timeframe, from, count);
        Raise(EndMarker);
        return bars;
    }

    /// <summary>Delivers the bars through OnQuoteHistory, then the end marker.</summary>
    public void RequestQuoteHistory(string symbol, Timeframe timeframe, DateTime from, short count)
    {
        var bars = History(symbol, timeframe, from, count);
        if (bars.Length > 0) Raise(bars);
        Raise(EndMarker);
    }

    private static Bar[] EndMarker => new[] { new Bar { Time = new DateTime(1970, 1, 1) } };

    private Bar[] History(string symbol, Timeframe timeframe, DateTime from, int count)
    {
        var s = Symbol(symbol);
        if (s == null) return Array.Empty<Bar>();
        var bars = Market.Bars(s, (int)timeframe, from, DateTime.MaxValue);
        return (count > 0 ? bars.Take(count) : bars).Select(Bar.From).ToArray();
    }

    private void Raise(Bar[] bars) => OnQuoteHistory?.Invoke(this, new QuoteHistoryEventArgs { Bars = bars });
}

/// <summary>Trades for one connected quote client.</summary>
public class OrderClient
{
    private readonly QuoteClient _client;

    public OrderClient(QuoteClient client) => _client = client;

    public Order OrderSend(string symbol, Op op, double volume, double price, int slippage, double stoploss, double takeprofit, string comment, int magic)
        => Order.From(_client.Trading.Place(symbol, (int)op, volume, price, stoploss, takeprofit, comment, magic));

    public Order OrderClose(string symbol, int ticket, double lots, double price, int slippage)
        => Order.From(_client.Trading.Close(ticket, price));

    public Order OrderModify(int ticket, string symbol, Op op, double volume, double price, double stoploss, double takeprofit, DateTime expiration)
        => Order.From(_client.Trading.Modify(ticket, stoploss, takeprofit, price));

    public void OrderDelete(int ticket, Op op, string symbol, double volume, double price) => _client.Trading.Delete(ticket);
}

/// <summary>The broker search: servers of the book whose name holds the term, with their access addresses.</summary>
public static class Broker
{
    public static BrokerServer[] Search(string term)
    {
        var want = Letters(term);
        return Book.Current.Servers
            .Where(s => want.Length > 0 && Letters(s.Name).Contains(want, StringComparison.Ordinal))
            .Select(s => new BrokerServer { Name = s.Name, Access = s.Access.ToArray() })
            .ToArray();
    }

    private static string Letters(string? text) => new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}

public class BrokerServer
{
    public string Name { get; set; } = "";
    public string[] Access { get; set; } = Array.Empty<string>();
}




public class Order
{
    public int Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public Op Type { get; set; }
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public double Profit { get; set; }
    public double Commission { get; set; }
    public double Swap { get; set; }
    public string Comment { get; set; } = "";
    public int MagicNumber { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }
    public DateTime Expiration { get; set; }

    internal static Order From(TradeRecord o) => new()
    {
        Ticket = (int)o.Ticket, Symbol = o.Symbol, Type = (Op)o.Kind, Lots = o.Lots, OpenPrice = o.OpenPrice,
        ClosePrice = o.ClosePrice, StopLoss = o.StopLoss, TakeProfit = o.TakeProfit, Profit = o.Profit,
        Comment = o.Comment, MagicNumber = (int)o.Magic, OpenTime = o.OpenTime, CloseTime = o.CloseTime,
    };
}
