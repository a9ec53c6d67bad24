/*
 * Helpers for the host that rank MT4/MT5 access points, open a connection to one of them, and keep
 * an MT5 session alive afterwards. Endpoints are ordered by probe latency or by MT4
 * host/port/source priority. They are then either raced, where the first MT5 client to connect
 * wins, or tried in turn until one connects. Every client is driven through reflection:
 * construction, Connect, the Connected property and the OnConnectProgress event. After a connect,
 * RememberForHeal stores the api, the endpoints and the secrets per session and starts a watchdog;
 * a dropped connection triggers a self-heal that retries on a delay schedule, guarded by a
 * per-session running flag and a circuit breaker fed by RecordFail. The static helpers turn order
 * JSON into a comment, a magic number and an order type name, and pick bid or ask prices with
 * fallbacks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;

internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Returns the endpoints fastest first. Endpoints whose probe failed, or that have no probe
    /// result, get int.MaxValue and sink to the end. Host and then port, compared ordinally, break
    /// ties. Example: pings a=30, b=-1, c=30 give a, c, b.
    /// </summary>
    private System.Collections.Generic.List<MtEndpoint> SortEndpointsByPing(
       System.Collections.Generic.List<MtEndpoint> endpoints,
       bool isMt5,
       int perHostTimeoutMs = 800)
    {
        // Zero or one endpoint needs no ordering, so the probe is skipped and the same list
        // instance is returned.
        if (endpoints.Count <= 1) return endpoints;
        string label = isMt5 ? "MT5" : "MT4";
        try
        {
            var probed = ProbeEndpoints(endpoints, isMt5, perHostTimeoutMs);
            // If the probe reports the same address twice, ToDictionary throws and the catch below
            // keeps the original order.
            var pingMap = probed.ToDictionary(p => p.Address, p => p.PingMs);
            var sorted = endpoints.OrderBy(e =>
            {
                // The key is host:port, so it has to match the Address format of the probe
                // results; any endpoint that doesn't match counts as unreachable.
                string addr = e.Host + ":" + e.Port;
                int ping = pingMap.GetValueOrDefault(addr, -1);
                return ping < 0 ? int.MaxValue : ping;
            }).ThenBy(e => e.Host, StringComparer.Ordinal)
              .ThenBy(e => e.Port)
              .ToList();

            string summary = string.Join(", ", probed.Select(p =>
                p.Address + "=" + (p.PingMs >= 0 ? p.PingMs + "ms" : "不可达")));
            Console.Error.WriteLine("[CymeRo:info] " + label + " Ping 测速完成: " + summary);

            int unreachable = probed.Count(p => p.PingMs < 0);
            if (unreachable > 0)
                Console.Error.WriteLine($"[CymeRo:warn] {label} 有 {unreachable} 个接入点不可达（已排到末尾），{probed.Count - unreachable} 个可达");

            return sorted;
        }
        catch (Exception ex)
        {
            // Any failure in probing or sorting is logged and the caller's order is returned
            // unchanged, so ranking never stops a connection attempt.
            Console.Error.WriteLine("[CymeRo:warn] " + label + " Ping 测速异常，沿用原顺序: " + FriendlyError(ex));
            return endpoints;
        }
    }

    /// <summary>
    /// Dials the endpoints one at a time in the given order, each with an 8000ms stall window, and
    /// returns the first that reaches Connected. Returns null for an empty list or when every dial
    /// fails.
    /// </summary>
    private Mt5RaceWinner? TryMt5Sequential(
        ulong login, string password,
        IReadOnlyList<MtEndpoint> endpoints,
        int timeoutMs)
    {
        int index = 0;
        foreach (var ep in endpoints)
        {
            index++;
            // Only the first endpoint gets the full timeout. Later ones are capped at 12000ms, so
            // timeoutMs=30000 gives 30000, 12000, 12000 and so on.
            int perMs = index == 1 ? timeoutMs : Math.Min(timeoutMs, 12000);
            var api = TryMt5Dial(login, password, ep, perMs, 8000);
            if (api != null) return new Mt5RaceWinner(api, ep.Host, ep.Port);
        }
        return null;
    }

    // 单次拨号：阶段事件 + 停滞看门狗（零业务数据量判死）。期间只触碰 api 的布尔/枚举属性
    private object? TryMt5Dial(ulong login, string password, MtEndpoint endpoint, int timeoutMs, int stallMs)
    {
        // api is declared outside the try so the catch can disconnect a half-built client.
        object? api = null;
        var sw = Stopwatch.StartNew();
        try
        {
            api = CreateMt5Api(login, password, endpoint.Host, endpoint.Port, timeoutMs);
            SetMt5ConnectTimeout(api, timeoutMs);
            // The per-cluster-member timeout is capped at 6000ms, so timeoutMs=12000 gives 6000
            // and timeoutMs=4000 gives 4000.
            SetMt5IntField(api, "ConnectTimeoutForOneClusterMember", Math.Min(6000, timeoutMs));

            var stage = new ConnectStageBox();
            // Progress events write the stage name into the box from the client's side. The
            // polling loop below reads it to tell a dial that is advancing from one that has
            // stalled.
            AttachMt5Progress(api, stage);

            Console.Error.WriteLine($"[connect] dial {endpoint.Host}:{endpoint.Port} timeout={timeoutMs}ms");

            Exception? err = null;
            // Connect blocks, so it runs on a pool thread. Its exception is stored in err rather
            // than thrown, so this thread can keep polling and enforce its own deadlines.
            var dial = Task.Run(() =>
            {
                try { Refl.Method(_mt5Type!, "Connect", Type.EmptyTypes)?.Invoke(api, null); }
                catch (Exception ex) { err = ex; }
            });

            // Two deadlines apply: the hard one after timeoutMs, and the stall one after stallMs
            // unless progress is seen. Example: timeoutMs=12000 and stallMs=8000 give up at 8s if
            // the stage never changes.
            long start = Environment.TickCount64;
            long hardDeadline = start + timeoutMs;
            long stallDeadline = start + stallMs;
            const int pollMs = 40;
            string lastStage = stage.Stage;

            while (!dial.IsCompleted && Environment.TickCount64 < hardDeadline)
            {
                // Connected can turn true before Connect returns, so the wait ends as soon as it
                // does.
                if (Mt5IsConnected(api)) break;

                if (!string.Equals(stage.Stage, lastStage, StringComparison.Ordinal))
                {
                    lastStage = stage.Stage;
                    // Any stage other than "start" counts as progress and moves the stall deadline
                    // out to the hard deadline. A dial that has begun to advance is then cut off
                    // only by timeoutMs.
                    if (lastStage != "start") stallDeadline = hardDeadline;
                    Console.Error.WriteLine($"[connect] stage {lastStage} {endpoint.Host}:{endpoint.Port} {sw.ElapsedMilliseconds}ms");
                }
                else if (Environment.TickCount64 > stallDeadline)
                {
                    // With no stage change within stallMs, the client is disconnected, the dial
                    // task gets up to 1200ms to unwind, and the endpoint is treated as dead.
                    Console.Error.WriteLine($"[connect] stall {lastStage} {endpoint.Host}:{endpoint.Port} {sw.ElapsedMilliseconds}ms");
                    SafeTryDisconnect(api);
                    try { dial.Wait(1200); } catch {}
                    return null;
                }
                Thread.Sleep(pollMs);
            }

            // 零数据量地判可用：只看 api.Connected（超出 → 判死）。
            try { dial.Wait(500); } catch {}
            // err is read only after the short wait above, which gives Connect up to 500ms to
            // finish and record a failure. A Connect error fails the dial even if Connected became
            // true.
            if (err != null)
            {
                Console.Error.WriteLine($"[connect] fail {endpoint.Host}:{endpoint.Port} {sw.ElapsedMilliseconds}ms {err.GetType().Name}");
                SafeTryDisconnect(api);
                return null;
            }
            // Connected is checked once more with an 800ms grace period. This covers both an exit
            // on the hard deadline and a Connect that returned without error.
            if (!Mt5IsConnected(api) && !WaitMt5Connected(api, 800))
            {
                Console.Error.WriteLine($"[connect] fail {endpoint.Host}:{endpoint.Port} {sw.ElapsedMilliseconds}ms not-connected");
                SafeTryDisconnect(api);
                return null;
            }

            Console.Error.WriteLine($"[connect] up {endpoint.Host}:{endpoint.Port} {sw.ElapsedMilliseconds}ms");
            return api;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[connect] fail {endpoint.Host}:{endpoint.Port} {sw.ElapsedMilliseconds}ms {ex.GetType().Name}");
            SafeTryDisconnect(api);
            return null;
        }
    }

    /// <summary>
    /// The OnConnectProgress delegate type is known only at run time, so the handler is built as an
    /// expression tree that calls stage.SetStage(args.Progress.ToString()). If the event is
    /// missing, or its delegate doesn't take exactly two parameters, nothing is attached and the
    /// dial's stall check never sees progress. If args has no Progress field, Expression.Field
    /// throws into the caller's catch.
    /// </summary>
    private static void AttachMt5Progress(object api, ConnectStageBox stage)
    {
        var ev = api.GetType().GetEvent("OnConnectProgress");
        var handlerType = ev?.EventHandlerType;
        var invoke = handlerType?.GetMethod("Invoke");
        if (ev == null || handlerType == null || invoke == null) return;
        var ps = invoke.GetParameters();
        if (ps.Length != 2) return;
        var senderP = Expression.Parameter(ps[0].ParameterType, "sender");
        var argsP = Expression.Parameter(ps[1].ParameterType, "args");
        var progress = Expression.Field(argsP, "Progress");
        var body = Expression.Call(
            Expression.Constant(stage),
            typeof(ConnectStageBox).GetMethod(nameof(ConnectStageBox.SetStage))!,
            Expression.Call(progress, "ToString", Type.EmptyTypes));
        var lambda = Expression.Lambda(handlerType, body, senderP, argsP);
        var del = lambda.Compile();
        ev.AddEventHandler(api, del);
    }

    /// <summary>
    /// Reads Connected through reflection. A missing property, a null value or any exception all
    /// count as not connected.
    /// </summary>
    private static bool Mt5IsConnected(object api)
    {
        try { return Convert.ToBoolean(api.GetType().GetProperty("Connected")?.GetValue(api) ?? false); }
        catch { return false; }
    }

    /// <summary>
    /// Starts one connect task per endpoint at once and keeps the first client to reach Connected.
    /// Every other client that connects is disconnected, so at most one api leaves the race. gate
    /// marks that the race is decided, and gateLock makes the check-and-set atomic.
    /// </summary>
    private Mt5RaceWinner? TryMt5Race(
        ulong login,
        string password,
        IReadOnlyList<MtEndpoint> endpoints,
        int perEndpointTimeoutMs)
    {
        if (endpoints.Count == 0) return null;
        Console.Error.WriteLine($"[CymeRo:info] MT5 竞速连接 Top{endpoints.Count}…");

        var gate = new ManualResetEventSlim(false);
        object gateLock = new object();
        Mt5RaceWinner? winner = null;

        var tasks = endpoints.Select(ep => Task.Run(() =>
        {
            // A task that starts after a winner is chosen, or after the wait below has timed out,
            // does not connect at all.
            if (gate.IsSet) return;
            object? api = null;
            try
            {
                api = CreateMt5Api(login, password, ep.Host, ep.Port, perEndpointTimeoutMs);
                SetMt5ConnectTimeout(api, perEndpointTimeoutMs);
                Refl.Method(_mt5Type!, "Connect", Type.EmptyTypes)?.Invoke(api, null);
                if (!WaitMt5Connected(api, perEndpointTimeoutMs))
                {
                    SafeTryDisconnect(api);
                    return;
                }
                // 双重检查锁：保证只有一个 api 存活
                if (gate.IsSet)
                {
                    SafeTryDisconnect(api);
                    return;
                }
                lock (gateLock)
                {
                    if (gate.IsSet)
                    {
                        SafeTryDisconnect(api);
                        return;
                    }
                    winner = new Mt5RaceWinner(api, ep.Host, ep.Port);
                    gate.Set();
                }
            }
            catch
            {
                SafeTryDisconnect(api);
            }
        })).ToArray();

        // Waits for a winner for the per-endpoint timeout plus 2000ms; a timeout of 10000 gives
        // 12000ms.
        bool got = gate.Wait(perEndpointTimeoutMs + 2000);
        if (!got)
        {
            // On timeout the gate is set anyway, so clients that connect late fail the locked
            // check and disconnect themselves instead of becoming the winner.
            gate.Set();
        }
        // Loser tasks then get time to clean up: 1500ms after a win, otherwise a quarter of the
        // timeout with a floor of 2000ms (20000 gives 5000ms). Tasks still running after that are
        // no longer waited for.
        int waitMs = got ? 1500 : Math.Max(2000, perEndpointTimeoutMs / 4);
        try { Task.WaitAll(tasks, waitMs); } catch { }

        if (winner != null)
            Console.Error.WriteLine($"[CymeRo:info] MT5 竞速成功 {winner.Host}:{winner.Port}");
        else
            Console.Error.WriteLine("[CymeRo:info] MT5 竞速失败，进入串行回退");
        return winner;
    }

    /// <summary>
    /// Despite the name, connects to the MT4 endpoints strictly one after another and returns the
    /// first whose Connected is true. lastError holds the most recent failure, either an exception
    /// or a not-connected result. It stays null when the list is empty or the client type is
    /// unavailable.
    /// </summary>
    private Mt4RaceWinner? TryMt4Race(
        int login,
        string password,
        IReadOnlyList<MtEndpoint> endpoints,
        int perEndpointTimeoutMs,
        out Exception? lastError)
    {
        lastError = null;
        if (endpoints.Count == 0 || _mt4QuoteClientType == null) return null;

        // 按给定顺序逐个连接，单点超时限定在 8000~12000ms。
        int attemptMs = Math.Min(Math.Max(perEndpointTimeoutMs, 8000), 12000);
        Console.Error.WriteLine($"[CymeRo:info] MT4 依次连接 Top{endpoints.Count}，单点 {attemptMs}ms");

        foreach (var ep in endpoints)
        {
            object? api = null;
            try
            {
                Console.Error.WriteLine($"[connect_mt4] try {ep.Host}:{ep.Port}");
                // The client is constructed through reflection with (login, password, host, port).
                // A null instance moves on to the next endpoint without setting lastError.
                api = Activator.CreateInstance(_mt4QuoteClientType, login, password, ep.Host, ep.Port);
                if (api == null) continue;
                ApplyMt4WireEncoding(api);
                // The timeout is set before Connect so that it applies to this attempt. If the
                // type has no ConnectTimeout property, this step is skipped.
                _mt4QuoteClientType.GetProperty("ConnectTimeout")?.SetValue(api, attemptMs);
                Refl.Method(_mt4QuoteClientType, "Connect", Type.EmptyTypes)?.Invoke(api, null);
                bool connected = Convert.ToBoolean(_mt4QuoteClientType.GetProperty("Connected")?.GetValue(api) ?? false);
                if (!connected)
                {
                    lastError = new InvalidOperationException($"MT4 未连上 {ep.Host}:{ep.Port}");
                    TryDisconnect(api);
                    continue;
                }
                Console.Error.WriteLine($"[CymeRo:info] MT4 连接成功 {ep.Host}:{ep.Port}");
                return new Mt4RaceWinner(api, ep.Host, ep.Port);
            }
            catch (Exception ex)
            {
                lastError = ex;
                Console.Error.WriteLine($"[connect_mt4] fail {ep.Host}:{ep.Port} :: {FriendlyError(ex)}");
                TryDisconnect(api);
            }
        }
        Console.Error.WriteLine("[CymeRo:info] MT4 前几个接入点都未连上，进入串行回退");
        return null;
    }

    // =============================================================
    // 会话熔断：凭据错误或连续失败后停止重试
    // =============================================================

    private static bool IsCredentialError(Exception? ex)
    {
        // An exception counts as a credential failure when its FriendlyError text contains one of
        // these phrases, matched case-insensitively. A null exception never counts. A match makes
        // RecordFail open the breaker at once instead of counting.
        if (ex == null) return false;
        string msg = FriendlyError(ex);
        if (msg.Contains("INVALID_ACCOUNT", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("Invalid account", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("账号或密码错误", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("invalid password", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("SASL", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// A session is broken while it has an entry in _circuitBroken; ResetCircuit removes it.
    /// </summary>
    private bool IsCircuitBroken(string sessionId) => _circuitBroken.ContainsKey(sessionId);

    /// <summary>
    /// A credential error opens the breaker immediately and leaves the counter alone. Any other
    /// failure adds one to the session's count and opens the breaker on the eighth: 7 failures keep
    /// retrying, and the 8th stops retries. The count returns to zero only through ResetCircuit,
    /// which a successful self-heal calls.
    /// </summary>
    private void RecordFail(string sessionId, Exception ex)
    {
        if (IsCredentialError(ex))
        {
            _circuitBroken[sessionId] = 1;
            Console.Error.WriteLine("[CymeRo:warn] 熔断：凭据错误 " + sessionId + "，停止重试");
            return;
        }
        int n = _failCount.AddOrUpdate(sessionId, 1, (_, v) => v + 1);
        if (n >= MAX_CONSECUTIVE_FAILS)
        {
            _circuitBroken[sessionId] = 1;
            Console.Error.WriteLine($"[CymeRo:warn] 熔断：连续失败 {n} 次 {sessionId}，停止重试");
        }
    }

    /// <summary>
    /// Clears both the counter and the breaker, so the next failure counts from 1 again.
    /// </summary>
    private void ResetCircuit(string sessionId)
    {
        _failCount.TryRemove(sessionId, out _);
        _circuitBroken.TryRemove(sessionId, out _);
    }

    private void RememberAccessPoints(string sessionId, List<MtEndpoint> endpoints)
    {
        // Blank session ids and empty lists are ignored, which keeps any earlier entry. Otherwise
        // a copy is stored, so later changes to the caller's list don't reach it.
        if (string.IsNullOrWhiteSpace(sessionId) || endpoints.Count == 0) return;
        _healEndpoints[sessionId] = endpoints.ToList();
    }

    // =====================  MT5 连接自愈 =====================
    // 机制：连接监视（5s 轮询 api.Connected）→ 检测到死连接 → 异步多端点重连 →
    //       重建 session 缓存 + 重新预热品种符号。

    private void RememberForHeal(string sessionId, object api, List<MtEndpoint> healEndpoints, ulong login, string password, int connectTimeoutMs)
    {
        // Stores everything a self-heal needs to reconnect on its own: the live api, the endpoint
        // list (the same instance, not a copy), and the login, password and timeout in
        // SessionSecretBag. The prefixed keys keep login and timeout apart from the password,
        // which uses the bare session id.
        _liveApi[sessionId] = api;
        _healEndpoints[sessionId] = healEndpoints;
        SessionSecretBag.Remember(sessionId, password);
        SessionSecretBag.Remember("__heal_login__" + sessionId, login.ToString());
        SessionSecretBag.Remember("__heal_timeout__" + sessionId, connectTimeoutMs.ToString());
        // The watchdog has to start after _liveApi holds this api, because its loop ends as soon
        // as the stored api is a different one.
        StartConnWatchdog(sessionId, api);
    }

    private void StartConnWatchdog(string sessionId, object api)
    {
        // 常驻 5s 轮询：api Connected == false 则触发自愈。成本极低（单个属性读）。
        _ = Task.Run(() =>
        {
            try
            {
                // The loop ends once the session's live api is removed or replaced. A watchdog for
                // a replaced api can still fire once after its sleep; TryStartSelfHeal then steps
                // aside because _liveApi no longer holds deadApi.
                while (_liveApi.TryGetValue(sessionId, out var current) && current == api)
                {
                    Thread.Sleep(5000);
                    bool connected;
                    // If reading Connected throws, the watchdog stops without healing.
                    try { connected = Convert.ToBoolean(_mt5Type?.GetProperty("Connected", BindingFlags.Instance | BindingFlags.Public)?.GetValue(api) ?? false); }
                    catch { return; }
                    if (connected) continue;
                    Console.Error.WriteLine("[CymeRo:warn] MT5 连接已断开（连接监视）" + sessionId);
                    // Each watchdog requests one heal and exits. A successful heal starts a new
                    // watchdog for the new api.
                    TryStartSelfHeal(sessionId, api);
                    return;
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Starts at most one background heal per session by flipping the running flag from 0 to 1
    /// atomically. Every early exit puts the flag back to 0 so a later watchdog can try again. No
    /// heal starts when the breaker is open, no endpoints are stored, the login or password is
    /// empty, or the login isn't numeric. A missing or invalid timeout falls back to 20000ms.
    /// </summary>
    private void TryStartSelfHeal(string sessionId, object deadApi)
    {
        if (SelfHealAtomicCompareExchange(sessionId, 1, 0) != 0) return;
        if (IsCircuitBroken(sessionId)) { SelfHealAtomicSet(sessionId, 0); return; }
        if (!_healEndpoints.TryGetValue(sessionId, out var endpoints) || endpoints.Count == 0)
        { SelfHealAtomicSet(sessionId, 0); return; }
        var loginStr = SessionSecretBag.Recall("__heal_login__" + sessionId);
        var password = SessionSecretBag.Recall(sessionId);
        var timeoutStr = SessionSecretBag.Recall("__heal_timeout__" + sessionId);
        if (string.IsNullOrEmpty(loginStr) || string.IsNullOrEmpty(password)) { SelfHealAtomicSet(sessionId, 0); return; }
        if (!ulong.TryParse(loginStr, out var login)) { SelfHealAtomicSet(sessionId, 0); return; }
        int baseTimeout = int.TryParse(timeoutStr, out var t) ? t : 20000;

        _ = Task.Run(async () =>
        {
            try
            {
                // Each entry is a wait before one full pass over the endpoints. When the entries
                // run out, the heal gives up.
                foreach (var delay in SELF_HEAL_DELAYS_MS)
                {
                    await Task.Delay(delay);
                    // 期间若已有别的路径重连成功（活连接已换）则让位
                    if (_liveApi.TryGetValue(sessionId, out var now) && now != deadApi)
                    {
                        Console.Error.WriteLine("[CymeRo:info] MT5 自愈让位：会话已由其它路径重连 " + sessionId);
                        return;
                    }
                    Console.Error.WriteLine("[CymeRo:info] MT5 自愈重连尝试 " + sessionId + "…");
                    if (await TrySelfHealOnce(sessionId, login, password, endpoints, baseTimeout, deadApi))
                        return;
                }
                Console.Error.WriteLine("[CymeRo:warn] MT5 自愈重连已放弃 " + sessionId + "（全部尝试失败）");
            }
            finally
            {
                // The flag is cleared however the heal ends, whether by success, giving up,
                // stepping aside or an exception.
                SelfHealAtomicSet(sessionId, 0);
            }
        });
    }

    private async Task<bool> TrySelfHealOnce(string sessionId, ulong login, string password,
        List<MtEndpoint> endpoints, int baseTimeoutMs, object deadApi)
    {
        // The per-endpoint timeout is the base timeout clamped to 3000–8000ms: 20000 gives 8000,
        // and 2000 gives 3000.
        int perEpMs = Math.Min(Math.Max(baseTimeoutMs, 3000), 8000);
        // 依次尝试各端点；若活连接已被别的路径换掉则直接视为成功。
        foreach (var ep in endpoints)
        {
            // Checked before each endpoint: if another path has already put a different api into
            // _liveApi, the pass stops and reports success without dialing.
            if (_liveApi.TryGetValue(sessionId, out var cur) && cur != deadApi)
                return true;
            object? api = null;
            try
            {
                api = CreateMt5Api(login, password, ep.Host, ep.Port, perEpMs);
                SetMt5ConnectTimeout(api, perEpMs);
                Refl.Method(_mt5Type!, "Connect", Type.EmptyTypes)?.Invoke(api, null);
                if (!WaitMt5Connected(api, perEpMs))
                {
                    SafeTryDisconnect(api);
                    continue;
                }
                // 重连成功：缓存换成新活连接；品种符号预热放后台（不占请求线程）
                _liveApi[sessionId] = api;
                // The session handle is rebuilt around the new api; the platform is kept and the
                // other fields are reset to 0 or null. A session without a handle only has
                // _liveApi updated.
                if (_sessions.TryGetValue(sessionId, out var h))
                {
                    _sessions[sessionId] = new SessionHandle(h.Platform, api, 0, null, null, 0);
                    _ = Task.Run(() => SymbolResolver.Prime(api, h.Platform));
                }
                // The old client is disconnected only after the new one is installed. Success then
                // resets the breaker and starts a fresh watchdog on the new api.
                SafeTryDisconnect(deadApi);
                ResetCircuit(sessionId);
                Console.Error.WriteLine($"[CymeRo:info] MT5 自愈重连成功 {sessionId} via {ep.Host}:{ep.Port}");
                StartConnWatchdog(sessionId, api);
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[CymeRo:warn] MT5 自愈端点失败 {ep.Host}:{ep.Port}: {FriendlyError(ex)}");
                SafeTryDisconnect(api);
            }
        }
        return false;
    }

    /// <summary>
    /// Compare-and-exchange on the per-session flag, done under a lock on the dictionary. It writes
    /// value only when the current value (0 if absent) equals comparand, and it returns the value
    /// seen before. TryStartSelfHeal passes (1, 0), so a result of 0 means that caller won the
    /// flag.
    /// </summary>
    private int SelfHealAtomicCompareExchange(string sessionId, int value, int comparand)
    {
        lock (_selfHealRunning)
        {
            int cur = _selfHealRunning.GetOrAdd(sessionId, 0);
            if (cur == comparand)
            {
                _selfHealRunning[sessionId] = value;
                return comparand;
            }
            return cur;
        }
    }

    private void SelfHealAtomicSet(string sessionId, int value)
    {
        // Takes the same lock, so a plain set can't interleave with a compare-exchange.
        lock (_selfHealRunning) { _selfHealRunning[sessionId] = value; }
    }

    /// <summary>
    /// Keeps every endpoint in order. For each host name, it also appends every IPv4 address the
    /// name resolves to, with the same port and ":dns" added to the source. IP literals and names
    /// that fail to resolve add nothing, and IPv6 results are dropped. A name resolving to two IPv4
    /// addresses yields three entries: the name, then both addresses. Lookups block the calling
    /// thread.
    /// </summary>
    private static System.Collections.Generic.List<MtEndpoint> ExpandMt4EndpointsWithDns(System.Collections.Generic.List<MtEndpoint> endpoints)
    {
        var outList = new System.Collections.Generic.List<MtEndpoint>();
        foreach (var ep in endpoints)
        {
            AddEndpoint(outList, ep.Host, ep.Port, ep.Source);
            if (System.Net.IPAddress.TryParse(ep.Host, out _)) continue;
            System.Net.IPAddress[] v4;
            try
            {
                v4 = System.Net.Dns.GetHostAddresses(ep.Host);
            }
            catch (Exception) { continue; }
            foreach (var ip in v4)
            {
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                AddEndpoint(outList, ip.ToString(), ep.Port, ep.Source + ":dns");
            }
        }
        return outList;
    }

    // 自愈：每一轮全部接入点重试之前的等待（毫秒）；用完即放弃。
    private static readonly int[] SELF_HEAL_DELAYS_MS = { 500, 2000, 5000, 10000, 20000 };

    /// <summary>IP literals are dialled before names that need a DNS lookup.</summary>
    private static int Mt4HostPriority(string host) => System.Net.IPAddress.TryParse(host, out _) ? 0 : 1;

    /// <summary>The usual MT4 access ports in order: 443, 4433, 1950, 700, then any other.</summary>
    private static int Mt4PortPriority(int port) => port switch { 443 => 0, 4433 => 1, 1950 => 2, 700 => 3, _ => 4 };

    /// <summary>
    /// Where the address came from, most trusted first; a ":dns" expansion ranks with its base.
    /// </summary>
    private static int Mt4SourcePriority(string source)
    {
        var s = (source ?? "").Split(':')[0];
        return s switch
        {
            "host-field" => 0,
            "input" => 1,
            "broker-search" => 2,
            "online-access" => 3,
            "host-alt-port" => 4,
            "input-fallback" => 5,
            _ => 6,
        };
    }

    // MT4 接入点排序：依次按主机、端口、来源的优先级。
    private static System.Collections.Generic.List<MtEndpoint> PrioritizeMt4Endpoints(System.Collections.Generic.List<MtEndpoint> endpoints)
    {
        // OrderBy is stable, so endpoints with equal host, port and source priority keep their
        // input order.
        return endpoints
            .OrderBy(e => Mt4HostPriority(e.Host))
            .ThenBy(e => Mt4PortPriority(e.Port))
            .ThenBy(e => Mt4SourcePriority(e.Source))
            .ToList();
    }

    /// <summary>
    /// An explicit comment wins, then an automatic one built from the symbol, then fallback; each
    /// is limited to 31 characters. A JSON null or an empty or whitespace string gives "" rather
    /// than the automatic text, so a caller can clear the comment. A comment of any other kind,
    /// such as a number, is ignored and the symbol path is used.
    /// </summary>
    private static string ResolveOrderComment(JsonElement order, string fallback = "PairsTrading")
    {
        if (order.TryGetProperty("comment", out var c))
        {
            if (c.ValueKind == JsonValueKind.Null) return "";
            if (c.ValueKind == JsonValueKind.String)
            {
                var s0 = c.GetString();
                if (s0 is { Length: 0 }) return "";
                var s = s0?.Trim();
                // After trimming, a 40-character comment keeps its first 31 characters.
                return string.IsNullOrEmpty(s) ? "" : (s.Length <= 31 ? s : s.Substring(0, 31));
            }
        }
        // A symbol that is neither a string nor null makes GetString throw out of this method.
        string? symbol = order.TryGetProperty("symbol", out var s2) ? s2.GetString()?.Trim() : null;
        if (!string.IsNullOrEmpty(symbol))
        {
            var auto = "Pairs " + symbol;
            var shortName = "P " + symbol;
            // If "Pairs " plus the symbol is longer than 31, the shorter "P " form is used, cut to
            // 31. A 28-character symbol gives 34 characters with "Pairs ", so "P " plus the symbol
            // (30 characters) is returned.
            return auto.Length <= 31 ? auto : shortName.Substring(0, Math.Min(31, shortName.Length));
        }
        return fallback.Length <= 31 ? fallback : fallback.Substring(0, 31);
    }

    private static long ResolveOrderMagic(JsonElement order, long fallback = 234000L)
    {
        // A value that is not an integer fitting in Int64, such as a string, a fraction or an
        // out-of-range number, makes GetInt64 throw and the fallback is returned.
        if (order.TryGetProperty("magic", out var m) && m.ValueKind != JsonValueKind.Null)
        {
            try { return m.GetInt64(); }
            catch { return fallback; }
        }
        return fallback;
    }

    // MT5 报价：买用 ask，卖用 bid；缺一侧时退用另一侧。
    private static double TryMt5QuotePrice(object api, string symbol, string side)
    {
        // Subscribes first so a quote has a chance to arrive. The method then requests a quote
        // with a 1500ms wait and, if that fails, once more with 0. A result of 0.0 means no price.
        TryInvoke(api, "Subscribe", symbol);
        if (!TryMt5InvokeGetQuote(api, symbol, 1500, out double bid, out double ask))
            if (!TryMt5InvokeGetQuote(api, symbol, 0, out bid, out ask)) return 0.0;
        if (side.Equals("SELL", StringComparison.OrdinalIgnoreCase))
        {
            if (bid > 0) return bid;
            if (ask > 0) return ask;
            return 0.0;
        }
        if (ask > 0) return ask;
        if (bid > 0) return bid;
        return 0.0;
    }

    /// <summary>
    /// Close price fallback chain: a live quote for quoteSide, then a price read from the open
    /// order by ticket, then the caller's fallbackPrice, and finally three more quote tries 50ms
    /// apart. Returns 0.0 if all fail.
    /// </summary>
    private static double ResolveMt5ClosePrice(object api, string symbol, string quoteSide, long ticket, double fallbackPrice)
    {
        TryInvoke(api, "Subscribe", symbol);
        double q = TryMt5QuotePriceOnce(api, symbol, quoteSide);
        if (q > 0) return q;
        double op = TryMt5OpenedOrderPrice(api, ticket);
        if (op > 0) return op;
        if (fallbackPrice > 0) return fallbackPrice;
        for (int i = 0; i < 3; i++)
        {
            Thread.Sleep(50);
            q = TryMt5QuotePriceOnce(api, symbol, quoteSide);
            if (q > 0) return q;
        }
        return 0.0;
    }

    private static double TryMt5QuotePriceOnce(object api, string symbol, string side)
    {
        // Uses the same side rule as TryMt5QuotePrice, but it doesn't subscribe and its first wait
        // is 500ms, so it costs less to call repeatedly.
        if (!TryMt5InvokeGetQuote(api, symbol, 500, out double bid, out double ask))
            if (!TryMt5InvokeGetQuote(api, symbol, 0, out bid, out ask)) return 0.0;
        if (side.Equals("SELL", StringComparison.OrdinalIgnoreCase))
        {
            if (bid > 0) return bid;
            if (ask > 0) return ask;
            return 0.0;
        }
        if (ask > 0) return ask;
        if (bid > 0) return bid;
        return 0.0;
    }

    private static double TryMt5OpenedOrderPrice(object api, long ticket)
    {
        try
        {
            // Fetches the open order by ticket through reflection and returns the first positive
            // value of ClosePrice, PriceCurrent, OpenPrice and Price, in that order. A missing
            // method, a null order or any exception gives 0.0.
            var m = Refl.Method(api.GetType(), "GetOpenedOrder", new[] { typeof(long) });
            if (m == null) return 0.0;
            var po = m.Invoke(api, new object[] { ticket });
            if (po == null) return 0.0;
            foreach (var n in new[] { "ClosePrice", "PriceCurrent", "OpenPrice", "Price" })
            {
                double p = Convert.ToDouble(GetMemberValue(po, n) ?? 0.0);
                if (p > 0) return p;
            }
        }
        catch { }
        return 0.0;
    }

    private static string ResolvePendingOrderTypeName(JsonElement order, string side)
    {
        var rawType = "";
        if (order.TryGetProperty("orderType", out var ot) && ot.ValueKind == JsonValueKind.String) rawType = ot.GetString() ?? "";
        else if (order.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String) rawType = t.GetString() ?? "";
        // Normalises orderType, or type when orderType isn't a string: it upper-cases the text,
        // turns '-' and '_' into spaces and collapses runs of spaces. " buy_limit " becomes "BUY
        // LIMIT" and maps to BuyLimit, and "sell--stop" becomes "SELL STOP" and maps to SellStop.
        // Anything unknown, including a missing field, falls back to Buy or Sell from side.
        var type = rawType.Trim().ToUpperInvariant().Replace("-", " ").Replace("_", " ");
        type = string.Join(" ", type.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return type switch
        {
            "BUY LIMIT" or "BUYLIMIT" => "BuyLimit",
            "SELLLIMIT" or "SELL LIMIT" => "SellLimit",
            "BUY STOP" or "BUYSTOP" => "BuyStop",
            "SELL STOP" or "SELLSTOP" => "SellStop",
            "BUY" => "Buy",
            "SELL" => "Sell",
            _ => side.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "Sell" : "Buy"
        };
    }

    /// <summary>
    /// True only for the four pending names that ResolvePendingOrderTypeName can return; Buy and
    /// Sell are market types.
    /// </summary>
    private static bool IsPendingTypeName(string name) =>
        name is "BuyLimit" or "SellLimit" or "BuyStop" or "SellStop";

    private static string ResolveModifyOrderType(JsonElement modify, string side)
    {
        // Only a non-blank string orderType is parsed here and type is not consulted, so a modify
        // that carries only type gets the plain market type from side.
        if (modify.TryGetProperty("orderType", out var ot) && ot.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(ot.GetString()))
            return ResolvePendingOrderTypeName(modify, side);
        return side.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "Sell" : "Buy";
    }
}
