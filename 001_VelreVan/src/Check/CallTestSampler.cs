/*
 * Converts cumulative media counters into per-interval samples by subtracting the last accepted
 * snapshot, held in _base and _baseAt. The first snapshot only becomes the base. A change of
 * remote SSRC or ICE pair, or a counter going backwards, discards the interval and restarts from
 * the new snapshot.
 */
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>通話テスト中の累積メディア統計を、区間ごとのサンプルへ変換する。</summary>
public sealed class CallTestSampler
{
    public const long MinGapMs = 200;

    /// <summary>VoIP 統計にバイト数が無い場合の近似: 1 パケット 200 バイト (20ms 間隔のエンコード 160 オクテット + RTP/UDP/IP)。</summary>
    public const double BytesPerPacket = 200;

    private MediaStats? _base;
    private long _baseAt;

    /// <summary>反映不能なら null (初回・直前 <see cref="MinGapMs"/> ミリ秒未満のサンプル・相手や経路の変更・カウンタの巻き戻り)。</summary>
    public CallTestStats.Sample? Add(MediaStats s, long atMs)
    {
        if (_base is not { } b) { Rebase(s, atMs); return null; }
        // Rates are bits divided by milliseconds, which gives kbps. For example, 50 packets over
        // 1000 ms with no byte counts gives 50*200*8/1000 = 80 kbps.
        var dt = atMs - _baseAt;
        // 実測バイトがある区間はバイト差分を優先し、無ければパケット数から近似する。
        double Kbps(long? bytes, long? bytes0, long? packets, long? packets0) => bytes is { } q && bytes0 is { } d
            ? Math.Max(0, q - d) * 8.0 / dt
            : packets is { } n && packets0 is { } o
                ? Math.Max(0, n - o) * BytesPerPacket * 8.0 / dt
                : 0.0;

        if (dt < MinGapMs) return null;                 // base は据え置き
        var changed = s.InboundSsrc.HasValue && b.InboundSsrc.HasValue && s.InboundSsrc != b.InboundSsrc  // 相手変更
                      || s.SelectedPairId is not null && b.SelectedPairId is not null && s.SelectedPairId != b.SelectedPairId  // ICE 候補経路変更
                      || (s.PacketsReceived ?? 0) < (b.PacketsReceived ?? 0)                             // 累積カウンタの巻き戻り
                         || (s.PacketsSent ?? 0) < (b.PacketsSent ?? 0);
        // Rebasing comes before the change test, so the next sample is measured from this snapshot
        // even when this interval is dropped.
        Rebase(s, atMs);
        if (changed) return null;

        // Receive loss is lost over (received + lost) for the interval. For example, 95 received
        // and 5 lost gives 5%, and no packets at all gives null.
        var r = Math.Max(0, (s.PacketsReceived ?? 0) - (b.PacketsReceived ?? 0));
        var l = Math.Max(0, (s.PacketsLost ?? 0) - (b.PacketsLost ?? 0));
        // A stale remote report yields no transmit loss, and RTT then falls back to the ICE pair
        // RTT.
        var fresh = (s.RemoteFractionLost is not null || s.RemoteRttMs is not null)
                    && (s.RemoteReports is not { } rr || b.RemoteReports is not { } rr0 || rr > rr0);  // 受信報告 (RTCP SR/RR) が伸びた (件数が無ければ新しいとみなす)
        return new(RxKbps: Kbps(s.BytesReceived, b.BytesReceived, s.PacketsReceived, b.PacketsReceived),
            TxKbps: Kbps(s.BytesSent, b.BytesSent, s.PacketsSent, b.PacketsSent),
            RxLossPct: r + l <= 0 ? null : l * 100.0 / (r + l),          // 受信側集計。差分を正とする
            TxLossPct: fresh ? s.RemoteFractionLost * 100.0 : null,  // 相手の申告 (報告が新しいときだけ)
            JitterMs: r <= 0 ? null : s.JitterMs,
            RttMs: (fresh ? s.RemoteRttMs : null) ?? s.PairRttMs,
            MediaPath: s.MediaPath is { } m ? MediaPaths.Wire(m) : null);
    }

    private void Rebase(MediaStats? s, long atMs) { _base = s; _baseAt = atMs; }
}
