/*
 * Stand-in for the broker's side, shared by the MT4 and MT5 stand-in libraries: the broker book
 * (servers, accounts, symbols and the server clock's offset from UTC), read from broker.json beside
 * the stand-ins or from the file that MTAPI_BOOK names.
 */
using System.Text.Json;

namespace BrokerStandIn;

internal sealed class BookServer
{
    public string Name { get; set; } = "";
    public string[] Access { get; set; } = Array.Empty<string>();
}

internal sealed class BookAccount
{
    public string Platform { get; set; } = "";
    public long Login { get; set; }
    public string Password { get; set; } = "";
    public string Server { get; set; } = "";
    public string Currency { get; set; } = "USD";
    public int Leverage { get; set; } = 100;
    public double Deposit { get; set; }
    public DateTime DepositDate { get; set; }
}

internal sealed class BookSymbol
{
    public string Name { get; set; } = "";
    public int Digits { get; set; }
    public double ContractSize { get; set; }
    public double TickSize { get; set; }
    public double TickValue { get; set; }
    public double VolumeMin { get; set; }
    public double VolumeStep { get; set; }
    public double VolumeMax { get; set; }
    public double SwapLong { get; set; }
    public double SwapShort { get; set; }
    public int SwapMode { get; set; }
    public int SwapRollover3Days { get; set; }
    public double BasePrice { get; set; }
    public double Spread { get; set; }
}

internal sealed class Book
{
    public double ServerUtcOffsetHours { get; set; }
    public List<BookServer> Servers { get; set; } = new();
    public List<BookAccount> Accounts { get; set; } = new();
    public List<BookSymbol> Symbols { get; set; } = new();

    private static readonly Lazy<Book> Loaded = new(Load);

    public static Book Current => Loaded.Value;

    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static Book Load()
    {
        var path = Environment.GetEnvironmentVariable("MTAPI_BOOK");
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(Path.GetDirectoryName(typeof(Book).Assembly.Location) ?? AppContext.BaseDirectory, "broker.json");
        return JsonSerializer.Deserialize<Book>(File.ReadAllText(path), Json) ?? new Book();
    }

    /// <summary>The broker's clock: UTC moved by the book's offset.</summary>
    public DateTime ServerNow => DateTime.SpecifyKind(DateTime.UtcNow.AddHours(ServerUtcOffsetHours), DateTimeKind.Unspecified);

    public BookSymbol? Symbol(string? name)
        => Symbols.FirstOrDefault(s => string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The account whose login and password match on this platform, or an "Invalid account" error.</summary>
    public BookAccount Authenticate(string platform, long login, string password)
        => Accounts.FirstOrDefault(a => a.Login == login && a.Password == password
                                        && string.Equals(a.Platform, platform, StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidOperationException($"Invalid account {login}: wrong login or password");
}
