/*
 * Stand-in for the link to a broker access point, shared by the MT4 and MT5 stand-ins: a TCP
 * connection to host:port (any listener on this machine stands in for the access point), held open
 * and watched, so Connected turns false when the access point closes it.
 */
using System.Net.Sockets;

namespace BrokerStandIn;

internal sealed class AccessPoint
{
    private TcpClient? _client;

    public bool Connected { get; private set; }

    /// <summary>Dials host:port within timeoutMs; an unreachable address throws.</summary>
    public void Open(string host, int port, int timeoutMs)
    {
        Close();
        var client = new TcpClient();
        try
        {
            if (!client.ConnectAsync(host, port).Wait(Math.Max(1, timeoutMs)) || !client.Connected)
                throw new TimeoutException($"connect to {host}:{port} timed out");
        }
        catch (Exception ex)
        {
            client.Dispose();
            var inner = ex is AggregateException { InnerException: { } i } ? i : ex;
            throw new InvalidOperationException($"Cannot connect to {host}:{port}: {inner.Message}", inner);
        }
        _client = client;
    }

    /// <summary>Marks the link up and watches it until the far side closes it.</summary>
    public void Up()
    {
        var client = _client ?? throw new InvalidOperationException("not connected");
        Connected = true;
        new Thread(() =>
        {
            try
            {
                var buffer = new byte[256];
                var stream = client.GetStream();
                while (stream.Read(buffer, 0, buffer.Length) > 0) { }
            }
            catch { }
            if (ReferenceEquals(client, _client)) Connected = false;
        }) { IsBackground = true, Name = "access-point-watch" }.Start();
    }

    public void Close()
    {
        Connected = false;
        var client = _client;
        _client = null;
        client?.Dispose();
    }

    public void Require()
    {
        if (!Connected) throw new InvalidOperationException("Not connected");
    }
}
