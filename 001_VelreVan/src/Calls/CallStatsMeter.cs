/*
 * Folds the device's cumulative media snapshots into running totals and closed windows. Each
 * Sample call compares the snapshot with the previous one: if the source key is unchanged and no
 * packet counter went backwards, it adds the differences; otherwise it adds the current cumulative
 * values as the start of a new segment. Until Connected is called, Sample closes no windows,
 * records no first-RTP time and sets neither the no-RTP flag nor the mic-silence flag. Held
 * samples drop the window base and clear Last. Last, Estimate and the Rx/Tx summaries read from
 * the closed windows and the running totals.
 */
using System.Runtime.CompilerServices;
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>通话统计器：把设备的 <see cref="MediaStats"/> 累计快照折叠成按窗口长度对齐的窗口，
/// 并维护一个最新窗口 <see cref="Last"/>，同时累计收方（RX）与发送方（TX）的汇总读数。
/// 窗口列表最多保留 <see cref="MaxWindows"/> 条，超出时丢弃最老的一条。
/// <para>
/// 采样节奏（<see cref="PollIntervalMs"/>）：接通后的前 <see cref="FastWindowMs"/> 按
/// <see cref="FastPollMs"/> 密集采样，之后按 <see cref="PollMs"/> 采样。
/// </para>
/// </summary>
public sealed class CallStatsMeter
{
    /// <summary>窗口长度（ms）：构造时传入，缺省为 <see cref="WindowMs"/>。</summary>
    private long _windowLenMs;

    /// <summary>缺省折叠窗口长度（ms）。</summary>
    public const long WindowMs = 3_000;

    /// <summary>接通后的起步采样节奏（ms）。</summary>
    public const long FastPollMs = 250;

    /// <summary>密集采样期结束后的采样节奏（ms）。</summary>
    public const long PollMs = 1_000;

    /// <summary>密集采样期长度（ms）：接通后此时长内按 <see cref="FastPollMs"/> 采样，之后按 <see cref="PollMs"/>。</summary>
    public const long FastWindowMs = 3_500;

    /// <summary>窗口列表保留的最大条数，超出时丢弃最老的窗口。</summary>
    public const int MaxWindows = 600;

    /// <summary>无新 RTP 到达的判定阈值（ms）：超过此时长没有收到新包即置 <see cref="NoRtpIn"/>。</summary>
    public const long NoRtpMs = 3_000;

    /// <summary>两次麦克风采样之间计入的最大时长（ms）。</summary>
    public const long MicSampleCapMs = 5_000;

    /// <summary>「本地麦克风静音」判定上限（ms）：连续零电平超过此时长才视为静音。</summary>
    public const long MicSilentMs = 5_000;

    /// <summary>本地麦克风电平零判定上限：不高于它视为零电平。</summary>
    public const double MicZeroLevel = 0.0001;

    /// <summary>
    /// The window length is not checked. With zero, every later same-source sample whose time is
    /// not earlier than the base closes a window.
    /// </summary>
    public CallStatsMeter(long windowMs = WindowMs)
    {
        this._windowLenMs = windowMs;
        _windows = new List<Window>();
    }

    /// <summary>按接通后的时长挑采样节奏：<paramref name="sinceConnectMs"/> 未满
    /// <see cref="FastWindowMs"/> 时返回 <see cref="FastPollMs"/>，否则返回 <see cref="PollMs"/>。
    /// </summary>
    public static long PollIntervalMs(long sinceConnectMs) =>
        sinceConnectMs < FastWindowMs ? FastPollMs : PollMs;

    /// <summary>最近关闭的窗口。保持中或尚未接通时的采样会把它置空。</summary>
    public Window? Last { get; private set; }

    // 当前窗口起点的快照及其时间。
    private MediaStats? _base;
    private long _baseAt;

    // 接通时间与上一条快照的源身份。
    private long? _connectedAt;
    private Key? _key;

    // 上一条快照（算增量/速率用）。
    private MediaStats? _prev;
    private long _prevAt;

    // 最近一次收到新 RTP 的时间。
    private long? _lastRxGrowAt;

    // 本地麦克风连续零电平的起点。
    private long? _micZeroSince;

    // 麦克风采样：_micTalkMs 是计入的采样时长之和，_micSilentMs 是其中零电平的部分。
    private long? _micSampleAt;
    private long _micSilentMs;
    private long _micTalkMs;

    // 已关闭的窗口（最多 MaxWindows 条）与累计关闭数。
    private readonly List<Window> _windows;
    /// <summary>
    /// Counts every closed window, including ones already trimmed from _windows. RxBlock.Windows
    /// reports this count, not the number of retained windows.
    /// </summary>
    private int _windowsCount;

    /// <summary>静音窗口计数（窗口内没有收到 RTP）。</summary>
    private int _silentWindows;

    // RX/TX 累计读数。
    private long _rxPackets;
    private long _txPackets;
    private bool _rxSeen;
    private bool _txSeen;
    private long _concealed;
    private long _totalSamples;

    /// <summary>FEC 收到的包数（累计值），未见读数时为 null。</summary>
    private long? _fec;

    /// <summary>
    /// 抖动缓冲总等待时间（秒）。平均单包等待 = `_jbDelaySec / _jbEmitted`。
    /// </summary>
    private double _jbDelaySec;

    /// <summary>
    /// 抖动缓冲出包数。平均单包等待 = `_jbDelaySec / _jbEmitted`。
    /// </summary>
    private long _jbEmitted;

    /// <summary>首包到达时间（ms，从 <see cref="Connected"/> 起算），收到首包前为 null。</summary>
    public long? FirstRtpInMs { get; private set; }

    /// <summary>按相邻两条快照的接收字节差算出的接收速率（kbps）。</summary>
    public float? InboundKbps { get; private set; }

    /// <summary>
    /// 无新 RTP：接通后超过 <see cref="NoRtpMs"/> 没有收到新包（保持中不置位）。
    /// </summary>
    public bool NoRtpIn { get; private set; }

    /// <summary>本地麦克风静音：电平连续不高于 <see cref="MicZeroLevel"/> 超过
    /// <see cref="MicSilentMs"/>，且不在静音/保持时段。
    /// </summary>
    public bool MicSilent { get; private set; }

    /// <summary>记录接通时间，只在第一次调用时生效。</summary>
    public void Connected(long atMs)
    {
        // Only the first call sets the time, so later calls cannot move the first-RTP or no-RTP
        // reference.
        _connectedAt ??= atMs;
    }

    /// <summary>折叠一条累计读数快照：源身份不变且累计值未回退时按增量累计，否则把当前累计值当作
    /// 新段起点。接通后且不在保持中时，距窗口起点满窗口长度就关闭一个窗口并更新 <see cref="Last"/>。
    /// </summary>
    public void Sample(long atMs, MediaStats s, bool muted, bool held)
    {
        var connected = _connectedAt;
        // A change in either SSRC or in the ICE restart count marks a new stream. Deltas are then
        // not taken across the change.
        var key = new Key(s.InboundSsrc, s.OutboundSsrc, s.IceRestarts);
        var prev = _prev;
        // This is false on the very first sample, after a key change, and after a counter regress.
        var sameSource = prev is not null
            && key == _key
            && !Decreased(prev, s);

        // Example: with the same source, a previous count of 100 and a current count of 150 add
        // 50. After a key change, a current count of 20 adds all 20.
        var validRx = sameSource ? Delta(prev!.PacketsReceived, s.PacketsReceived) : s.PacketsReceived ?? 0;
        _rxPackets += validRx;

        if (s.PacketsReceived.HasValue)
            _rxSeen = true;
        if (s.PacketsSent.HasValue)
            _txSeen = true;

        _txPackets += sameSource ? Delta(prev!.PacketsSent, s.PacketsSent) : s.PacketsSent ?? 0;
        _concealed += sameSource ? Delta(prev!.ConcealedSamples, s.ConcealedSamples) : s.ConcealedSamples ?? 0;
        _totalSamples += sameSource ? Delta(prev!.TotalSamplesReceived, s.TotalSamplesReceived) : s.TotalSamplesReceived ?? 0;
        // FEC is touched only when the current snapshot carries it. If the previous snapshot
        // lacked it, Delta yields 0 and that reading only becomes the new reference.
        if (s.FecPacketsReceived is { } fec)
            _fec = (_fec ?? 0) + (sameSource ? Delta(prev!.FecPacketsReceived, fec) : fec);

        // 抖动缓冲读数：同一源时按与上一条快照的差分累计，新段起点直接计入当前值。
        if (s.JitterBufferDelaySec is { } jbDelay && s.JitterBufferEmittedCount is { } jbEmitted)
        {
            // If the source is the same but the previous snapshot lacked jitter-buffer readings,
            // neither branch adds anything. This reading only serves as the reference for the next
            // difference.
            if (sameSource && prev!.JitterBufferDelaySec is { } prevJbDelay
                && prev.JitterBufferEmittedCount is { } prevJbEmitted)
            {
                // A regress is clamped to zero rather than subtracted from the totals.
                _jbDelaySec += Math.Max(0, jbDelay - prevJbDelay);
                _jbEmitted += Math.Max(0, jbEmitted - prevJbEmitted);
            }
            else if (!sameSource)
            {
                _jbDelaySec += jbDelay;
                _jbEmitted += jbEmitted;
            }
        }

        // 接收速率只在同一源的相邻快照之间有意义；新段起点保留上一次的值。
        if (sameSource && s.BytesReceived is { } bytesIn && prev!.BytesReceived is { } prevBytesIn
            && atMs - _prevAt > 0)
            InboundKbps = (float)(Math.Max(0, bytesIn - prevBytesIn) * 8.0 / (atMs - _prevAt));
        else if (sameSource)
            InboundKbps = null;

        // 首包（从接通算起）。
        if (validRx > 0)
        {
            // On a new segment validRx is the whole cumulative count, so any nonzero count
            // refreshes the RX-growth time.
            _lastRxGrowAt = atMs;
            // Set once and only after Connected. A snapshot stamped before the connect time gives
            // 0 rather than a negative value.
            if (FirstRtpInMs == null && connected != null)
                FirstRtpInMs = Math.Max(0, atMs - connected.Value);
        }

        // The reference is updated on every sample, including held or unconnected ones, so the
        // next delta compares against this snapshot.
        _prev = s;
        _prevAt = atMs;
        _key = key;

        // Held or not yet connected: the window restarts later from a fresh base. Moving the
        // RX-growth time here stops time spent on hold from counting toward NoRtpIn.
        if (held || connected == null)
        {
            _base = null;
            _lastRxGrowAt = atMs;
            Last = null;
        }
        else if (!sameSource || _base == null)
        {
            // A new source never closes a window against an old base. The window restarts at this
            // snapshot.
            _base = s;
            _baseAt = atMs;
        }
        else if (atMs - _baseAt >= _windowLenMs)
        {
            // Windows are not aligned to a fixed grid. Example: with a 3000 ms length, a base at
            // 1000 and a sample at 4250, the window closes with DurMs 3250 and the next base is
            // 4250. CloseWindow reads _baseAt, so it must run before the base is replaced.
            CloseWindow(atMs, _base, s);
            _base = s;
            _baseAt = atMs;
        }

        // Example: connected at 0 with the last RX growth at 1000. At 4000 the gap is 3000, which
        // meets NoRtpMs. Taking the max with the connect time keeps growth before connect from
        // shortening the wait.
        NoRtpIn = !held && connected is { } c0
            && atMs - Math.Max(c0, _lastRxGrowAt ?? c0) >= NoRtpMs;

        // 本地麦克风电平：保持/静音/未接通时重置采样参照。
        var level = s.MicLevel;
        // Muting, hold, no connection or a missing level resets the reference, so the gap across
        // such a stretch is never counted.
        if (!held && !muted && connected.HasValue && level.HasValue)
        {
            if (_micSampleAt is { } prevSampleAt)
            {
                // The interval is clamped to 0 to 5000 ms. An 8000 ms gap counts as 5000, and a
                // clock step back counts as 0.
                var dt = Math.Clamp(atMs - prevSampleAt, 0, MicSampleCapMs);
                _micTalkMs += dt;
                // The whole interval is attributed by the current sample's level.
                if (level <= MicZeroLevel)
                    _micSilentMs += dt;
            }
            _micSampleAt = atMs;
            // Keeps the earliest start of a zero run. Any level above the threshold ends the run.
            _micZeroSince = level <= MicZeroLevel ? _micZeroSince ?? atMs : null;
        }
        else
        {
            _micSampleAt = null;
            _micZeroSince = null;
        }

        // When the reset branch above runs, _micZeroSince is null, so the flag is false.
        MicSilent = !held && _micZeroSince is { } since && atMs - since >= MicSilentMs;
    }

    /// <summary>用窗口起点快照 <paramref name="from"/> 与当前快照 <paramref name="to"/> 关闭一个窗口。</summary>
    private void CloseWindow(long atMs, MediaStats from, MediaStats to)
    {
        var packetsIn = Delta(from.PacketsReceived, to.PacketsReceived);
        var lost = Delta(from.PacketsLost, to.PacketsLost);
        // Example: 95 received and 5 lost give 5%. If nothing arrived and nothing was reported
        // lost, the loss is 100%. Without a received counter the loss is null.
        double? lossPct = to.PacketsReceived.HasValue
            ? (packetsIn + lost > 0 ? lost * 100.0 / (packetsIn + lost) : 100.0)
            : null;
        var concealed = Delta(from.ConcealedSamples, to.ConcealedSamples);
        var total = Delta(from.TotalSamplesReceived, to.TotalSamplesReceived);
        // _baseAt still holds this window's start, because Sample resets it only after this call.
        var durMs = atMs - _baseAt;

        // The remote fraction lost is scaled to percent. The RTT prefers the remote report and
        // falls back to the local one.
        var w = new Window(
            EndMs: atMs,
            DurMs: durMs,
            PacketsIn: packetsIn,
            LossPct: lossPct,
            ConcealedPct: to.TotalSamplesReceived.HasValue && total > 0 ? concealed * 100.0 / total : null,
            JitterMs: to.JitterMs,
            TxLossPct: to.RemoteFractionLost * 100,
            RttMs: to.RemoteRttMs ?? to.RttMs,
            Silent: to.PacketsReceived.HasValue && packetsIn == 0,
            KbpsIn: Kbps(from.BytesReceived, to.BytesReceived, durMs),
            KbpsOut: Kbps(from.BytesSent, to.BytesSent, durMs));

        Last = w;
        _windows.Add(w);
        // The list is trimmed from the front, so it holds the newest MaxWindows windows.
        if (_windows.Count > MaxWindows)
            _windows.RemoveAt(0);
        _windowsCount++;
        if (w.Silent)
            _silentWindows++;
    }

    /// <summary>按 <see cref="Last"/> 估算当前链路质量分，证据不足时返回 null。</summary>
    public float? Estimate()
    {
        // Null while held, before connection, or before the first window closes.
        var w = Last;
        if (w == null)
            return null;

        // No score is produced when EffectiveLoss returns null.
        var loss = PhoneLiveAssistModel.EffectiveLoss(w.LossPct, w.TxLossPct, w.ConcealedPct);
        if (loss == null)
            return null;
        return CallQuality.Score(loss.Value, w.JitterMs, w.RttMs);
    }

    /// <summary>最新窗口中收、发两侧较差一侧的丢包率（%），无读数时为 null。</summary>
    public double? WorstLossPct =>
        new double?[] { Last?.LossPct, Last?.TxLossPct }.Where(static x => x is not null).Max();

    /// <summary>收方汇总块；从未见过接收读数时为 null。</summary>
    public RxBlock? Rx()
    {
        if (!_rxSeen)
            return null;

        // The loss values are sorted, so P50 takes index Count/2, the upper middle for even
        // counts. Example: for [1,2,3,4] it takes 3. Only retained windows are used here, while
        // the packet and silent-window counts cover the whole call.
        var loss = _windows.Where(w => w.LossPct != null).Select(w => w.LossPct!.Value).OrderBy(x => x).ToList();
        var jit = _windows.Where(w => w.JitterMs != null).Select(w => w.JitterMs!.Value).ToList();
        return new RxBlock(
            Packets: _rxPackets,
            Windows: _windowsCount,
            LossP50: loss.Count > 0 ? R1(loss[loss.Count / 2]) : null,
            LossMax: loss.Count > 0 ? R1(loss[^1]) : null,
            JitterAvgMs: jit.Count > 0 ? R0(jit.Average()) : null,
            JitterMaxMs: jit.Count > 0 ? R0(jit.Max()) : null,
            ConcealedPct: _totalSamples > 0 ? R1(_concealed * 100.0 / _totalSamples) : null,
            FecPackets: _fec,
            JbDelayMs: _jbEmitted > 0 ? R0(_jbDelaySec * 1000.0 / _jbEmitted) : null,
            SilentWindows: _silentWindows);
    }

    /// <summary>发送方汇总块；从未见过发送读数时为 null。</summary>
    public TxBlock? Tx()
    {
        if (!_txSeen)
            return null;

        // The averages and maxima come from retained windows only. Windows without a value are
        // skipped rather than counted as zero.
        var loss = _windows.Where(w => w.TxLossPct != null).Select(w => w.TxLossPct!.Value).ToList();
        var rtt = _windows.Where(w => w.RttMs != null).Select(w => w.RttMs!.Value).ToList();
        return new TxBlock(
            Packets: _txPackets,
            FractionLostAvg: loss.Count > 0 ? R1(loss.Average()) : null,
            FractionLostMax: loss.Count > 0 ? R1(loss.Max()) : null,
            RttAvgMs: rtt.Count > 0 ? R0(rtt.Average()) : null,
            RttMaxMs: rtt.Count > 0 ? R0(rtt.Max()) : null);
    }

    /// <summary>本地麦克风零电平时长占计入采样时长的百分比，无采样时为 null。</summary>
    public double? MicSilentPct() =>
        _micTalkMs > 0 ? R1(_micSilentMs * 100.0 / _micTalkMs) : null;

    /// <summary>
    /// A missing reading on either side gives 0, and so does a regress.
    /// </summary>
    private static long Delta(long? a, long? b) => a.HasValue && b.HasValue ? Math.Max(0, b.Value - a.Value) : 0;

    /// <summary>
    /// Bytes times 8 divided by milliseconds gives kbps. Example: 3000 bytes over 3000 ms give 8. A
    /// negative byte difference or a zero duration gives null.
    /// </summary>
    private static double? Kbps(long? from, long? to, long durMs) =>
        from is { } a && to is { } b && b >= a && durMs > 0 ? (b - a) * 8.0 / durMs : null;

    /// <summary>收或发的累计包数相对上一条快照回退。</summary>
    private static bool Decreased(MediaStats a, MediaStats b) =>
        a.PacketsReceived.GetValueOrDefault() > b.PacketsReceived.GetValueOrDefault(long.MaxValue)
        || a.PacketsSent.GetValueOrDefault() > b.PacketsSent.GetValueOrDefault(long.MaxValue);

    /// <summary>
    /// Rounds to one decimal with midpoints away from zero. Example: 2.25 becomes 22.5, rounds to
    /// 23 and gives 2.3.
    /// </summary>
    private static double R1(double v) => Math.Round(v * 10.0, MidpointRounding.AwayFromZero) / 10.0;

    /// <summary>
    /// Rounds to a whole number. Example: 12.5 gives 13.
    /// </summary>
    private static double R0(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>一个已关闭的统计窗口。</summary>
    public sealed record Window(
        long EndMs, long DurMs, long PacketsIn,
        double? LossPct, double? ConcealedPct, double? JitterMs,
        double? TxLossPct, double? RttMs, bool Silent,
        double? KbpsIn = null, double? KbpsOut = null);

    /// <summary>收方（RX）汇总。</summary>
    public sealed record RxBlock(
        long Packets,
        int Windows,
        double? LossP50,
        double? LossMax,
        double? JitterAvgMs,
        double? JitterMaxMs,
        double? ConcealedPct,
        long? FecPackets,
        double? JbDelayMs,
        int SilentWindows);

    /// <summary>发送方（TX）汇总：包数、对端上报丢包率与往返时延。</summary>
    public sealed record TxBlock(
        long Packets,
        double? FractionLostAvg,
        double? FractionLostMax,
        double? RttAvgMs,
        double? RttMaxMs);

    /// <summary>源身份：任何一项变化都表示流已更换。</summary>
    private readonly record struct Key(long? SsrcIn, long? SsrcOut, int? IceGen);
}
