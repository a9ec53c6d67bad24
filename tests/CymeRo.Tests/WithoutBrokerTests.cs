/*
 * Drives one CymeRo bridge with JSON request lines and checks the commands that need no broker
 * session: status, stats, the shield, heavy-job cancelling, push subscriptions, ping, and
 * malformed input. xUnit builds the Program fixture once for the class, so every test except the
 * clamping one talks to the same bridge and sees state left by the others.
 */
using System.Text.Json;
using Xunit;

namespace CymeRo.Tests;

/// <summary>The jobs that need no broker session, on one program.</summary>
public sealed class WithoutBrokerTests : IClassFixture<WithoutBrokerTests.Program>
{
    /// <summary>
    /// Created once per test class and disposed after its last test, which ends the shared bridge.
    /// </summary>
    public sealed class Program : IDisposable
    {
        public Bridge Bridge { get; } = new();
        public void Dispose() => Bridge.Dispose();
    }

    private readonly Bridge _bridge;

    public WithoutBrokerTests(Program program) => _bridge = program.Bridge;

    [Fact]
    public void StatusNamesTheBridgeWithTheShieldShutAndNoSessions()
    {
        var status = _bridge.Ok(new { type = "status" });
        Assert.Equal("CymeRo", status.GetProperty("bridge").GetString());
        Assert.False(status.GetProperty("shieldUnlocked").GetBoolean());
        Assert.True(status.GetProperty("mt5Loaded").GetBoolean());
        Assert.True(status.GetProperty("mt4Loaded").GetBoolean());
        Assert.True(status.GetProperty("mt4BrokerSearchLoaded").GetBoolean());
        Assert.Equal(0, status.GetProperty("sessions").GetArrayLength());
    }

    [Fact]
    public void StatsReportQueuesWorkersAndTheHistoryStoreUnderTheDataHome()
    {
        var stats = _bridge.Ok(new { type = "stats" });
        Assert.Equal("CymeRo", stats.GetProperty("bridge").GetString());
        // With no overrides the defaults are 2 data workers and a 24-hour history store lifetime.
        Assert.Equal(2, stats.GetProperty("dataWorkers").GetInt32());
        Assert.Equal(0, stats.GetProperty("dataLaneDepth").GetInt32());
        Assert.Equal(JsonValueKind.Array, stats.GetProperty("accountLanes").ValueKind);
        var db = stats.GetProperty("historyDb");
        Assert.StartsWith(_bridge.DataHome, db.GetProperty("path").GetString());
        Assert.EndsWith("history_orders.db", db.GetProperty("path").GetString());
        Assert.Equal(24, db.GetProperty("ttlHours").GetInt32());
    }

    [Fact]
    public void WorkerAndCacheSettingsAreClampedToTheirRanges()
    {
        // Uses a private bridge so that its environment values do not reach the shared one;
        // `using` disposes it when the test ends.
        using var bridge = new Bridge(new Dictionary<string, string> { ["QUAVERIA_DATA_LANES"] = "9", ["QUAVERIA_HISTORY_DB_TTL_HOURS"] = "500" });
        var stats = bridge.Ok(new { type = "stats" });
        // Nine lanes lie above the range, so 4 comes back; likewise 500 hours comes back as 168,
        // one week.
        Assert.Equal(4, stats.GetProperty("dataWorkers").GetInt32());
        Assert.Equal(168, stats.GetProperty("historyDb").GetProperty("ttlHours").GetInt32());
    }

    [Fact]
    public void ShieldRefusesEveryKeyAndLockReportsItShut()
    {
        Assert.Equal("shield_unlock missing key_b64", _bridge.Error(new { type = "shield_unlock" }));
        // A well-formed 32-byte key still fails at the unlock step rather than at the missing-key
        // check.
        Assert.StartsWith("shield unlock failed: ", _bridge.Error(new { type = "shield_unlock", key_b64 = Convert.ToBase64String(new byte[32]) }));
        // The camelCase field name is also read as a key, so this request gets the unlock failure
        // instead of the missing-key error.
        Assert.StartsWith("shield unlock failed: ", _bridge.Error(new { type = "shield_unlock", keyB64 = "bm90IGEga2V5" }));
        // Failed unlocks leave the shield shut, and both lock and status report it.
        Assert.False(_bridge.Ok(new { type = "shield_lock" }).GetProperty("shieldUnlocked").GetBoolean());
        Assert.False(_bridge.Ok(new { type = "status" }).GetProperty("shieldUnlocked").GetBoolean());
    }

    [Fact]
    public void CancelHeavyAnswersWithAndWithoutAccount()
    {
        var one = _bridge.Ok(new { type = "cancel_heavy", accountId = "acc5" });
        Assert.True(one.GetProperty("cancelled").GetBoolean());
        Assert.Equal("acc5", one.GetProperty("accountId").GetString());
        var all = _bridge.Ok(new { type = "cancel_heavy" });
        // Without an account the reply still carries the accountId field, set to JSON null.
        Assert.Equal(JsonValueKind.Null, all.GetProperty("accountId").ValueKind);
    }

    [Fact]
    public void PushSubscriptionsCountAndClear()
    {
        Assert.Equal(2, _bridge.Ok(new { type = "push_sub", accountId = "subs", symbols = new[] { "EURUSD", "USDJPY" } }).GetProperty("subscribed").GetInt32());
        // Expects 3 after a second call that mixes a lowercase duplicate, a padded symbol and an
        // empty string.
        Assert.Equal(3, _bridge.Ok(new { type = "push_sub", accountId = "subs", symbols = new[] { "eurusd", " XAUUSD ", "" } }).GetProperty("subscribed").GetInt32());
        Assert.Equal("accountId and symbols required", _bridge.Error(new { type = "push_sub", accountId = "subs", symbols = Array.Empty<string>() }));
        // Unsubscribing takes no symbol list and brings the account's count back to 0.
        Assert.Equal(0, _bridge.Ok(new { type = "push_unsub", accountId = "subs" }).GetProperty("subscribed").GetInt32());
        Assert.Equal("accountId required", _bridge.Error(new { type = "push_unsub", accountId = "" }));
    }

    [Fact]
    public void PingWithoutSessionHasNoSample()
    {
        var ping = _bridge.Ok(new { type = "ping" });
        Assert.True(ping.GetProperty("pong").GetBoolean());
        // With no session, -1 and "none" stand in for a measured round trip.
        Assert.Equal(-1, ping.GetProperty("pingMs").GetInt32());
        Assert.Equal("none", ping.GetProperty("source").GetString());
    }

    [Fact]
    public void BadLinesAreAnsweredAsErrorsAndBlankLinesNotAtAll()
    {
        Assert.Equal("Unknown command: nope", _bridge.Error(new { type = "nope" }));
        // A line with no type still gets an answer, with ok false.
        Assert.False(_bridge.Request(new { accountId = "x" }).GetProperty("ok").GetBoolean());
        Assert.Equal("未登录", _bridge.Error(new { type = "get_positions", accountId = "nobody" }));

        var before = _bridge.LineCount;
        _bridge.SendRaw("   ");
        _bridge.SendRaw("not json");
        // Waits up to 10000 for a line after the snapshot that has no id, since the non-JSON line
        // carries none.
        var error = _bridge.WaitLine(e => !e.TryGetProperty("id", out _), 10000, before);
        Assert.NotNull(error);
        Assert.False(error.Value.GetProperty("ok").GetBoolean());
        // The status round trip shows that every earlier line has been handled. The count then
        // rises by 2: one error reply for "not json" and the status reply, with nothing for the
        // blank line.
        _bridge.Ok(new { type = "status" });
        Assert.Equal(before + 2, _bridge.LineCount);
    }
}
