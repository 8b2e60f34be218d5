/*
 * Adapts the shared RtcMediaFactory page to the peer-media interface. Create opens one page
 * session per call and wraps it. The wrapper forwards the session's local ICE candidates to the
 * caller until Close unsubscribes them. It produces offers and answers, and when ICE reports no
 * path it asks the page for the session's local description instead. It can also read the active
 * candidate pair out of the raw WebRTC stats.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace Garvora.Peer;

/// <summary>Peer-медиа поверх <see cref="RtcMediaFactory"/>: одна сессия на звонок, SDP отдаётся вызывающему напрямую.</summary>
public sealed class RtcPeerMediaFactory(RtcMediaFactory page) : IPeerMediaFactory
{
    /// <summary>
    /// ICE state changes go to the caller's events, while the second callback is a no-op. A session
    /// that is not an RtcMediaSession makes the cast throw.
    /// </summary>
    public IPeerMedia Create(IReadOnlyList<IceServer> iceServers, bool relayOnly, IPeerMediaEvents events) =>
        new RtcPeerMedia(page, (RtcMediaSession)page.Create(iceServers, false, relayOnly, new MediaCallbacks(events.OnIceState, _ => { }, null)), events);
}

internal sealed class RtcPeerMedia : IPeerMedia
{
    private readonly RtcMediaFactory _page;
    private readonly RtcMediaSession _s;
    private readonly Action<string> _onCand;

    internal RtcMediaSession Session => _s;
    internal volatile bool Closed;

    public RtcPeerMedia(RtcMediaFactory page, RtcMediaSession s, IPeerMediaEvents events)
    {
        _page = page;
        _s = s;
        _onCand = events.OnLocalCandidate;
        // The handler is kept in a field so that Close removes exactly the delegate that was added
        // here.
        _s.LocalCandidate += _onCand;
    }

    public async Task<string> CreateOfferAsync()
    {
        try
        {
            return await _s.CreateOfferAsync(false, false).ConfigureAwait(false);
        }
        catch (IceNoPathException)
        {
            // On no ICE path, the session's current local description is fetched from the page, so
            // the caller still gets SDP instead of an exception.
            return await LocalSdp().ConfigureAwait(false);
        }
    }

    public async Task<string> CreateAnswerAsync(string remoteOffer)
    {
        try
        {
            return await _s.CreateAnswerAsync(remoteOffer, false).ConfigureAwait(false);
        }
        catch (IceNoPathException)
        {
            return await LocalSdp().ConfigureAwait(false);
        }
    }

    private async Task<string> LocalSdp()
    {
        JsonElement el = await _page.InvokeAsync(new JsonObject { ["op"] = "local", ["s"] = _s.Id }).ConfigureAwait(false);
        // A null result from the page becomes a VoipException.
        return el.GetString() ?? throw new VoipException("local description");
    }

    public Task SetRemoteAnswerAsync(string sdp) => _s.SetRemoteAnswerAsync(sdp, false);

    public Task AddRemoteCandidateAsync(string candidate) => _s.AddRemoteCandidateAsync(candidate);

    public void SetMuted(bool muted) => _s.SetMuted(muted);

    public async Task<SelectedPair?> SelectedPairAsync() => Select(await _s.RawStatsAsync().ConfigureAwait(false));

    internal static SelectedPair? Select(IReadOnlyList<StatEntry> stats)
    {
        // Grouping keeps the first entry for each Id, so duplicate ids do not make ToDictionary
        // throw.
        var byId = stats.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        // The transport's selectedCandidatePairId is preferred. Otherwise the first succeeded,
        // nominated pair is used. A JSON true reads as "True" through Attr.
        string? pairId = Attr(stats.FirstOrDefault(e => e.Type == "transport"), "selectedCandidatePairId");
        StatEntry? pair = pairId is not null && byId.TryGetValue(pairId, out StatEntry? p)
            ? p
            : stats.FirstOrDefault(e => e.Type == "candidate-pair" && Attr(e, "state") == "succeeded" && Attr(e, "nominated") == "True");
        if (pair is null) return null;
        StatEntry? local = byId.GetValueOrDefault(Attr(pair, "localCandidateId") ?? "");
        StatEntry? remote = byId.GetValueOrDefault(Attr(pair, "remoteCandidateId") ?? "");
        string? lt = Attr(local, "candidateType");
        string? rt = Attr(remote, "candidateType");
        // Without both candidate types there is no usable pair, and the method returns null.
        if (lt is null || rt is null) return null;
        // The address attribute is preferred over ip. relayProtocol stays null for non-relay
        // candidates.
        return new SelectedPair(lt, Attr(local, "address") ?? Attr(local, "ip"), rt, Attr(remote, "address") ?? Attr(remote, "ip"), Attr(local, "relayProtocol"), pair.Id);
    }

    /// <summary>
    /// JSON strings are returned as-is, and null or undefined become null. Other kinds are rendered
    /// with JsonElement.ToString, for example true becomes "True".
    /// </summary>
    internal static string? Attr(StatEntry? e, string k) =>
        e is not null && e.Attrs.TryGetValue(k, out JsonElement el)
            ? el.ValueKind == JsonValueKind.String ? el.GetString() : el.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : el.ToString()
            : null;

    public void Close()
    {
        Closed = true;
        // Unsubscribing before the session closes stops candidates from reaching the caller after
        // Close.
        _s.LocalCandidate -= _onCand;
        _s.Close();
    }
}
