using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Voip;

namespace VelreVan.Tests.Calls;

/// <summary>A SIP server on a UDP port of 127.0.0.1 for the engine tests; a retransmitted datagram is read once.</summary>
internal sealed class UdpPbx : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly HashSet<string> _seen = [];
    private IPEndPoint? _phone;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>The next new message that matches (any, without <paramref name="want"/>); others are passed over.</summary>
    public async Task<SipMessage> NextAsync(Func<SipMessage, bool>? want = null)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var d = await _udp.ReceiveAsync(cts.Token);
            _phone = d.RemoteEndPoint;
            var text = Encoding.UTF8.GetString(d.Buffer);
            if (text.Trim().Length == 0) continue;
            var m = SipMessage.Parse(text);
            if (_seen.Add(m.Header("Via") + "|" + m.Header("CSeq") + "|" + m.StatusCode) && (want == null || want(m))) return m;
        }
    }

    /// <summary>The status of the next response to a request of this method; other traffic is passed over.</summary>
    public async Task<int> StatusForAsync(string method)
    {
        while (true)
            if (await NextAsync() is { StatusCode: > 0 } r && r.Header("CSeq")!.EndsWith(method)) return r.StatusCode;
    }

    public async Task SendAsync(SipMessage m) => await _udp.SendAsync(m.Encode(), _phone);

    public Task ReplyAsync(SipMessage req, int code, string reason, Action<SipMessage>? extra = null)
    {
        var r = SipMessage.Response(code, reason);
        foreach (var v in req.HeaderAll("Via")) r.Add("Via", v);
        var to = req.Header("To")!;
        r.Add("From", req.Header("From")!).Add("To", to.Contains("tag=") ? to : to + ";tag=pbx1")
            .Add("Call-ID", req.CallId!).Add("CSeq", req.Header("CSeq")!);
        extra?.Invoke(r);
        return SendAsync(r);
    }

    public void Dispose() => _udp.Dispose();
}
