namespace Garvora.Voip;

/// <summary>A snapshot of the active call's media quality, derived from WebRTC stats.</summary>
public sealed record MediaStats
{
    /// <summary>
    /// Null when the client's stats report has no codec entry for the active audio stream; every
    /// member here stays null unless its source statistic was reported.
    /// </summary>
    public string? Codec { get; init; }
    /// <summary>
    /// Round-trip time in milliseconds; a null value means no sample was taken, so it must not be
    /// read as zero delay.
    /// </summary>
    public double? RttMs { get; init; }
    /// <summary>
    /// Inbound jitter in milliseconds, so browser values reported in seconds need scaling by 1000
    /// before they land here.
    /// </summary>
    public double? JitterMs { get; init; }
    /// <summary>
    /// Cumulative count for the whole call, so loss over an interval takes the difference between
    /// two snapshots.
    /// </summary>
    public long? PacketsLost { get; init; }
    /// <summary>
    /// Also cumulative; together with PacketsLost it gives the loss ratio, e.g. 20 lost out of 980
    /// received is 20 / (980 + 20) = 2%.
    /// </summary>
    public long? PacketsReceived { get; init; }
    public long? PacketsSent { get; init; }
    /// <summary>
    /// Byte counters only grow during a call, so a smaller value in a later snapshot points to a
    /// new or restarted stream.
    /// </summary>
    public long? BytesReceived { get; init; }
    public long? BytesSent { get; init; }
    /// <summary>
    /// Inbound level from 0.0 to 1.0, independent of MicLevel; silence from the remote side and a
    /// missing reading are told apart only by null.
    /// </summary>
    public double? AudioLevelIn { get; init; }
    /// <summary>
    /// Cumulative energy, so only the change between two snapshots says anything about recent
    /// audio.
    /// </summary>
    public double? TotalAudioEnergyIn { get; init; }

    /// <summary>
    /// WebRTC ICE agent state (<c>new</c>/<c>checking</c>/<c>connected</c>/<c>completed</c>/<c>failed</c>/<c>disconnected</c>
    /// /<c>closed</c>) for the active candidate pair, when exposed by the client via
    /// <c>__garvora_voip_ice_state</c>.
    /// </summary>
    public string? IceState { get; init; }

    /// <summary>Selected candidate-pair description, e.g. <c>host↔host</c>, <c>srflx↔srflx</c>, <c>relay↔relay</c>.</summary>
    public string? SelectedPair { get; init; }

    /// <summary>
    /// The selected pair's local candidate type (<c>host</c>/<c>srflx</c>/<c>prflx</c>/<c>relay</c>), when the client
    /// reports it via <c>__garvora_voip_local_type</c>. A <c>relay</c> value means the media path is TURN —
    /// used when <see cref="SelectedPair"/> is unavailable on a client that doesn't stringify the pair.
    /// </summary>
    public string? SelectedLocalType { get; init; }

    /// <summary>
    /// The relay protocol the media actually used (<c>udp</c>/<c>tcp</c>/<c>tls</c>, or <c>turns</c> for TLS), when
    /// reported via <c>__garvora_voip_relay_protocol</c>.
    /// </summary>
    public string? RelayProtocol { get; init; }

    /// <summary>
    /// Number of <c>restartIce()</c> calls made across the call, when the client reports them via
    /// <c>__garvora_voip_ice_restarts</c>. A "connection quality" signal — frequent restarts mean the path is unstable
    /// even if we're not currently failed.
    /// </summary>
    public int? IceRestarts { get; init; }

    /// <summary>
    /// Whether ICE gathering ran in <c>iceTransportPolicy: relay</c> mode for this call. When <c>true</c>, the absence
    /// of any non-relay candidate in <see cref="LastGather"/> is expected and MUST NOT be presented as a
    /// TURN-unreachable failure — that's the IP-hiding posture doing what it was asked to.
    /// </summary>
    public bool? TurnsOnly { get; init; }

    /// <summary>Snapshot of the most recent ICE-gathering pass, when the client provides
    /// <c>__garvora_voip_last_gather</c>. Helps operators answer "did TURN actually answer?" after a failed call.</summary>
    public GatherReport? LastGather { get; init; }

    /// <summary>
    /// Our inbound (receive) audio SSRC, when <c>__garvora_voip_ssrc</c> reports it.
    /// </summary>
    public long? InboundSsrc { get; init; }

    /// <summary>
    /// Our outbound (send) audio SSRC, when reported.
    /// </summary>
    public long? OutboundSsrc { get; init; }

    /// <summary>
    /// Selected ICE candidate pair id (e.g. <c>P1</c>), when the client reports it via
    /// <c>__garvora_voip_selected_pair_id</c>.
    /// </summary>
    public string? SelectedPairId { get; init; }

    /// <summary>
    /// Selected ICE remote-candidate type (<c>host</c>/<c>srflx</c>/<c>prflx</c>/<c>relay</c>) — distinct from
    /// <see cref="SelectedLocalType"/>.
    /// </summary>
    public string? SelectedRemoteType { get; init; }

    /// <summary>
    /// Concealed samples on the inbound audio track. Pairs with <see cref="TotalSamplesReceived"/>.
    /// </summary>
    public long? ConcealedSamples { get; init; }

    /// <summary>Total samples decoded on the inbound audio track (denominator for concealed/total).</summary>
    public long? TotalSamplesReceived { get; init; }

    /// <summary>FEC packets received on the inbound audio track.</summary>
    public long? FecPacketsReceived { get; init; }

    /// <summary>Cumulative jitter-buffer delay in seconds; normalized by emit count gives the buffer's
    /// held time.</summary>
    public double? JitterBufferDelaySec { get; init; }

    /// <summary>Jitter buffer emitted count (divisor for delay).</summary>
    public long? JitterBufferEmittedCount { get; init; }

    /// <summary>Milliseconds since the last packet was received from the remote peer.</summary>
    public double? LastPacketReceivedMs { get; init; }

    /// <summary>
    /// Remote inbound RTP <c>fractionLost</c> (0.0–1.0) — the peer's view of our outbound packet loss.
    /// </summary>
    public double? RemoteFractionLost { get; init; }

    /// <summary>Remote inbound RTP <c>packetsLost</c> (cumulative, in packets).</summary>
    public long? RemotePacketsLost { get; init; }

    /// <summary>
    /// Remote inbound RTP <c>roundTripTime</c> in ms, as measured from RTCP reports.
    /// </summary>
    public double? RemoteRttMs { get; init; }

    /// <summary>
    /// Candidate-pair <c>currentRoundTripTime</c> in ms.
    /// </summary>
    public double? PairRttMs { get; init; }

    /// <summary>Number of RTCP reports the peer has sent for our track.</summary>
    public long? RemoteReports { get; init; }

    /// <summary>
    /// Outgoing mic level in 0.0–1.0 (from <c>media-source</c> <c>audioLevel</c>). Independent of
    /// <see cref="AudioLevelIn"/>.
    /// </summary>
    public double? MicLevel { get; init; }

    /// <summary>Mic-source cumulative audio energy. Pairs with
    /// <see cref="TotalAudioEnergyIn"/>.</summary>
    public double? MicTotalEnergy { get; init; }

    /// <summary>
    /// Echo-return-loss in dB.
    /// </summary>
    public double? EchoReturnLossDb { get; init; }

    /// <summary>Echo-return-loss enhancement in dB. Pairs with
    /// <see cref="EchoReturnLossDb"/>.</summary>
    public double? EchoReturnLossEnhancementDb { get; init; }

    /// <summary>
    /// Media-path derivation from <see cref="SelectedLocalType"/> + <see cref="RelayProtocol"/>.
    /// Computed property — no new client event.
    /// </summary>
    public MediaPath? MediaPath => MediaPaths.Of(SelectedLocalType, RelayProtocol);
}
