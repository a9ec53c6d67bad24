/*
 * Reads newline-delimited JSON commands from stdin and answers status, ping and shield commands
 * inline. Every other command goes onto a worker queue. MT5 accounts with a session get their own
 * STA lane thread, which drains a realtime queue before a data queue. MT5 data reads without a
 * lane go to shared data workers, and everything else goes to a high or normal priority queue.
 * Trade commands first cancel the account's running heavy work and drop its queued heavy reads,
 * answering each dropped read with an error. Ping reports only measured TCP latency, cached per
 * account, and access scan probes the account's stored alternative endpoints.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class CymeRoHost
{
    /// <summary>
    /// Writer supplied by the caller and kept for protocol output; every diagnostic line in this
    /// class goes to Console.Error instead.
    /// </summary>
    private readonly TextWriter _protocolOut;

    // One dedicated STA thread owns COM calls; stdin/stdout stays async and non-blocking.
    private readonly Thread _staWorker;

    // COM jobs: fast commands use the main STA thread; slow get_history_orders uses a dedicated thread.
    private readonly ConcurrentDictionary<string, SessionHandle> _sessions = new();
    /// <summary>
    /// Receives non-lane jobs whose lane type passes IsHighPriorityAsync; the rest go to the normal
    /// queue below.
    /// </summary>
    private readonly ConcurrentQueue<AsyncJob> _highPriorityJobs = new();
    /// <summary>
    /// DropQueuedHeavyJobs also sweeps this queue, because heavy reads for accounts without a lane
    /// can end up here.
    /// </summary>
    private readonly ConcurrentQueue<AsyncJob> _normalPriorityJobs = new();

    // MT5 symbol catalog / heavy reads never enter _normalPriorityJobs, so open order + ticks stay responsive.
    private readonly Thread[] _dataWorkers;
    /// <summary>
    /// Shared by all DataWorkerLoop threads; TryDequeue hands each job to exactly one of them.
    /// </summary>
    private readonly ConcurrentQueue<AsyncJob> _dataJobs = new();
    /// <summary>
    /// AutoResetEvent releases one waiting thread per Set; the other data workers still pick up
    /// jobs when their 500 ms wait times out.
    /// </summary>
    private readonly AutoResetEvent _dataSignal = new(false);
    private readonly AutoResetEvent _workerSignal = new(false);
    /// <summary>
    /// Ids whose response has already been written, whether success, error or cancellation; the
    /// byte value is unused and the dictionary acts as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _completedRequestIds = new();

    /// <summary>
    /// RefreshApiTypes rebinds these three at startup and again after each shield unlock.
    /// </summary>
    private Type? _mt5Type;
    private Type? _mt4QuoteClientType;
    private Type? _mt4BrokerType;
    private static Encoding? _mt4WireEncoding;

    // Per-account FIFO lanes (Rt = order/close+positions, Data = rates/symbols/heavy reads).
    private readonly ConcurrentDictionary<string, AccountLane> _accountLanes = new(StringComparer.OrdinalIgnoreCase);
    private const int SlowPingThresholdMs = 200;
    private const int FastScanCooldownMs = 180_000;
    private const int FastScanMinGainMs = 80;
    /// <summary>
    /// Applied per PushSub request: only the first 40 names of one request are added.
    /// </summary>
    private const int PushMaxSymbols = 40;
    // Quote pushes: each symbol is read at most every PushSampleMs, an unchanged quote is re-sent
    // after PushKeepaliveMs, and no two pushes of a symbol come closer than PushMinIntervalMs.
    private const int PushSampleMs = 300;
    private const int PushKeepaliveMs = 5000;
    private const int PushMinIntervalMs = 250;
    private const int PosSampleMs = 1000;
    private const int Mt4QuoteCacheMs = 350;
    private const int Mt4QuoteFastRetryMs = 250;
    private const int Mt4QuoteFastWaitMs = 1800;
    // -2147483648 = 尚未 ping; ≥0 = C# TCP 测得的真实延迟(ms)。绝不估算。
    private volatile int _latencyMs = int.MinValue;
    /// <summary>
    /// An empty value makes Ping report the source as "tcp".
    /// </summary>
    private volatile string _latencySource = "";
    /// <summary>
    /// Ping blocks on this for up to 2200 ms, and only while no sample exists at all.
    /// </summary>
    private readonly ManualResetEventSlim _latencyReady = new(false);
    private readonly ConcurrentDictionary<string, long> _lastFastScanAt = new(StringComparer.OrdinalIgnoreCase);
    private int _latencyGen;                 // 账户切换时递增，旧探测结果直接丢弃
    private int _latencyBusy;
    private long _latencyAt;                 // 缓存时间
    /// <summary>
    /// Ping resets this to 0 whenever the probed account changes.
    /// </summary>
    private int _slowStreak;

    /// <summary>
    /// Maps account to symbol to push state; inner symbol keys ignore case, outer account keys use
    /// the default ordinal comparer.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, PushState>> _pushSubs = new();
    private readonly ConcurrentDictionary<string, string> _lastPosHash = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Account that the current latency sample belongs to; it starts null, so the first Ping for
    /// any session account resets the latency state.
    /// </summary>
    private string _latencyFor;

    // ═══════════════════════════════ 熔断与自愈状态 ═══════════════════════════════

    private const int MAX_CONSECUTIVE_FAILS = 8;
    private readonly ConcurrentDictionary<string, int> _failCount = new();

    /// <summary>
    /// The byte value is unused; membership alone marks an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _circuitBroken = new();

    // Candidate MT endpoints per account for self-healing / access scan.
    private readonly ConcurrentDictionary<string, List<MtEndpoint>> _healEndpoints = new();
    private readonly ConcurrentDictionary<string, int> _selfHealRunning = new();

    // 守护 worker / 控制面日志写 stderr，stdout 只给协议。

    // 活动 SDK 实例目录（按 accountId）
    private readonly ConcurrentDictionary<string, object> _liveApi = new();

    // 启动时只做类型绑定，并拉起 STA / Data worker 与推送循环。
    public CymeRoHost(TextWriter protocolOut) {
        // The constructor binds the types before any worker starts, and the log line in
        // RefreshApiTypes shows which types were found.
        _protocolOut = protocolOut;
        RefreshApiTypes();
        _staWorker = new Thread(StaWorkerLoop) { IsBackground = true, Name = "CymeRo-STA-Worker" };
        // The apartment state must be set before Start, because a started thread's apartment can
        // no longer be changed.
        if (OperatingSystem.IsWindows()) _staWorker.SetApartmentState(ApartmentState.STA);
        _staWorker.Start();

        // Defaults to two data workers. QUAVERIA_DATA_LANES is clamped to 1..4, so "0" gives 1 and "9"
        // gives 4, while an unset or non-numeric value keeps 2.
        var dataLaneCount = 2;
        if (int.TryParse(Environment.GetEnvironmentVariable("QUAVERIA_DATA_LANES"), out var envLanes)) {
            dataLaneCount = Math.Clamp(envLanes, 1, 4);
        }

        _dataWorkers = new Thread[dataLaneCount];
        for (var i = 0; i < dataLaneCount; i++) {
            var lane = new Thread(DataWorkerLoop) {
                IsBackground = true,
                Name = $"CymeRo-Data-Worker-{i + 1}",
            };
            // Data workers are STA as well, matching the main worker for the calls they make.
            if (OperatingSystem.IsWindows()) lane.SetApartmentState(ApartmentState.STA);
            lane.Start();
            _dataWorkers[i] = lane;
        }

        // The push loops start last, once all worker threads are already running.
        StartQuotePushLoop();
        StartPositionPushLoop();
    }

    // 反射目标类型按（程序集名, 类型名）只解析一次并缓存。
    private static Type ResolveType(string assemblySimpleName, string fullTypeName)
    {
        return Refl.ResolveTypeCached(assemblySimpleName, fullTypeName, ResolveTypeUncached);
    }

    /// <summary>
    /// Tries each candidate assembly name in turn. For each name it first searches assemblies
    /// already loaded under that simple name, then falls back to Type.GetType with "Type, Name",
    /// which lets the runtime load the assembly. It returns null only when no candidate yields the
    /// type.
    /// </summary>
    private static Type? ResolveTypeUncached(string assemblySimpleName, string fullTypeName)
    {
        foreach (var name in AsmNameCandidates(assemblySimpleName))
        {
            // Prefer types already loaded from the active assembly name.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Assembly names are compared ignoring case, but the type name lookup below is
                    // case-sensitive.
                    if (!string.Equals(asm.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var t = asm.GetType(fullTypeName, throwOnError: false, ignoreCase: false);
                    if (t != null)
                        return t;
                }
                catch
                {
                    // Ignore dynamic/reflection-only assemblies.
                }
            }

            var loaded = Type.GetType($"{fullTypeName}, {name}", throwOnError: false);
            if (loaded != null)
                return loaded;
        }

        return null;
    }

    // 会话在运行时常绑定真实程序集名（MicroQUAVERIANet1/2），返回包须兼容调用方请求的逻辑名。
    private static IEnumerable<string> AsmNameCandidates(string wanted)
    {
        // Yields the requested name first, then the other member of its alias pair. MicroQUAVERIANet2
        // pairs with mt5api, and MicroQUAVERIANet1 pairs with MT4ServerAPI, so "mt5api" yields mt5api
        // and then MicroQUAVERIANet2. Any other name yields only itself.
        yield return wanted;
        if (string.Equals(wanted, "MicroQUAVERIANet2", StringComparison.OrdinalIgnoreCase)
            || string.Equals(wanted, "mt5api", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(wanted, "MicroQUAVERIANet2", StringComparison.OrdinalIgnoreCase))
                yield return "MicroQUAVERIANet2";
            if (!string.Equals(wanted, "mt5api", StringComparison.OrdinalIgnoreCase))
                yield return "mt5api";
        }
        else if (string.Equals(wanted, "MicroQUAVERIANet1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(wanted, "MT4ServerAPI", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(wanted, "MicroQUAVERIANet1", StringComparison.OrdinalIgnoreCase))
                yield return "MicroQUAVERIANet1";
            if (!string.Equals(wanted, "MT4ServerAPI", StringComparison.OrdinalIgnoreCase))
                yield return "MT4ServerAPI";
        }
    }

    /// <summary>
    /// Splits "A.B, Lib, Version=1" into type "A.B" and assembly "Lib" (the first comma-delimited
    /// clause after the type). If there is no usable comma, or that lookup fails, the whole trimmed
    /// string goes to Type.GetType.
    /// </summary>
    private static Type? ResolveTypeAq(string assemblyQualifiedOrFull)
    {
        var n = (assemblyQualifiedOrFull ?? "").Trim();
        if (string.IsNullOrEmpty(n))
            return null;
        var comma = n.IndexOf(',');
        // A comma at position 0 leaves no type name, so such input skips straight to Type.GetType.
        if (comma > 0)
        {
            // "Type.FullName, AssemblySimpleName".
            var typeName = n[..comma].Trim();
            var asmClause = n[(comma + 1)..].Trim();
            var rightComma = asmClause.IndexOf(',');
            var asmName = rightComma >= 0 ? asmClause[..rightComma].Trim() : asmClause;
            var t = ResolveType(asmName, typeName);
            if (t != null)
                return t;
        }

        return Type.GetType(n, throwOnError: false);
    }

    private void RefreshApiTypes()
    {
        _mt5Type = ResolveType("mt5api", "mtapi.mt5.MT5API");
        _mt4QuoteClientType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.QuoteClient");
        _mt4BrokerType = ResolveType("MT4ServerAPI", "TradingAPI.MT4Server.Broker");
        Console.Error.WriteLine($"[shield] types mt5={_mt5Type != null} mt4={_mt4QuoteClientType != null} broker={_mt4BrokerType != null}");
    }

    private object ShieldUnlock(JsonElement root)
    {
        try
        {
            string? b64 = null;
            // Accepts either key_b64 or keyB64. Missing or blank values return an error, and
            // invalid base64 throws into the catch below.
            if (root.TryGetProperty("key_b64", out var k) || root.TryGetProperty("keyB64", out k))
                b64 = k.GetString();
            if (string.IsNullOrWhiteSpace(b64))
                return Error("shield_unlock missing key_b64");
            var key = Convert.FromBase64String(b64!.Trim());
            QuaveriaPakLoader.UnlockAndLoad(key);
            // Clears the decoded key bytes once loading returns, so they do not linger in managed
            // memory.
            CryptographicOperations.ZeroMemory(key);
            // Rebinds the types after loading, so the newly available assemblies are found by the
            // later commands.
            RefreshApiTypes();
            return Ok(new
            {
                shieldUnlocked = QuaveriaPakLoader.IsUnlocked,
                mt5Loaded = _mt5Type != null,
                mt4Loaded = _mt4QuoteClientType != null,
            });
        }
        catch (Exception e)
        {
            return Error("shield unlock failed: " + e.Message);
        }
    }

    private object ShieldLock()
    {
        QuaveriaPakLoader.Lock();
        return Ok(new { shieldUnlocked = false });
    }

    public async Task RunAsync()
    {
        string? line;
        // The loop ends when ReadLineAsync returns null, which happens at end of input.
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            // Blank lines get no response at all.
            if (string.IsNullOrWhiteSpace(line)) continue;

            string? requestId = null;
            try
            {
                // If parsing fails here, requestId is still null and the error response carries no
                // id.
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Only a string id is echoed back, so a numeric id is treated as absent.
                if (root.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String) requestId = idElement.GetString();
                // A missing "type" property throws, and the catch reports it under the id already
                // read.
                var type = root.GetProperty("type").GetString() ?? "";
                Console.Error.WriteLine("[stdin] recv type=" + type + " id=" + (requestId ?? "-"));

                // status/ping/shield 直接快答，绝不进队列、不等 worker。
                // 其余命令异步排队：连接慢、行情、下单都不阻塞 stdin 读线程。
                if (string.Equals(type, "status", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "ping", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "shield_unlock", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "shield_lock", StringComparison.OrdinalIgnoreCase))
                {
                    // Answered on this reader thread, so these commands never wait behind queued
                    // work.
                    Write(ProcessCommand(type, root), requestId);
                }
                else
                    EnqueueAsyncJob(line, requestId, type);
            }
            catch (Exception ex) {
                Write(Error(FriendlyError(ex)), requestId);
            }
        }
    }

    // Trade/quote is current-operation priority. History orders stay off the O/Q fast path.
    private static bool IsHighPriorityAsync(string type)
        => type is "connect_mt5" or "order_close" or "calc_volume" or "disconnect"
            or "order_send" or "get_positions" or "get_account_info" or "get_symbol_quote"
            or "get_server_time" or "order_close_all" or "get_pair_quotes" or "list_symbols"
            // 改价/删挂单必须和下单一样不被历史订单/K线饿死。
            or "order_modify" or "order_delete" or "get_pending_orders" or "get_symbol_quotes";

    // Rates, symbol catalog, swaps and heavy reads run on the Data lane.
    private static bool IsDataLaneCommand(string type)
        => type is "get_rate_one" or "list_symbols" or "get_rates_batch" or "get_rate_before"
            or "get_rates_pair" or "get_history_orders" or "get_symbol_swaps" or "get_account_info_heavy";

    /// <summary>
    /// Routing order is: an MT5 account lane if one exists, then the shared data workers, then the
    /// high or normal queue. list_symbols is both high priority and data-lane, so it reaches the
    /// high queue only when the account is not an MT5 session.
    /// </summary>
    private void EnqueueAsyncJob(string line, string? requestId, string type)
    {
        // get_account_info with includeCashflow true becomes get_account_info_heavy. That moves it
        // onto the data lane and makes it droppable by trade commands.
        var laneType = type;
        if (string.Equals(type, "get_account_info", StringComparison.OrdinalIgnoreCase)
            && LineHasIncludeCashflow(line))
            laneType = "get_account_info_heavy";

        // Only the routing type changes; the line keeps "type": "get_account_info", and the
        // workers read the type from the line.
        var job = new AsyncJob(line, requestId, laneType);
        var accountId = TryGetAccountId(line);

        // Running heavy work is signalled first, then queued heavy jobs are removed, and only then
        // is the trade job queued. That order means the trade never waits behind them.
        if (IsTradeInterrupt(type))
            HeavyWorkCancel.Cancel(accountId);

        if (IsTradeInterrupt(type))
            DropQueuedHeavyJobs(accountId);

        var mt5Lane = LaneFor(accountId);
        if (mt5Lane != null)
        {
            (IsDataLaneCommand(laneType) ? mt5Lane.Data : mt5Lane.Rt).Enqueue(job);
            // StartLaneThread is a no-op after the first call for a lane, so it is safe to call
            // for every job.
            StartLaneThread(mt5Lane, accountId!);
            mt5Lane.Signal.Set();
            return;
        }

        // MT5 data-lane reads without an account lane go to the shared data workers.
        if (IsDataLaneCommand(laneType) && IsMt5AccountId(accountId))
        {
            _dataJobs.Enqueue(job);
            _dataSignal.Set();
            return;
        }

        if (IsHighPriorityAsync(laneType))
            _highPriorityJobs.Enqueue(job);
        else
            _normalPriorityJobs.Enqueue(job);

        _workerSignal.Set();

        // 连接看门狗：worker 卡住时由后台 task 兜底。
        if (type == "connect_mt5" && !string.IsNullOrWhiteSpace(requestId))
            _ = Task.Run(() => ConnectWatchdog(requestId!));
    }

    private static bool IsTradeInterrupt(string type)
        => type is "order_send" or "order_close" or "order_close_all" or "order_modify" or "order_delete";

    // charts 的 get_rate_before 必须留在 Data 车道。丢弃它会让客户端看上去“卡住”。
    private static bool IsHeavyQueuedType(string type)
        => type is "get_history_orders" or "get_account_info_heavy";

    /// <summary>
    /// Only a JSON literal true counts; the string "true", a missing property or an unparseable
    /// line all give false.
    /// </summary>
    private static bool LineHasIncludeCashflow(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.TryGetProperty("includeCashflow", out var a)
                   && a.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    // 交易命令入队前：丢掉该账户仍在排队的重查询（含未开始的 history）。
    private void DropQueuedHeavyJobs(string? accountId)
    {
        // Drains the whole queue and keeps every job except matching heavy reads, then re-enqueues
        // the kept jobs in their original order.
        void Filter(ConcurrentQueue<AsyncJob> q)
        {
            var keep = new List<AsyncJob>();
            while (q.TryDequeue(out var j))
            {
                if (IsHeavyQueuedType(j.Type))
                {
                    var acct = TryGetAccountId(j.Line);
                    // A null accountId matches heavy jobs for every account.
                    if (accountId == null
                        || string.Equals(acct, accountId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(j.RequestId))
                        {
                            // Each dropped job still gets a response and is marked completed, so
                            // callers waiting on that id receive an answer.
                            Write(Error("cancelled: realtime priority"), j.RequestId);
                            _completedRequestIds[j.RequestId!] = 1;
                        }

                        Console.Error.WriteLine("[heavy] dropped queued " + j.Type + " id=" + (j.RequestId ?? "-"));
                        continue;
                    }
                }

                keep.Add(j);
            }

            foreach (var k in keep)
                q.Enqueue(k);
        }

        // The high-priority queue and lane Rt queues are not filtered, because neither heavy type
        // is ever routed to them.
        Filter(_normalPriorityJobs);
        Filter(_dataJobs);
        if (!string.IsNullOrWhiteSpace(accountId) && _accountLanes.TryGetValue(accountId, out var lane))
            Filter(lane.Data);
    }

    private static string? TryGetAccountId(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            // A non-string accountId makes GetString throw; the catch turns that into null.
            return root.TryGetProperty("accountId", out var prop) ? prop.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The platform comparison is exact and case-sensitive, so only a session with Platform "MT5"
    /// counts.
    /// </summary>
    private bool IsMt5AccountId(string? accountId)
        => !string.IsNullOrWhiteSpace(accountId)
           && _sessions.TryGetValue(accountId, out var s)
           && s.Platform == "MT5";

    private AccountLane? LaneFor(string? accountId)
    {
        if (!IsMt5AccountId(accountId)) return null;
        // Lanes are created lazily, and the case-insensitive key means "ABC" and "abc" share one
        // lane.
        return _accountLanes.GetOrAdd(accountId!, _ => new AccountLane());
    }

    private void StartLaneThread(AccountLane lane, string accountId)
    {
        // Only the caller that flips ThreadStarted from 0 to 1 creates the thread.
        if (Interlocked.CompareExchange(ref lane.ThreadStarted, 1, 0) != 0) return;
        var t = new Thread(() => AccountLaneLoop(lane, accountId))
        {
            IsBackground = true,
            Name = "CymeRo-Lane-" + accountId,
        };
        if (OperatingSystem.IsWindows()) t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    private void AccountLaneLoop(AccountLane lane, string accountId)
    {
        while (!lane.Stopped)
        {
            lane.Signal.WaitOne(500);
            // Because of short-circuit evaluation, Data is tried only when Rt is empty, so each
            // job taken gives realtime work precedence.
            while (!lane.Stopped && (lane.Rt.TryDequeue(out var job) || lane.Data.TryDequeue(out job)))
            {
                try
                {
                    using var document = JsonDocument.Parse(job.Line);
                    var root = document.RootElement;
                    // job.Type is only a fallback for a null "type"; a heavy get_account_info
                    // still runs under its original type.
                    var type = root.GetProperty("type").GetString() ?? job.Type;
                    Console.Error.WriteLine($"[lane:{accountId}] start {type} id={job.RequestId ?? "-"}");
                    var response = ProcessCommand(type, root);
                    Write(response, job.RequestId);
                    if (!string.IsNullOrWhiteSpace(job.RequestId))
                        _completedRequestIds[job.RequestId!] = 1;
                }
                catch (Exception ex)
                {
                    Write(Error(FriendlyError(ex)), job.RequestId);
                    if (!string.IsNullOrWhiteSpace(job.RequestId))
                        _completedRequestIds[job.RequestId!] = 1;
                    Console.Error.WriteLine($"[lane:{accountId}] error {job.Type}: {FriendlyError(ex)}");
                }
            }

            // The lane exits when stopped, or once its session is gone and both queues are empty,
            // and it removes its own registry entry, never a newer lane made for the same account.
            if (lane.Stopped || (_sessions.ContainsKey(accountId) == false && lane.Rt.IsEmpty && lane.Data.IsEmpty))
            {
                _accountLanes.TryRemove(new KeyValuePair<string, AccountLane>(accountId, lane));
                return;
            }
        }
    }

    private void TeardownAccountLane(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        if (_accountLanes.TryRemove(accountId, out var lane))
        {
            // The loop checks Stopped before each dequeue, so jobs still queued are not run after
            // this; each of them is answered here instead, as dropped heavy jobs are.
            lane.Stopped = true;
            lane.Signal.Set();
            while (lane.Rt.TryDequeue(out var job) || lane.Data.TryDequeue(out job))
            {
                if (string.IsNullOrWhiteSpace(job.RequestId)) continue;
                Write(Error("cancelled: account disconnected"), job.RequestId);
                _completedRequestIds[job.RequestId!] = 1;
            }
        }
    }

    private void DataWorkerLoop()
    {
        while (true)
        {
            // The 500 ms timeout lets a worker find jobs even when another worker consumed the
            // Set.
            _dataSignal.WaitOne(500);
            while (_dataJobs.TryDequeue(out var job))
            {
                try
                {
                    using var document = JsonDocument.Parse(job.Line);
                    var root = document.RootElement;
                    var type = root.GetProperty("type").GetString() ?? job.Type;
                    Console.Error.WriteLine("[data-worker] start " + type + " id=" + (job.RequestId ?? "-"));
                    var response = ProcessCommand(type, root);
                    Write(response, job.RequestId);
                    if (!string.IsNullOrWhiteSpace(job.RequestId))
                        _completedRequestIds[job.RequestId!] = 1;
                    Console.Error.WriteLine("[data-worker] done " + type + " id=" + (job.RequestId ?? "-"));
                }
                catch (Exception ex)
                {
                    // The job queue runs independent of the main loop - exceptions could crash
                    // this thread and cause a process crash without logging. Write error response
                    // if possible, or just log and continue.
                    Write(Error(FriendlyError(ex)), job.RequestId);
                    if (!string.IsNullOrWhiteSpace(job.RequestId))
                        _completedRequestIds[job.RequestId!] = 1;
                    Console.Error.WriteLine("[data-worker] error " + job.Type + ": " + FriendlyError(ex));
                }
            }
        }
    }

    /// <summary>The success envelope; data may carry its own error field, so "ok" decides.</summary>
    private static object Ok(object? data) => new Dictionary<string, object?> { ["ok"] = true, ["data"] = data };

    private static object Error(string message) => new Dictionary<string, object?> { ["ok"] = false, ["error"] = message };

    /// <summary>The innermost message under reflection and task wrappers, in the library's own words.</summary>
    private static string FriendlyError(Exception ex)
    {
        while (ex is TargetInvocationException or AggregateException && ex.InnerException != null)
            ex = ex.InnerException;
        return ex.Message;
    }

    /// <summary>Throws for a blank or unknown account id, so handlers can use the result directly.</summary>
    private SessionHandle Session(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || !_sessions.TryGetValue(accountId, out var session))
            throw new InvalidOperationException("未登录");
        return session;
    }

    /// <summary>
    /// A JSON integer clamped to min..max; a missing, null or non-integer value gives def.
    /// </summary>
    private static int JsonIntOrDefault(JsonElement o, string name, int def, int min = int.MinValue, int max = int.MaxValue)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var el)
            || el.ValueKind != JsonValueKind.Number || !el.TryGetInt64(out var v))
            return def;
        return (int)Math.Clamp(v, min, max);
    }

    /// <summary>
    /// Returns def when the variable is unset or not an integer; otherwise the value is clamped, so
    /// with min 1 and max 4 the value 10 gives 4.
    /// </summary>
    private static int ClampEnvInt(string key, int def, int min, int max)
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable(key), out var n)) return def;
        return Math.Clamp(n, min, max);
    }

    // ═══════════════════════════════ 推送订阅 ═══════════════════════════════

    private object PushSub(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString();
        var symbols = new List<string>();
        if (root.TryGetProperty("symbols", out var symsEl) && symsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in symsEl.EnumerateArray())
            {
                // Names are trimmed, and blank entries are skipped.
                var n = s.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(n)) symbols.Add(n);
            }
        }

        if (string.IsNullOrWhiteSpace(accountId) || symbols.Count == 0)
            return Error("accountId and symbols required");

        var set = _pushSubs.GetOrAdd(accountId, _ => new ConcurrentDictionary<string, PushState>(StringComparer.OrdinalIgnoreCase));
        // TryAdd leaves an existing symbol's PushState untouched, so re-subscribing never resets
        // it.
        foreach (var sym in symbols.Take(PushMaxSymbols))
            set.TryAdd(sym, new PushState());

        Console.Error.WriteLine($"[push] sub account={accountId} symbols={symbols.Count}");
        // Reports the account's total subscribed set, not just this request's symbols.
        return Ok(new { subscribed = set.Count });
    }

    private object PushUnsub(JsonElement root)
    {
        var accountId = root.GetProperty("accountId").GetString();
        if (string.IsNullOrWhiteSpace(accountId)) return Error("accountId required");

        // The whole symbol set for the account is removed, and the response is the same whether or
        // not a subscription existed.
        if (!_pushSubs.TryRemove(accountId, out var set))
            return Ok(new { subscribed = 0 });
        Console.Error.WriteLine($"[push] unsub account={accountId} symbols={set.Count}");
        return Ok(new { subscribed = 0 });
    }

    // ═══════════════════════════════ ping ═══════════════════════════════
    // 只上报 TCP 真实测得的延迟，禁止任何估算/随机值。
    // 缓存过期或无样本时才发一次探测，否则拿当前缓存。
    private object Ping(JsonElement root)
    {
        // 当前操作账户优先：TCP 到该账户的 Host:Port，与登录连同一目标。
        // 没有 accountId 时只返回缓存。
        string? accountId = null;
        if (root.TryGetProperty("accountId", out var aIdEl) && aIdEl.ValueKind == JsonValueKind.String)
            accountId = aIdEl.GetString();

        string? platformLabel = "";
        // Probing happens only for an account with a session; otherwise the code falls through to
        // report whatever sample is cached.
        if (!string.IsNullOrWhiteSpace(accountId) && _sessions.TryGetValue(accountId!, out var ph))
        {
            platformLabel = ph.Platform ?? "";
            // 一次探测只服务当前账户：账户换了，旧样本作废，重新测
            if (!string.Equals(_latencyFor, accountId, StringComparison.Ordinal))
            {
                // Switching accounts discards the old sample and bumps the generation, so an
                // in-flight probe for the previous account cannot publish its result.
                _latencyFor = accountId;
                _latencyMs = int.MinValue;
                Interlocked.Exchange(ref _latencyAt, 0);
                Interlocked.Exchange(ref _slowStreak, 0);
                Interlocked.Increment(ref _latencyGen);
            }
            var host = ph.Mt4Host;
            var port = ph.Mt4Port;
            if (string.IsNullOrWhiteSpace(host) && ph.Api != null)
            {
                host = ReadStringMember(ph.Api, "Host", "ServerHost");
                // Parsed as port > 0 ? port : (member ?? 443), so an existing port wins, then Port
                // or ServerPort, then 443.
                port = port > 0 ? port : ReadIntMember(ph.Api, "Port", "ServerPort") ?? 443;
            }
            // With no sample the age is int.MaxValue, which always counts as stale below.
            var age = _latencyAt == 0
                ? int.MaxValue
                : (int)(Environment.TickCount64 - Interlocked.Read(ref _latencyAt));

            var noSample = _latencyMs == int.MinValue;

            // 节点未知时不探测，绝不去测一个本账户没连的节点。
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                return Ok(new
                {
                    pong = true,
                    // int.MinValue 是内部 sentinel，不序列化给调用方
                    pingMs = -1,
                    source = "none",
                    platform = platformLabel,
                    ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            }

            // 无样本 / 过期(>12s) → 探当前账户。
            var genNow = Volatile.Read(ref _latencyGen);
            // A probe starts when there is no sample or the sample is older than 12000 ms; genNow
            // ties the probe to the current account generation.
            if (noSample || age > 12000) KickLatencyProbe(accountId!, host, port, genNow);
            // 只有从没测到过才阻塞，最多 2.2s；用 Event 而非轮询
            if (noSample) _latencyReady.Wait(2200);
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Reached both after a timed-out first wait and for calls without a session account.
        if (_latencyMs == int.MinValue)
        {
            // 无 TCP 样本：不上报假数
            return Ok(new { pong = true, pingMs = -1, source = "none", platform = platformLabel, ts = nowMs });
        }

        // The sample age is reported next to the value, so callers can judge how fresh it is.
        var sampleAge = _latencyAt == 0 ? 0 : (int)(Environment.TickCount64 - Interlocked.Read(ref _latencyAt));
        return Ok(new { pong = true, pingMs = _latencyMs, source = string.IsNullOrEmpty(_latencySource) ? "tcp" : _latencySource, platform = platformLabel, ageMs = sampleAge, ts = nowMs });
    }

    // 按当前账户平台探测自愈候选节点，并标出当前连接的节点。
    private object AccessScan(JsonElement root)
    {
        string? accountId = root.TryGetProperty("accountId", out var aIdEl) && aIdEl.ValueKind == JsonValueKind.String
            ? aIdEl.GetString()
            : null;
        if (string.IsNullOrWhiteSpace(accountId))
            return Error("accountId required");
        if (!_sessions.TryGetValue(accountId!, out var s))
            return Error("未登录");
        // An account with no stored endpoints gets an empty row list rather than an error.
        if (!_healEndpoints.TryGetValue(accountId!, out var eps) || eps.Count == 0)
            return Ok(new { platform = s.Platform, current = "", rows = Array.Empty<object>() });
        List<object> rows;
        var (host, port) = CurrentEndpoint(s);
        var isMt5 = string.Equals(s.Platform, "MT5", StringComparison.OrdinalIgnoreCase);
        // Endpoints with a blank host or a non-positive port are dropped. Duplicates by host:port,
        // ignoring case, keep only their first entry before probing.
        rows = ProbeEndpoints(eps
                .Where(e => !string.IsNullOrWhiteSpace(e.Host) && e.Port > 0)
                .GroupBy(e => $"{e.Host}:{e.Port}", StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList(), isMt5, 800)
            .Select(p => (object)new
            {
                host = p.Host,
                port = p.Port,
                access = p.Address,
                pingMs = p.PingMs,
                current = string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase)
                          && p.Port == port,
            })
            .ToList();
        Console.Error.WriteLine($"[access] scan {s.Platform} n={rows.Count} current={host}:{port}");
        // current is empty when the session's endpoint is unknown.
        return Ok(new { platform = s.Platform, current = port > 0 && !string.IsNullOrWhiteSpace(host) ? $"{host}:{port}" : "", rows = rows });
    }
}
