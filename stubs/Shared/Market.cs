/*
 * Stand-in for the broker's price feed, shared by the MT4 and MT5 stand-ins: each symbol's mid price
 * is a smooth function of time around its base price, quotes put the book's spread around it, and
 * bars (bid prices) are built from the same function over each bar's interval, so history and
 * quotes agree. Bar times are on the server clock.
 */
namespace BrokerStandIn;

internal readonly record struct BarData(DateTime Time, double Open, double High, double Low, double Close);

internal static class Market
{
    private static double Mid(BookSymbol s, DateTime utc)
    {
        var t = (utc - DateTime.UnixEpoch).TotalSeconds;
        return s.BasePrice * (1 + 0.002 * Math.Sin(2 * Math.PI * t / 5400)
                                + 0.0008 * Math.Sin(2 * Math.PI * t / 611)
                                + 0.0003 * Math.Sin(2 * Math.PI * t / 53));
    }

    public static double Bid(BookSymbol s, DateTime utc) => Math.Round(Mid(s, utc) - s.Spread / 2, s.Digits);

    public static double Ask(BookSymbol s, DateTime utc) => Math.Round(Mid(s, utc) + s.Spread / 2, s.Digits);

    /// <summary>The price a position of this kind closes at now: bid for a buy, ask for a sell.</summary>
    public static double ClosePrice(BookSymbol s, bool buy) => buy ? Bid(s, DateTime.UtcNow) : Ask(s, DateTime.UtcNow);

    /// <summary>Profit in account money: price move / tick size × tick value × lots, signed by side.</summary>
    public static double Profit(BookSymbol s, bool buy, double lots, double openPrice, double closePrice)
        => Math.Round((buy ? closePrice - openPrice : openPrice - closePrice) / s.TickSize * s.TickValue * lots, 2);

    /// <summary>Margin in account money; a symbol based in the account currency needs no price.</summary>
    public static double Margin(BookSymbol s, string currency, int leverage, double lots, double price)
    {
        var notional = lots * s.ContractSize * (s.Name.StartsWith(currency, StringComparison.OrdinalIgnoreCase) ? 1 : price);
        return Math.Round(notional / Math.Max(1, leverage), 2);
    }

    /// <summary>Bars whose open time lies in [from, to] and not after the server's now, oldest first.</summary>
    public static List<BarData> Bars(BookSymbol s, int tfMinutes, DateTime from, DateTime to)
    {
        var book = Book.Current;
        var now = book.ServerNow;
        if (to > now) to = now;
        var bars = new List<BarData>();
        for (var open = Align(from, tfMinutes); open <= to; open = Next(open, tfMinutes))
        {
            if (open < from) continue;
            var startUtc = open.AddHours(-book.ServerUtcOffsetHours);
            var endUtc = Next(open, tfMinutes).AddHours(-book.ServerUtcOffsetHours).AddSeconds(-1);
            if (endUtc > DateTime.UtcNow) endUtc = DateTime.UtcNow;
            double o = Bid(s, startUtc), c = Bid(s, endUtc), h = Math.Max(o, c), l = Math.Min(o, c);
            var step = (endUtc - startUtc) / 12;
            for (var i = 1; i < 12; i++)
            {
                var p = Bid(s, startUtc + step * i);
                h = Math.Max(h, p);
                l = Math.Min(l, p);
            }
            bars.Add(new BarData(DateTime.SpecifyKind(open, DateTimeKind.Unspecified), o, h, l, c));
        }
        return bars;
    }

    /// <summary>The start of the bar holding t: calendar months for MN1, Mondays for W1, whole multiples otherwise.</summary>
    private static DateTime Align(DateTime t, int tfMinutes)
    {
        if (tfMinutes >= 43200) return new DateTime(t.Year, t.Month, 1);
        var origin = tfMinutes >= 10080 ? new DateTime(1970, 1, 5) : DateTime.UnixEpoch;
        var minutes = (long)(t - origin).TotalMinutes;
        return origin.AddMinutes(minutes - ((minutes % tfMinutes) + tfMinutes) % tfMinutes);
    }

    private static DateTime Next(DateTime open, int tfMinutes) => tfMinutes >= 43200 ? open.AddMonths(1) : open.AddMinutes(tfMinutes);
}
