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

public class QuoteClient
{
    private readonly string _password;
    private readonly AccessPoint _link = new();
    private Ledger? _ledger;

    public QuoteClient(int login, string password, string host, int port)
    {
        User = login;
        _password = password;
        Host = host;
        Port = port;
    }

    public int User { get; }
    public string Host { get; }
    public int Port { get; }
    public int ConnectTimeout { get; set; } = 30000;
    public bool Connected => _link.Connected;
    public DateTime ServerTime => Book.Current.ServerNow;

    /// <summary>Raised with bars as history arrives, and with a one-bar batch dated 1970-01-01 when it ends.</summary>
    public event QuoteHistoryEventHandler? OnQuoteHistory;

    /// <summary>Dials the access point, then logs in with the book's credentials; either failure throws.</summary>
    public void Connect()
    {
        _link.Open(Host, Port, ConnectTimeout);
        try
        {
            _ledger = Ledger.For(Book.Current.Authenticate("MT4", User, _password));
            _link.Up();
        }
        catch
        {
            _link.Close();
            throw;
        }
    }

    public void Disconnect() => _link.Close();

    internal Ledger Trading
    {
        get
        {
            _link.Require();
            return _ledger!;
        }
    }

    public double AccountBalance => Trading.Balance;
    public double AccountEquity => Trading.Equity;
    public double AccountProfit => Trading.Floating;
    public double AccountMargin => Trading.Margin;
    public double AccountFreeMargin => Trading.FreeMargin;
    public int AccountLeverage => Trading.Account.Leverage;
    public string AccountCurrency => Trading.Account.Currency;

    public string[] Symbols
    {
        get
        {
            _link.Require();
            return Book.Current.Symbols.Select(s => s.Name).ToArray();
        }
    }

    public void Subscribe(string symbol) => _link.Require();

    /// <summary>The current bid and ask; null for a name the book lacks.</summary>
    public Quote? GetQuote(string symbol)
    {
        _link.Require();
        var s = Book.Current.Symbol(symbol);
        var now = DateTime.UtcNow;
        return s == null ? null : new Quote { Bid = Market.Bid(s, now), Ask = Market.Ask(s, now), Time = ServerTime };
    }

    public SymbolInfo? GetSymbolInfo(string symbol)
    {
        _link.Require();
        return Book.Current.Symbol(symbol) is { } s ? new SymbolInfo(s) : null;
    }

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
        Raise(Bar.EndMarker);
        return bars;
    }

    /// <summary>Delivers the bars through OnQuoteHistory, then the end marker.</summary>
    public void RequestQuoteHistory(string symbol, Timeframe timeframe, DateTime from, short count)
    {
        var bars = History(symbol, timeframe, from, count);
        if (bars.Length > 0) Raise(bars);
        Raise(Bar.EndMarker);
    }

    private Bar[] History(string symbol, Timeframe timeframe, DateTime from, int count)
    {
        _link.Require();
        var s = Book.Current.Symbol(symbol);
        if (s == null) return Array.Empty<Bar>();
        var bars = Market.Bars(s, (int)timeframe, from, DateTime.MaxValue);
        return (count > 0 ? bars.Take(count) : bars).Select(b => new Bar
        {
            Time = b.Time, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close,
        }).ToArray();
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

public class SymbolInfo
{
    internal SymbolInfo(BookSymbol s)
    {
        Digits = s.Digits;
        Point = Math.Pow(10, -s.Digits);
        TickValue = s.TickValue;
        TickSize = s.TickSize;
        ContractSize = s.ContractSize;
        VolumeStep = s.VolumeStep;
        VolumeMin = s.VolumeMin;
        SwapLong = s.SwapLong;
        SwapShort = s.SwapShort;
        SwapMode = s.SwapMode;
        SwapRollover3Days = s.SwapRollover3Days;
    }

    public int Digits { get; }
    public double Point { get; }
    public double TickValue { get; }
    public double TickSize { get; }
    public double ContractSize { get; }
    public double VolumeStep { get; }
    public double VolumeMin { get; }
    public double SwapLong { get; }
    public double SwapShort { get; }
    public int SwapMode { get; }
    public int SwapRollover3Days { get; }
}

public class Quote
{
    public double Bid { get; set; }
    public double Ask { get; set; }
    public DateTime Time { get; set; }
}

public class Bar
{
    internal static Bar[] EndMarker => new[] { new Bar { Time = new DateTime(1970, 1, 1) } };

    public DateTime Time { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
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
        Comment = o.Comment, MagicNumber = (int)o.Magic, OpenTime = o.OpenTime, CloseTime = o.CloseTime, Expiration = o.Expiration,
    };
}
