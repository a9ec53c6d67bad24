/*
 * Stand-in for the broker's trade server, shared by the MT4 and MT5 stand-ins: one ledger per
 * account holds its open and pending orders, its closed history and its deals, and derives balance,
 * equity and margin from them. The opening deposit from the book is the first history row.
 * Kinds follow the order-type order both libraries use: 0 buy, 1 sell, 2 buy limit, 3 sell limit,
 * 4 buy stop, 5 sell stop, 6 balance.
 */
using System.Collections.Concurrent;

namespace BrokerStandIn;

internal sealed class TradeRecord
{
    public long Ticket;
    public string Symbol = "";
    public int Kind;
    public double Lots;
    public double OpenPrice;
    public double ClosePrice;
    public double StopLoss;
    public double TakeProfit;
    public double Profit;
    public string Comment = "";
    public long Magic;
    public DateTime OpenTime;
    public DateTime CloseTime;

    public bool IsBuy => Kind % 2 == 0;
    public bool IsMarket => Kind is 0 or 1;
    public TradeRecord Copy() => (TradeRecord)MemberwiseClone();
}

/// <summary>A deal: Action 0 buy, 1 sell, 2 balance; Entry 0 in, 1 out.</summary>
internal sealed record DealRecord(long Deal, long Order, long PositionId, string Symbol, int Action, int Entry,
    double Volume, double Price, double Profit, DateTime Time, string Comment);

internal sealed class Ledger
{
    private static readonly ConcurrentDictionary<long, Ledger> Accounts = new();
    private static long _nextTicket = 100000;

    private readonly object _gate = new();
    private readonly List<TradeRecord> _open = new();
    private readonly List<TradeRecord> _closed = new();
    private readonly List<DealRecord> _deals = new();

    public BookAccount Account { get; }

    private Ledger(BookAccount account)
    {
        Account = account;
        var ticket = NextTicket();
        _closed.Add(new TradeRecord
        {
            Ticket = ticket, Kind = 6, Profit = account.Deposit, Comment = "Deposit",
            OpenTime = account.DepositDate, CloseTime = account.DepositDate,
        });
        _deals.Add(new DealRecord(ticket, 0, 0, "", 2, 0, 0, 0, account.Deposit, account.DepositDate, "Deposit"));
    }

    public static Ledger For(BookAccount account) => Accounts.GetOrAdd(account.Login, _ => new Ledger(account));

    private static long NextTicket() => Interlocked.Increment(ref _nextTicket);

    private static BookSymbol SymbolOf(string symbol)
        => Book.Current.Symbol(symbol) ?? throw new InvalidOperationException("Unknown symbol " + symbol);

    /// <summary>Open orders and pending orders, with current price and floating profit filled in.</summary>
    public List<TradeRecord> Open()
    {
        lock (_gate)
            return _open.Select(Mark).ToList();
    }

    public TradeRecord? Find(long ticket)
    {
        lock (_gate)
            return _open.Where(o => o.Ticket == ticket).Select(Mark).FirstOrDefault();
    }

    /// <summary>Closed trades and balance rows whose close time lies in [from, to].</summary>
    public List<TradeRecord> History(DateTime from, DateTime to)
    {
        lock (_gate)
            return _closed.Where(o => o.CloseTime >= from && o.CloseTime <= to).Select(o => o.Copy()).ToList();
    }

    public List<DealRecord> Deals()
    {
        lock (_gate)
            return _deals.ToList();
    }

    private static TradeRecord Mark(TradeRecord o)
    {
        var copy = o.Copy();
        var s = Book.Current.Symbol(o.Symbol);
        if (s == null) return copy;
        copy.ClosePrice = Market.ClosePrice(s, o.IsBuy);
        copy.Profit = o.IsMarket ? Market.Profit(s, o.IsBuy, o.Lots, o.OpenPrice, copy.ClosePrice) : 0;
        return copy;
    }

    /// <summary>
    /// Places an order: a market order fills at the given price, else at ask (buy) or bid (sell); a
    /// pending order needs its trigger price.
    /// </summary>
    public TradeRecord Place(string symbol, int kind, double lots, double price, double sl, double tp, string comment, long magic)
    {
        var s = SymbolOf(symbol);
        if (lots < s.VolumeMin - 1e-9 || lots > s.VolumeMax + 1e-9)
            throw new InvalidOperationException($"Invalid volume {lots} for {s.Name}");
        if (kind is < 0 or > 5)
            throw new InvalidOperationException("Invalid order type " + kind);
        if (kind > 1 && price <= 0)
            throw new InvalidOperationException("Invalid price for a pending order");
        if (price <= 0)
            price = kind == 0 ? Market.Ask(s, DateTime.UtcNow) : Market.Bid(s, DateTime.UtcNow);
        var order = new TradeRecord
        {
            Ticket = NextTicket(), Symbol = s.Name, Kind = kind, Lots = lots, OpenPrice = price,
            StopLoss = sl, TakeProfit = tp, Comment = comment ?? "", Magic = magic, OpenTime = Book.Current.ServerNow,
        };
        lock (_gate)
        {
            _open.Add(order);
            if (order.IsMarket)
                _deals.Add(new DealRecord(NextTicket(), order.Ticket, order.Ticket, s.Name, kind, 0, lots, price, 0, order.OpenTime, order.Comment));
        }
        return Mark(order);
    }

    /// <summary>Closes a position at price (the current one when 0) and books its profit into the balance.</summary>
    public TradeRecord Close(long ticket, double price)
    {
        lock (_gate)
        {
            var order = _open.FirstOrDefault(o => o.Ticket == ticket && o.IsMarket)
                        ?? throw new InvalidOperationException("Invalid ticket " + ticket);
            var s = SymbolOf(order.Symbol);
            order.ClosePrice = price > 0 ? price : Market.ClosePrice(s, order.IsBuy);
            order.Profit = Market.Profit(s, order.IsBuy, order.Lots, order.OpenPrice, order.ClosePrice);
            order.CloseTime = Book.Current.ServerNow;
            _open.Remove(order);
            _closed.Add(order);
            _deals.Add(new DealRecord(NextTicket(), order.Ticket, order.Ticket, s.Name, order.IsBuy ? 1 : 0, 1,
                order.Lots, order.ClosePrice, order.Profit, order.CloseTime, order.Comment));
            return order.Copy();
        }
    }

    /// <summary>New stop loss and take profit; a pending order also takes a new price when one is given.</summary>
    public TradeRecord Modify(long ticket, double sl, double tp, double price)
    {
        lock (_gate)
        {
            var order = _open.FirstOrDefault(o => o.Ticket == ticket)
                        ?? throw new InvalidOperationException("Invalid ticket " + ticket);
            order.StopLoss = sl;
            order.TakeProfit = tp;
            if (!order.IsMarket && price > 0)
                order.OpenPrice = price;
            return Mark(order);
        }
    }

    /// <summary>Removes a pending order.</summary>
    public void Delete(long ticket)
    {
        lock (_gate)
        {
            var order = _open.FirstOrDefault(o => o.Ticket == ticket && !o.IsMarket)
                        ?? throw new InvalidOperationException("Invalid ticket " + ticket);
            _open.Remove(order);
        }
    }

    /// <summary>The opening deposit plus every closed profit.</summary>
    public double Balance
    {
        get
        {
            lock (_gate)
                return Math.Round(_closed.Sum(o => o.Profit), 2);
        }
    }

    public double Floating => Math.Round(Open().Where(o => o.IsMarket).Sum(o => o.Profit), 2);

    public double Equity => Math.Round(Balance + Floating, 2);

    public double Margin => Math.Round(Open().Where(o => o.IsMarket)
        .Sum(o => Market.Margin(SymbolOf(o.Symbol), Account.Currency, Account.Leverage, o.Lots, o.OpenPrice)), 2);

    public double FreeMargin => Math.Round(Equity - Margin, 2);
}
