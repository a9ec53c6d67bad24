/*
 * Builds a broker that belongs to one test and starts the program against it. The template book's
 * path comes from the test assembly's BrokerBook metadata. The book is rewritten and saved as
 * broker.json in a temporary folder, and its path is handed to the child process through
 * MTAPI_BOOK. The connect helpers then send connect_mt5 requests for the book's MT5 or MT4
 * account. Dispose stops the process first, then drops the listeners, then deletes the folder.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CymeRo.Tests;

/// <summary>
/// The program started over a broker book of its own: the shipped book with every server's access
/// points moved to two listeners of this test and the opening deposits dated 30 days back.
/// </summary>
public sealed class BrokerWorld : IDisposable
{
    public const string Mt5Login = "50012345";
    public const string Mt5Password = "demo5pass";
    public const string Mt5Server = "SampleFX-Demo5";
    public const string Mt4Login = "40012345";
    public const string Mt4Password = "live4pass";
    public const string Mt4Server = "SampleFX-Live4";

    public AccessPointListener Primary { get; } = new();
    public AccessPointListener Secondary { get; } = new();
    public Bridge Bridge { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("cymero-book-").FullName;
    /// <summary>
    /// Midnight UTC thirty days before today, plus nine hours. It is written into every account as
    /// a sortable local-style string with no zone.
    /// </summary>
    public DateTime DepositDate { get; } = DateTime.UtcNow.Date.AddDays(-30).AddHours(9);

    public BrokerWorld(bool serversDat = false, string? dataHome = null)
    {
        var template = typeof(BrokerWorld).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BrokerBook").Value!;
        var book = JsonNode.Parse(File.ReadAllText(template))!.AsObject();
        foreach (var server in book["servers"]!.AsArray())
            server!["access"] = new JsonArray(Primary.Address, Secondary.Address);
        foreach (var account in book["accounts"]!.AsArray())
            account!["depositDate"] = DepositDate.ToString("s");
        var bookPath = Path.Combine(Folder, "broker.json");
        File.WriteAllText(bookPath, book.ToJsonString());
        var environment = new Dictionary<string, string> { ["MTAPI_BOOK"] = bookPath };
        if (serversDat)
        {
            File.WriteAllText(Path.Combine(Folder, "servers.dat"), book["servers"]!.ToJsonString());
            environment["PAIRS_TRADING_ROOT"] = Folder;
        }
        // A null dataHome gives the program a fresh SQLite folder. Passing one from an earlier
        // world runs the program again over the same file.
        Bridge = new Bridge(environment, dataHome);
    }

    /// <summary>
    /// Re-read from disk on every access, so it reflects broker.json as written at construction.
    /// </summary>
    public JsonElement Book => JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "broker.json"))).RootElement;

    /// <summary>
    /// The onlineAccess params become the account's list of access addresses.
    /// </summary>
    public static object Mt5Account(string accountId, params string[] onlineAccess)
        => new { platform = "MT5", login = Mt5Login, password = Mt5Password, server = Mt5Server, accountId, onlineAccess };

    /// <summary>Connects the MT5 account through the primary access point.</summary>
    public JsonElement ConnectMt5(string accountId = "acc5")
        => Bridge.Ok(new { type = "connect_mt5", account = Mt5Account(accountId, Primary.Address) });

    /// <summary>Connects the MT4 account by host and port of the primary access point.</summary>
    public JsonElement ConnectMt4(string accountId = "acc4")
        => Bridge.Ok(new
        {
            type = "connect_mt5",
            account = new { platform = "MT4", login = Mt4Login, password = Mt4Password, server = Mt4Server, accountId, host = "127.0.0.1", port = Primary.Port },
        });

    /// <summary>
    /// The bridge goes first so the child process has ended before its access points close and its
    /// book folder is removed. A failed folder delete is ignored.
    /// </summary>
    public void Dispose()
    {
        Bridge.Dispose();
        Primary.Dispose();
        Secondary.Dispose();
        try { Directory.Delete(Folder, true); } catch { }
    }
}
