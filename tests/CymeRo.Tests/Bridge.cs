using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace CymeRo.Tests;

/// <summary>
/// The built program as a child process with its own SQLite folder: request lines go to stdin,
/// replies are matched by id and push lines are kept in arrival order.
/// </summary>
public sealed class Bridge : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentDictionary<string, JsonElement> _replies = new();
    private readonly List<JsonElement> _lines = new();
    private readonly object _gate = new();
    private readonly bool _ownsDataHome;
    private int _nextId;

    public string DataHome { get; }

    /// <summary>Starts the program; dataHome is kept when given (a second run over the same SQLite file), else a fresh one is made and removed.</summary>
    public Bridge(IDictionary<string, string>? environment = null, string? dataHome = null)
    {
        _ownsDataHome = dataHome == null;
        DataHome = dataHome ?? Directory.CreateTempSubdirectory("cymero-test-").FullName;
        var dll = typeof(Bridge).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CymeRoDll").Value!;
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.Environment["XDG_DATA_HOME"] = DataHome;
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) != null)
        {
            JsonElement element;
            try { element = JsonDocument.Parse(line).RootElement.Clone(); }
            catch { continue; }
            lock (_gate)
            {
                _lines.Add(element);
                if (element.TryGetProperty("id", out var id))
                    _replies[id.GetString()!] = element;
                Monitor.PulseAll(_gate);
            }
        }
    }

    public void SendRaw(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Sends the request with a fresh id and returns the whole reply line.</summary>
    public JsonElement Request(object request, int timeoutMs = 30000)
    {
        var node = JsonSerializer.SerializeToNode(request)!.AsObject();
        var id = node["id"]?.GetValue<string>() ?? "r" + Interlocked.Increment(ref _nextId);
        node["id"] = id;
        SendRaw(node.ToJsonString());
        return Reply(id, timeoutMs);
    }

    public JsonElement Reply(string id, int timeoutMs = 30000)
        => WaitLine(e => e.TryGetProperty("id", out var i) && i.GetString() == id, timeoutMs)
           ?? throw new TimeoutException("no reply for " + id);

    /// <summary>The data of a success reply; fails the test on an error reply.</summary>
    public JsonElement Ok(object request, int timeoutMs = 30000)
    {
        var reply = Request(request, timeoutMs);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    /// <summary>The message of an error reply; fails the test on a success reply.</summary>
    public string Error(object request, int timeoutMs = 30000)
    {
        var reply = Request(request, timeoutMs);
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("error").GetString()!;
    }

    /// <summary>The first line (reply or push) matching, waiting up to timeoutMs for it.</summary>
    public JsonElement? WaitLine(Func<JsonElement, bool> match, int timeoutMs, int skip = 0)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        lock (_gate)
        {
            while (true)
            {
                var found = _lines.Skip(skip).Where(match).Cast<JsonElement?>().FirstOrDefault();
                if (found != null) return found;
                var left = deadline - Environment.TickCount64;
                if (left <= 0) return null;
                Monitor.Wait(_gate, (int)Math.Min(left, 500));
            }
        }
    }

    public int LineCount
    {
        get { lock (_gate) return _lines.Count; }
    }

    /// <summary>Repeats the request until its reply satisfies done or the time runs out; returns the last reply.</summary>
    public JsonElement Poll(object request, Func<JsonElement, bool> done, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            var reply = Request(request);
            if (done(reply) || Environment.TickCount64 > deadline) return reply;
            Thread.Sleep(300);
        }
    }

    public void Dispose()
    {
        try
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000)) _process.Kill(true);
        }
        catch { }
        _process.Dispose();
        if (_ownsDataHome)
            try { Directory.Delete(DataHome, true); } catch { }
    }
}

/// <summary>A TCP listener on this machine standing for a broker access point; Close drops it and its connections.</summary>
public sealed class AccessPointListener : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentBag<TcpClient> _accepted = new();

    public AccessPointListener()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            try
            {
                while (true) _accepted.Add(_listener.AcceptTcpClient());
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    public int Port { get; }

    public string Address => "127.0.0.1:" + Port;

    /// <summary>A port on this machine with nothing listening on it.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var client in _accepted) client.Dispose();
    }
}
