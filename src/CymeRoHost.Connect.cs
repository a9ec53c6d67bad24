/*
 * Handles bridge commands for broker trading sessions: connecting accounts, disconnecting them,
 * reporting status, and listing each symbol's swap and tick data. All sessions live in the shared
 * _sessions map, keyed by account id. The connect paths first drop every other session so that
 * only one stays live. They then rank candidate server endpoints by TCP connect time, try the
 * fastest ones and store the winning API object as a SessionHandle. Broker API objects are reached
 * only through reflection, so members are looked up by name and missing or throwing members are
 * tolerated. Disconnecting clears per-account state before it removes the session and disconnects
 * its API.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

internal sealed partial class CymeRoHost
{
    /// <summary>
    /// "accountId" is required, because GetProperty throws when it is absent. The session returned
    /// by Session supplies the Platform and Api that decide every later lookup and reader.
    /// </summary>
    private object GetSymbolSwaps(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString()!;
        var s = Session(accountId);
        var symbols = new List<string>();
        // The optional "symbols" array keeps only non-blank names. GetString throws on an element
        // that is neither a string nor null, and that exception is not caught here.
        if (root.TryGetProperty("symbols", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                var nm = el.GetString();
                if (!string.IsNullOrWhiteSpace(nm)) symbols.Add(nm);
            }
        }

        // Empty = use every symbol of the session; otherwise use the given list.
        var all = symbols.Count > 0
            ? symbols
            : s.Platform == "MT4" ? CollectMt4Symbols(s.Api) : CollectMt5Symbols(s.Api);
        // The index is built once per call, so each name below costs one dictionary lookup. For
        // "MT4" the index is always empty, so every MT4 symbol goes to the single-symbol getter.
        var index = BuildSymbolInfoIndex(s.Api, s.Platform);
        var rows = new List<object>();
        foreach (var name in all)
        {
            // Any exception while reading one symbol drops only that symbol's row, and the loop
            // moves on to the next name.
            try
            {
                // The lookup ignores case. A miss, or an entry stored as null, falls back to the
                // platform-specific single-symbol lookup, and a null result there skips the
                // symbol.
                if (!index.TryGetValue(name, out var si) || si is null)
                    si = s.Platform == "MT4" ? TryGetMt4SymbolInfo(s.Api, name) : TryGetMt5SymbolInfo(s.Api, name);
                if (si is null) continue;
                // Each read returns a nullable number and takes several candidate member names.
                // Null is treated as "no such value" by the checks that follow.
                var swapLong = ReadNumericMember(si, "SwapLong", "LongSwap", "SwapBuy");
                var swapShort = ReadNumericMember(si, "SwapShort", "ShortSwap", "SwapSell");
                // Include row when either side has a numeric swap field (many brokers zero one leg).
                if (!swapLong.HasValue && !swapShort.HasValue) continue;
                var swapMode = ReadNumericMember(si, "SwapMode", "Swapmode");
                // Digits defaults to 5 when it cannot be read. The point then falls back to
                // 10^-digits when it is missing or zero: digits 3 gives 0.001 and digits 5 gives
                // 0.00001.
                var digits = ReadNumericMember(si, "Digits") ?? 5;
                var pt = ReadNumericMember(si, "Point", "TickSize");
                if (pt is null || pt.Value == 0) pt = Math.Pow(10, -digits);
                var tv = ReadNumericMember(si, "TickValue", "TickCost");
                var ts = ReadNumericMember(si, "TickSize", "TickSizeValue");
                var roll = ReadNumericMember(si, "SwapRollover3Days", "SwapRolloverDay", "SwapDay3x");
                // Rounding the point to 10 decimals trims binary noise from values such as
                // Math.Pow results. tickValue, tickSize and swapRollover3Days may be null, and the
                // (int) cast truncates a fractional digits value.
                rows.Add(new
                {
                    symbol = name,
                    swapLong,
                    swapShort,
                    swapMode,
                    digits = (int)digits,
                    point = Math.Round(pt.Value, 10),
                    tickValue = tv,
                    tickSize = ts,
                    swapRollover3Days = roll
                });
            }
            catch { }
        }
        // The count is the number of rows emitted, which can be smaller than the number of symbols
        // requested or enumerated.
        return Ok(new { symbols = rows, count = rows.Count });
    }

    /// <summary>
    /// Maps symbol name to info object for non-MT4 platforms by enumerating the API's "Symbols"
    /// member. Strings are excluded even though they are IEnumerable. Any exception returns
    /// whatever was indexed up to that point.
    /// </summary>
    private static Dictionary<string, object?> BuildSymbolInfoIndex(object? api, string platform)
    {
        var byName = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (platform == "MT4")
                return byName;
            var all = GetMemberValue(api, "Symbols");
            if (all is IEnumerable e && all is not string)
            {
                foreach (var x in e)
                {
                    if (x is null) continue;
                    // The key is "Name", or "Symbol" when "Name" is missing. On names that differ
                    // only by case, the first object seen wins.
                    var nm = GetMemberValue(x, "Name")?.ToString() ?? GetMemberValue(x, "Symbol")?.ToString();
                    if (!string.IsNullOrWhiteSpace(nm) && !byName.ContainsKey(nm)) byName[nm] = x;
                }
            }
        }
        catch { }
        return byName;
    }

    /// <summary>
    /// A missing or blank "accountId" means disconnect every session.
    /// </summary>
    private object DisconnectAccount(JsonElement root)
    {
        var accountId = OptionalString(root, "accountId");
        if (string.IsNullOrWhiteSpace(accountId))
        {
            // The keys are copied with ToArray because DisconnectOne removes entries from
            // _sessions while this loop runs. The reported count is the number of ids tried, not
            // the number that returned true.
            var ids = _sessions.Keys.ToArray();
            foreach (var id in ids)
                DisconnectOne(id);
            Console.Error.WriteLine($"[disconnect] all count={ids.Length}");
            return Ok(new { disconnected = true, all = true, count = ids.Length });
        }
        // This returns false when the id had no session, even though all the per-account cleanup
        // in DisconnectOne still ran.
        var ok = DisconnectOne(accountId);
        Console.Error.WriteLine($"[disconnect] account={accountId} ok={ok}");
        return Ok(new { disconnected = ok, accountId });
    }

    /// <summary>Drops one API session + link state for that account.</summary>
    private bool DisconnectOne(string? id)
    {
        // Cancelling work, tearing down the lane, removing push subscriptions and forgetting the
        // stored secret and history all run before the session check. As a result, leftover state
        // for an id is cleared even when no session exists for it.
        if (string.IsNullOrWhiteSpace(id)) return false;
        HeavyWorkCancel.Cancel(id);
        TeardownAccountLane(id);
        _pushSubs.TryRemove(id, out _);
        SessionSecretBag.Forget(id);
        SessionHistoryCache.Forget(id);
        // Only a session that was actually present is disconnected. A failure in
        // SymbolResolver.Forget is swallowed so that TryDisconnect still runs.
        if (!_sessions.TryRemove(id, out var old)) return false;
        try { SymbolResolver.Forget(old.Api); } catch { }
        TryDisconnect(old.Api);
        return true;
    }

    /// <summary>Quaveria only runs one broker/account at a time — drop every session except keepId.</summary>
    private void DisconnectOthersExcept(string? keepId)
    {
        // The keys are copied first because DisconnectOne mutates _sessions. The match ignores
        // case, so keepId "abc" keeps a session stored as "ABC", while a null keepId matches
        // nothing and drops all sessions.
        foreach (var key in _sessions.Keys.ToArray())
        {
            if (string.Equals(key, keepId, StringComparison.OrdinalIgnoreCase)) continue;
            DisconnectOne(key);
        }
    }

    /// <summary>
    /// The load flags only report whether reflection found the corresponding types.
    /// </summary>
    private object Status()
    {
        var m = new Dictionary<string, object?>
        {
            ["bridge"] = "CymeRo",
            ["shieldUnlocked"] = QuaveriaPakLoader.IsUnlocked,
            ["mt5Loaded"] = _mt5Type is not null,
            ["mt4Loaded"] = _mt4QuoteClientType is not null,
            ["mt4BrokerSearchLoaded"] = _mt4BrokerType is not null,
            ["sessions"] = _sessions.Keys.ToArray(),
        };
        // serverTime is added only when at least one session exists. It is taken from the first
        // session in dictionary enumeration order.
        var anySess = _sessions.Values.FirstOrDefault();
        if (anySess is not null)
        {
            BuildServerTimePayload(anySess.Api, m);
            Console.Error.WriteLine($"[status] sessions={_sessions.Count} serverTime={m.GetValueOrDefault("serverTime")}");
        }
        return Ok(m);
    }

    /// <summary>
    /// "platform" is required. Any value other than "MT4" (compared ignoring case) goes to the MT5
    /// path, and so does a null value, which becomes "MT5". The log line includes login and server
    /// but not the password.
    /// </summary>
    private object ConnectMt5(JsonElement account)
    {
        var platform = account.GetProperty("platform").GetString() ?? "MT5";
        var login = account.TryGetProperty("login", out var loginEl) ? loginEl.GetString() ?? "" : "";
        var server = account.TryGetProperty("server", out var serverEl) ? serverEl.GetString() ?? "" : "";
        var accountId = account.TryGetProperty("accountId", out var idEl) ? idEl.GetString() ?? "" : "";
        Console.Error.WriteLine($"[connect] dispatch platform={platform} accountId={accountId} server={server} login={login}");
        if (!string.Equals(platform, "MT4", StringComparison.OrdinalIgnoreCase))
            return ConnectMt5AccountResolved(account);
        return ConnectMt4(account);
    }

    /// <summary>
    /// MT5 connect: build the session id, reuse a live session, otherwise drop the others, gather
    /// and rank endpoints, try the top three, then up to five more.
    /// </summary>
    private object ConnectMt5AccountResolved(JsonElement account)
    {
        if (_mt5Type is null) return Error("API 程序集未解锁或 MT5 类型未找到（需要有效授权 shield_unlock）。");

        var login = account.GetProperty("login").GetString() ?? "";
        var password = account.GetProperty("password").GetString() ?? "";
        var server = account.GetProperty("server").GetString() ?? "";
        var platform = account.GetProperty("platform").GetString() ?? "MT5";
        // The login must parse as ulong. "12345678" passes, while "abc" or "-1" returns an error
        // before any session is touched.
        if (!ulong.TryParse(login, out var mtLogin)) return Error("MT5 login must be numeric.");

        // The session id is the non-blank "accountId" or "platform:server:login", e.g.
        // "MT5:SomeServer:12345678".
        var sid = account.TryGetProperty("accountId", out var idEl) && !string.IsNullOrWhiteSpace(idEl.GetString())
            ? idEl.GetString()!
            : $"{platform}:{server}:{login}";

        // A session with the same id is reused without reconnecting only when its Connected
        // property reads true. A failure while reading Connected counts as not live.
        if (_sessions.TryGetValue(sid, out var existing))
        {
            var live = false;
            try { live = Convert.ToBoolean(existing.Api.GetType().GetProperty("Connected")?.GetValue(existing.Api) ?? false); } catch { }
            if (live)
            {
                Console.Error.WriteLine($"[connect] reuse live session {sid}");
                // The reuse payload carries an empty host, port 0 and source "reuse", because no
                // endpoint was contacted.
                return Ok(BuildConnectPayload(sid, platform, server, "", 0, "reuse", login, true,
                    new List<string>(), existing.Api));
            }
        }

        // One active broker connection at a time (same as Quaveria UI).
        DisconnectOthersExcept(sid);
        // A stale session under the same id is fully torn down, including its per-account state,
        // before a new one is created.
        if (_sessions.ContainsKey(sid))
            DisconnectOne(sid);

        // With no endpoints at all, the method returns an error that lists ways to supply a server
        // address.
        var endpoints = BuildMt5Endpoints(account, server);
        if (endpoints.Count == 0)
        {
            return Error(
                $"无法解析 MT5 服务器「{server}」的接入地址。\n" +
                "请任选其一：\n" +
                "1) 确认网络可访问 search.mtapi.io（无感登录会自动在线匹配）；\n" +
                "2) 在登录粘贴内容中包含服务器 IP，例如 203.0.113.10:443；\n" +
                "3) 在本机安装并登录过 MT5 终端（用于读取 servers.dat）；\n" +
                "4) 在账户信息中填写 host / onlineAccess 字段。");
        }

        // timeoutMs comes from the request with a default of 45000, and 10000 and 120000 are
        // passed alongside as further arguments.
        var timeoutMs = JsonIntOrDefault(account, "timeoutMs", 45000, 10000, 120000);
        var attempts = new List<string>();
        Exception? last = null;
        var sw = Stopwatch.StartNew();
        // Endpoints are ranked by TCP connect time with 400 ms per host. best is used only for the
        // log line.
        endpoints = SortEndpointsByPing(endpoints, isMt5: true, perHostTimeoutMs: 400);
        var best = endpoints[0];
        Console.Error.WriteLine($"[connect] sorted {sw.ElapsedMilliseconds}ms n={endpoints.Count} best={best.Host}:{best.Port}");

        // The top three ranked endpoints are tried with the full timeout. On success, symbol
        // priming runs on a background task that is not awaited, and the heal data and circuit
        // state are refreshed.
        var winner = TryMt5Sequential(mtLogin, password, endpoints.Take(3).ToList(), timeoutMs);
        if (winner is not null)
        {
            attempts.Add($"{winner.Host}:{winner.Port}");
            _sessions[sid] = new SessionHandle("MT5", winner.Api);
            _ = Task.Run(() => SymbolResolver.Prime(winner.Api, "MT5"));
            RememberForHeal(sid, winner.Api, endpoints, mtLogin, password, timeoutMs);
            ResetCircuit(sid);
            return Ok(BuildConnectPayload(sid, platform, server, winner.Host, winner.Port,
                "direct", login, connected: true, attempts, winner.Api));
        }

        // 顺序探测的扩展路线（基本不会走到，串行那几个全失败才进）
        var seqTimeout = Math.Min(timeoutMs, 12000);
        // The fallback covers the endpoints ranked fourth to eighth. Each timeout is capped at
        // 12000 ms and the per-cluster-member timeout at 6000 ms. For example, a 45000 ms request
        // gives 12000 and 6000, while a 10000 ms request gives 10000 and 6000.
        foreach (var ep in endpoints.Skip(3).Take(5))
        {
            attempts.Add($"{ep.Host}:{ep.Port} ({ep.Source})");
            object? api = null;
            try
            {
                api = CreateMt5Api(mtLogin, password, ep.Host, ep.Port, seqTimeout);
                SetMt5ConnectTimeout(api, seqTimeout);
                SetMt5IntField(api, "ConnectTimeoutForOneClusterMember", Math.Min(6000, seqTimeout));
                // If no parameterless Connect is found, the ?. skips the call, and
                // WaitMt5Connected alone decides the outcome.
                Refl.Method(_mt5Type, "Connect", Type.EmptyTypes)?.Invoke(api, null);
                if (!WaitMt5Connected(api, seqTimeout))
                    throw new InvalidOperationException($"MT5 connect timeout {ep.Host}:{ep.Port} ({seqTimeout}ms)");
                _sessions[sid] = new SessionHandle("MT5", api);
                _ = Task.Run(() => SymbolResolver.Prime(api, "MT5"));
                // RememberForHeal receives the full ranked list and the original timeoutMs, not
                // the capped seqTimeout.
                RememberForHeal(sid, api, endpoints, mtLogin, password, timeoutMs);
                ResetCircuit(sid);
                return Ok(BuildConnectPayload(sid, platform, server, ep.Host, ep.Port, ep.Source, login, connected: true, attempts, api));
            }
            catch (Exception ex)
            {
                // last keeps only the most recent exception. The failed API object is disconnected
                // before the next endpoint is tried.
                last = ex;
                SafeTryDisconnect(api);
            }
        }

        // last is null when fewer than four endpoints existed, and the message then reports a
        // generic "unknown" error. attempts here lists only the fallback endpoints, because the
        // first three are added only when they succeed.
        RecordFail(sid, last);
        return Error(
            $"MT5 登录失败：所有接入点均无法连接。\n" +
            $"最后错误：{FriendlyError(last ?? new Exception("unknown"))}\n" +
            $"已尝试：{string.Join("; ", attempts)}");
    }

    /// <summary>
    /// The type is resolved by name. The constructor search looks for exactly (ulong, string,
    /// string, int) and passes login, password, host and port.
    /// </summary>
    private static object CreateMt5Api(ulong login, string password, string host, int port, int timeoutMs)
    {
        var type = ResolveType("mt5api", "mtapi.mt5.MT5API")
                   ?? throw new InvalidOperationException("API 程序集未解锁或 MT5 类型未找到（需要有效授权 shield_unlock）。");
        foreach (var ctor in type.GetConstructors())
        {
            var p = ctor.GetParameters();
            try
            {
                // Reflection wraps constructor exceptions in TargetInvocationException, so the
                // filter below catches them and the search continues. The
                // InvalidOperationException thrown for a null instance does propagate.
                if (p.Length == 4
                    && p[0].ParameterType == typeof(ulong)
                    && p[1].ParameterType == typeof(string)
                    && p[2].ParameterType == typeof(string)
                    && p[3].ParameterType == typeof(int))
                {
                    var api = ctor.Invoke(new object[] { login, password, host, port })
                              ?? throw new InvalidOperationException("Failed to create MT5API instance.");
                    LogMt5LoginDefaults(api);
                    return api;
                }
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
            }
        }

        // When no constructor matched, Activator picks one by the argument types and throws if
        // none fits.
        var fallback = Activator.CreateInstance(type, new object[] { login, password, host, port })
                       ?? throw new InvalidOperationException("Failed to create MT5API instance.");
        LogMt5LoginDefaults(fallback);
        return fallback;
    }

    /// <summary>记录 MT5 登录默认参数（Build / fb80 / lic）。</summary>
    private static void LogMt5LoginDefaults(object api)
    {
        // A missing member comes back as null and prints as an empty value in the log line.
        var t = api.GetType();
        var build = ReadMt5Member(t, api, "Build");
        var fb80 = ReadMt5Member(t, api, "UseFb80Handshake");
        var lic = ReadMt5Member(t, api, "CheckLoginIdUrl");
        Console.Error.WriteLine($"[connect] MT5 build {build} fb80 {fb80} lic {lic}");
    }

    private static object? ReadMt5Member(Type type, object api, string name)
    {
        // A public instance property is tried before a field of the same name. A throwing getter
        // yields null instead of an exception.
        var pi = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (pi is not null) try { return pi.GetValue(api); } catch { }
        var fi = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (fi is not null) try { return fi.GetValue(api); } catch { }
        return null;
    }

    private static void SetMt5ConnectTimeout(object api, int timeoutMs)
    {
        SetMt5IntField(api, "ConnectTimeout", timeoutMs);
    }

    /// <summary>
    /// Writes only to a writable int property, or else to an int field. If neither exists, or the
    /// property setter throws and no int field exists, the call silently does nothing.
    /// </summary>
    private static void SetMt5IntField(object api, string name, int value)
    {
        var t = api.GetType();
        var pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (pi is { CanWrite: true, PropertyType: var pt } && pt == typeof(int))
        {
            try { pi.SetValue(api, value); return; } catch { }
        }
        var fi = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (fi is not null && fi.FieldType == typeof(int))
        {
            try { fi.SetValue(api, value); } catch { }
        }
    }

    /// <summary>Polls Connected until it becomes true or the timeout passes.</summary>
    private static bool WaitMt5Connected(object api, int timeoutMs)
    {
        // Without a Connected property the wait fails at once.
        var pi = api.GetType().GetProperty("Connected", BindingFlags.Public | BindingFlags.Instance);
        if (pi is null) return false;
        // The monotonic TickCount64 drives a poll every 120 ms, so a 12000 ms timeout gives about
        // 100 polls. The last read after the deadline catches a connection that completed during
        // the final sleep.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            try
            {
                if (Convert.ToBoolean(pi.GetValue(api) ?? false)) return true;
            }
            catch { }
            Thread.Sleep(120);
        }
        try { return Convert.ToBoolean(pi.GetValue(api) ?? false); } catch { return false; }
    }

    /// <summary>Calls a public parameterless Disconnect at once; every error is swallowed.</summary>
    private static void TryDisconnect(object? api)
    {
        if (api is null) return;
        try { Refl.Method(api.GetType(), "Disconnect", Type.EmptyTypes)?.Invoke(api, null); }
        catch { }
    }

    /// <summary>
    /// Blocks the calling thread for 250 ms before Disconnect and for 100 ms after it.
    /// Every exception is swallowed, so a failed cleanup never hides the caller's own error.
    /// </summary>
    private static void SafeTryDisconnect(object? api)
    {
        if (api is null) return;
        try
        {
            Thread.Sleep(250);
            Refl.Method(api.GetType(), "Disconnect", Type.EmptyTypes)?.Invoke(api, null);
            Thread.Sleep(100);
        }
        catch { }
    }

    /// <summary>
    /// A simpler MT5 connect path. The server string is split into host and port (443 when it
    /// names none) for the constructor, timeoutMs defaults to 60000, and Connected is read once
    /// right after Connect with no polling. Unlike ConnectMt5AccountResolved, it drops no other
    /// sessions and probes no endpoints; a session under the same id is disconnected first.
    /// </summary>
    private object ConnectMt5Account(JsonElement account)
    {
        if (_mt5Type is null) return Error("API 程序集未解锁或 MT5 类型未找到（需要有效授权 shield_unlock）。");

        var login = account.GetProperty("login").GetString() ?? "";
        var password = account.GetProperty("password").GetString() ?? "";
        var server = account.GetProperty("server").GetString() ?? "";
        var platform = account.GetProperty("platform").GetString() ?? "MT5";
        var timeoutMs = JsonIntOrDefault(account, "timeoutMs", 60000);
        if (!ulong.TryParse(login, out var mtLogin)) return Error("MT5 login must be numeric.");

        var (host, port) = SplitHostPort(server, 443);
        var api = CreateMt5Api(mtLogin, password, host, port, timeoutMs);
        try { Refl.Method(_mt5Type, "Connect", Type.EmptyTypes)?.Invoke(api, null); }
        catch { TryDisconnect(api); throw; }
        var connected = Convert.ToBoolean(_mt5Type.GetProperty("Connected")?.GetValue(api) ?? false);
        if (!connected)
        {
            TryDisconnect(api);
            return Error("MT5 登录失败：未连接到 " + server);
        }

        var sid = account.TryGetProperty("accountId", out var idEl) && !string.IsNullOrWhiteSpace(idEl.GetString())
            ? idEl.GetString()!
            : $"{platform}:{server}:{login}";
        if (_sessions.ContainsKey(sid)) DisconnectOne(sid);
        _sessions[sid] = new SessionHandle("MT5", api);
        _ = Task.Run(() => SymbolResolver.Prime(api, "MT5"));
        return Ok(new { accountId = sid, platform, server, login, connected });
    }

    /// <summary>
    /// The MT4 login must fit in an int, so "3000000000" returns an error. The session id falls
    /// back to "MT4:server:login".
    /// </summary>
    private object ConnectMt4(JsonElement account)
    {
        if (_mt4QuoteClientType is null) return Error("API 程序集未解锁或 MT4 类型未找到（需要有效授权 shield_unlock）。");

        var loginStr = account.GetProperty("login").GetString() ?? "";
        var password = account.GetProperty("password").GetString() ?? "";
        var server = account.GetProperty("server").GetString() ?? "";
        if (!int.TryParse(loginStr, out var mtLogin))
            return Error("MT4 login must be numeric.");
        var sid = account.TryGetProperty("accountId", out var idEl) && !string.IsNullOrWhiteSpace(idEl.GetString())
            ? idEl.GetString()! : "MT4:" + server + ":" + loginStr;

        // Only one account at a time — switching tabs/accounts must not leave stale brokers.
        DisconnectOthersExcept(sid);
        // A same-id session is never reused. It is disconnected, removed and its secret and
        // history forgotten, but its lane, push subscription and work cancellation are left as
        // they are, unlike in DisconnectOne.
        if (_sessions.TryGetValue(sid, out var priorMt4))
        {
            TryDisconnect(priorMt4.Api);
            if (_sessions.TryRemove(sid, out var goneMt4)) SymbolResolver.Forget(goneMt4.Api);
            SessionSecretBag.Forget(sid);
            SessionHistoryCache.Forget(sid);
        }

        // Endpoints are built from the request, expanded through DNS and prioritized, then ranked
        // below by TCP connect time with 2000 ms per host.
        var allEndpoints = PrioritizeMt4Endpoints(
            ExpandMt4EndpointsWithDns(BuildMt4Endpoints(account, server)));
        if (allEndpoints.Count == 0)
            return Error("无法解析 MT4 服务器「" + server + "」的接入地址。\n" +
                "请任选其一：\n" +
                "1) 在粘贴内容中附加可用 IP:端口（如 203.0.113.20:443）；\n" +
                "2) 从本机 MT4 → 工具 → 选项 → 服务器 查看/复制地址；\n" +
                "3) 确认网络可访问 search.mtapi.io 与券商服务器。");

        // Whatever value is read, the second line caps it at 12000 ms, so a request of 30000 ends
        // up as 12000.
        var timeoutMs = JsonIntOrDefault(account, "timeoutMs", 12000, 8000, 60000);
        timeoutMs = Math.Min(timeoutMs, 12000); // 登录最长 12s
        var attempts = new List<string>();
        Exception? last = null;
        Exception? lastTcp = null;
        var tcpSkipped = 0;

        // 全局探测排序：最快的地址优先尝试，瞬间成功
        allEndpoints = SortEndpointsByPing(allEndpoints, isMt5: false, perHostTimeoutMs: 2000);
        Console.Error.WriteLine($"[CymeRo:info] MT4 将尝试 {allEndpoints.Count} 个接入点（单点 {timeoutMs}ms，竞速 Top{Math.Min(4, allEndpoints.Count)}）");

        // 🔥 极速赛跑层：全局最快的 4 个地址同时登录，哪个先过 MT4 握手就用哪个 —— 投影机感受是“瞬间通”
        var raceCandidates = allEndpoints.Take(4).ToList();
        // The four fastest endpoints race. All four go into attempts, marked "race", whether one
        // wins or not, and the race error becomes last.
        var raceWinner = TryMt4Race(mtLogin, password, raceCandidates, timeoutMs, out var raceErr);
        if (raceErr is not null) last = raceErr;
        foreach (var ep in raceCandidates)
            attempts.Add($"{ep.Host}:{ep.Port} ({ep.Source}, race)");
        if (raceWinner is not null)
        {
            SessionSecretBag.Remember(sid, password);
            SessionSecretBag.Remember($"{mtLogin}@{raceWinner.Host}:{raceWinner.Port}", password);
            _sessions[sid] = new SessionHandle("MT4", raceWinner.Api, mtLogin, null, raceWinner.Host, raceWinner.Port);
            _ = Task.Run(() => SymbolResolver.Prime(raceWinner.Api, "MT4"));
            Console.Error.WriteLine($"[connect_mt4] OK (race) {raceWinner.Host}:{raceWinner.Port}");
            ResetCircuit(sid);
            RememberAccessPoints(sid, allEndpoints);
            return Ok(BuildConnectPayload(sid, "MT4", server, raceWinner.Host, raceWinner.Port,
                "race", loginStr, connected: true, attempts, raceWinner.Api));
        }

        // Up to 12 more endpoints follow the race. With four race candidates this takes 12. With
        // fewer, Skip already consumed the whole list, so nothing runs.
        foreach (var ep in allEndpoints.Skip(raceCandidates.Count).Take(4 + 12 - raceCandidates.Count))
        {
            attempts.Add($"{ep.Host}:{ep.Port} ({ep.Source})");

            // The probe timeout is timeoutMs/4 clamped to 1200..3500: 12000 gives 3000 and 8000
            // gives 2000. Unreachable endpoints are counted and skipped before any client is
            // created.
            if (!TcpProbe(ep.Host, ep.Port, Math.Min(3500, Math.Max(1200, timeoutMs / 4))))
            {
                lastTcp = new InvalidOperationException($"TCP 不可达：{ep.Host}:{ep.Port}");
                tcpSkipped++;
                Console.Error.WriteLine($"[connect_mt4] skip unreachable {ep.Host}:{ep.Port}");
                continue;
            }

            object? api = null;
            try
            {
                api = Activator.CreateInstance(_mt4QuoteClientType, mtLogin, password, ep.Host, ep.Port)
                      ?? throw new InvalidOperationException("Failed to create MT4 QuoteClient instance.");

                ApplyMt4WireEncoding(api);

                // The ?. skips setting the timeout when the property is missing. Connected is then
                // read once right after Connect, without polling.
                _mt4QuoteClientType.GetProperty("ConnectTimeout")?.SetValue(api, timeoutMs);
                Console.Error.WriteLine($"[connect_mt4] trying {ep.Host}:{ep.Port} timeout={timeoutMs}ms source={ep.Source}");
                Refl.Method(_mt4QuoteClientType, "Connect", Type.EmptyTypes)?.Invoke(api, null);
                var connected = Convert.ToBoolean(_mt4QuoteClientType.GetProperty("Connected")?.GetValue(api) ?? false);
                if (!connected)
                    throw new InvalidOperationException($"MT4 登录失败：未连接到 {ep.Host}:{ep.Port}");

                Console.Error.WriteLine($"[connect_mt4] OK {ep.Host}:{ep.Port} source={ep.Source}");
                SessionSecretBag.Remember(sid, password);
                SessionSecretBag.Remember($"{mtLogin}@{ep.Host}:{ep.Port}", password);
                _sessions[sid] = new SessionHandle("MT4", api, mtLogin, null, ep.Host, ep.Port);
                _ = Task.Run(() => SymbolResolver.Prime(api, "MT4"));
                ResetCircuit(sid);
                RememberAccessPoints(sid, allEndpoints);
                return Ok(BuildConnectPayload(sid, "MT4", server, ep.Host, ep.Port, ep.Source, loginStr, connected, attempts, api));
            }
            catch (Exception ex)
            {
                last = ex;
                Console.Error.WriteLine($"[connect_mt4] fail {ep.Host}:{ep.Port} :: {FriendlyError(ex)}");
                TryDisconnect(api);
            }
        }

        // When nothing recorded an error but a race did run, a synthetic handshake-timeout
        // exception is created so the message reports a protocol failure and not a TCP one.
        if (last is null && lastTcp is null && raceCandidates.Count > 0)
            last = new InvalidOperationException("竞速连接超时，接入点有响应但 MT4 握手未完成");

        RecordFail(sid, last ?? lastTcp);
        var lastEx = last ?? lastTcp ?? new Exception("unknown");
        // A non-null last means at least one endpoint failed at protocol level. Otherwise only TCP
        // failures occurred, and the hint points at network reachability.
        var hint = last is not null
            ? "TCP 已通但 MT4 握手/鉴权失败：请核对账号密码与 MT4/MT5 平台，或从官方 MT4 终端复制真实 IP:端口 粘贴重试。"
            : "本机到券商地址 TCP 不通：请检查防火墙 / 代理 / VPN，或更换网络后重试。";
        return Error(
            $"MT4 登录失败：所有接入点都无法连接。\n" +
            $"最后错误：{FriendlyError(lastEx)}\n" +
            $"已尝试：{string.Join("; ", attempts)}\n" +
            $"(其中 TCP 探测跳过 {tcpSkipped} 个；协议失败 {(last is not null ? "有" : "无")})\n\n" +
            $"说明：{hint}\n" +
            "排查建议：\n" +
            "1) 从 MT4 → 工具 → 选项 → 服务器 复制真实 IP:端口 粘贴到登录框；\n" +
            "2) 确认账号平台是 MT4（不是 MT5），Demo/Live 服务器不要混用；\n" +
            "3) 若刚在别处登录过同一账号，先退出其它终端再试；\n" +
            "4) 检查本机防火墙 / 代理 / VPN 是否放行上述地址。");
    }

    /// <summary>
    /// Returns true only if the TCP connect finishes within timeoutMs. Refused or unresolvable
    /// hosts surface through Wait as exceptions and give false, and disposing the client closes the
    /// socket.
    /// </summary>
    private static bool TcpProbe(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            var connect = client.ConnectAsync(host, port);
            if (!connect.Wait(timeoutMs)) return false;
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>TCP 握手探测一台接入点使用的 ICMP 延迟替代，返回 RTT（毫秒）。</summary>
    private static int ProbePing(string host, int port, int timeoutMs, bool isMt5)
    {
        // Returns the milliseconds from connect start to completion, or -1 on timeout, refusal or
        // any error. For hostnames the time includes DNS resolution. isMt5 does not affect the
        // result.
        try
        {
            using var client = new TcpClient();
            var sw = Stopwatch.StartNew();
            var t = client.ConnectAsync(host, port);
            if (!t.Wait(timeoutMs)) return -1;
            if (!client.Connected) return -1;
            sw.Stop();
            return (int)Math.Min(sw.ElapsedMilliseconds, int.MaxValue);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// 并行探测所有接入点的 TCP 延迟；
    /// 返回「可达 + 延迟」排序后的列表，最快的地址在前。</summary>
    private static List<ProbedEndpoint> ProbeEndpoints(
        IReadOnlyList<MtEndpoint> endpoints, bool isMt5, int perHostTimeoutMs = 800)
    {
        // Empty input returns a new empty list without starting any probes.
        if (endpoints.Count == 0) return new List<ProbedEndpoint>();

        // Up to 16 probes run at once and add results from many threads, so a ConcurrentBag is
        // used. Completion order is random, which is why the full sort follows.
        var results = new ConcurrentBag<ProbedEndpoint>();
        var popts = new ParallelOptions { MaxDegreeOfParallelism = 16 };
        Parallel.ForEach(endpoints, popts, ep =>
        {
            var pingMs = ProbePing(ep.Host, ep.Port, perHostTimeoutMs, isMt5);
            // Every endpoint yields exactly one entry, reachable or not. Ties are broken by host
            // (ordinal) and then port: entries (b:443, 20 ms), (a:443, unreachable) and (a:80, 20
            // ms) sort as a:80, b:443, a:443.
            results.Add(new ProbedEndpoint($"{ep.Host}:{ep.Port}", ep.Host, ep.Port, pingMs));
        });

        // 可达的（PingMs ≥ 0）优先，按延迟升序；不可达的放后
        return results
            .OrderBy(e => e.PingMs >= 0 ? e.PingMs : int.MaxValue)
            .ThenBy(e => e.Host, StringComparer.Ordinal)
            .ThenBy(e => e.Port)
            .ToList();
    }
}
