/*
 * Stand-in part shared by the MT5 and MT4 client libraries, compiled into each under its own
 * namespace (MT5 is defined for mt5api): the link to an access point and the login, the account
 * figures, quotes, and the symbol, quote and bar shapes both hand out.
 */
using BrokerStandIn;

#if MT5
namespace mtapi.mt5;
#else
namespace TradingAPI.MT4Server;
#endif

/// <summary>A client of the stand-in broker: connected to one access point, logged in to one account.</summary>
public abstract class Terminal
{
    private readonly long _login;
    private readonly string _password;
    private readonly string _platform;
    private readonly AccessPoint _link = new();
    private Ledger? _ledger;

    private protected Terminal(long login, string password, string host, int port, string platform)
    {
        _login = login;
        _password = password;
        _platform = platform;
        Host = host;
        Port = port;
    }

    public string Host { get; }
    public int Port { get; }
    public int ConnectTimeout { get; set; } = 30000;
    public bool Connected => _link.Connected;
    public DateTime ServerTime => Book.Current.ServerNow;

    /// <summary>Dials the access point, then logs in with the book's credentials; either failure throws.</summary>
    public void Connect()
    {
        _link.Open(Host, Port, ConnectTimeout);
        try
        {
            _ledger = Ledger.For(Book.Current.Authenticate(_platform, _login, _password));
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

    /// <summary>The book's symbols, once the link is up.</summary>
    private protected List<BookSymbol> Catalog
    {
        get
        {
            _link.Require();
            return Book.Current.Symbols;
        }
    }

    /// <summary>The book's symbol of that name, once the link is up; null for a name the book lacks.</summary>
    private protected BookSymbol? Symbol(string symbol)
    {
        _link.Require();
        return Book.Current.Symbol(symbol);
    }

    public double AccountBalance => Trading.Balance;
    public double AccountEquity => Trading.Equity;
    public double AccountProfit => Trading.Floating;
    public double AccountMargin => Trading.Margin;
    public double AccountFreeMargin => Trading.FreeMargin;
    public int AccountLeverage => Trading.Account.Leverage;
    public string AccountCurrency => Trading.Account.Currency;

    public void Subscribe(string symbol) => _link.Require();

    /// <summary>The current bid and ask; null for a name the book lacks.</summary>
    public Quote? GetQuote(string symbol)
    {
        var s = Symbol(symbol);
        var now = DateTime.UtcNow;
        return s == null ? null : new Quote { Bid = Market.Bid(s, now), Ask = Market.Ask(s, now), Time = ServerTime };
    }
}

public class SymbolInfo
{
    internal SymbolInfo(BookSymbol s)
    {
        Name = s.Name;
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

    public string Name { get; }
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
    public DateTime Time { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }

    internal static Bar From(BarData b) => new() { Time = b.Time, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close };
}
