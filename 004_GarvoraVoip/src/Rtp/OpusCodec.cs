using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace Garvora.Voip.Rtp;

/// <summary>Opus RFC 7587 в mono 48000/16000. Запись — точное число сэмплов; воспроизведение — ровно в срез.</summary>
public sealed class OpusCodec : IAudioCodec
{
    public const int MaxFrame = 5760;   // 120 мс при 48 кГц

    private readonly OpusSettings _s;
    private readonly int _q;
    private readonly Lock _lock = new();

    private IOpusEncoder? _enc;
    private IOpusDecoder? _dec;

    private OpusRemoteParams _remote = new(48000);
    private bool _fecOn;

    private int _lossPct = -1;
    private double _lossFraction;

    private readonly short[] _pcm = new short[MaxFrame];
    private readonly byte[] _out = new byte[1500];

    private short[] _tail = [];
    private int _tailLen;
    private byte[]? _fecUsedFor;

    public static string OfferFmtp => OpusFmtp.Ours(OpusSettings.Default);
    public static readonly IReadOnlyList<int> Ptimes = [10, 20, 40, 60];

    public OpusCodec(OpusSettings? settings = null)
    {
        _s = settings ?? OpusSettings.Default;
        if (_s.SampleRate is not (16000 or 48000)) throw new ArgumentException("Opus: частота конвейера 48000 | 16000");
        if (_s.Complexity is < 0 or > 10) throw new ArgumentException("Opus: complexity 0…10");
        // One Opus step of 2.5 ms in pipeline samples: 120 at 48000 Hz, 40 at 16000 Hz.
        _q = _s.SampleRate / 400;   // 2.5 мс — шаг кадра Opus
    }

    public string Name => "opus";
    public int Clock => 48000;
    public int SampleRate => _s.SampleRate;
    public long FecRecovered { get; private set; }
    public long PlcFrames { get; private set; }

    private IOpusEncoder Encoder()
    {
        if (_enc is not null) return _enc;
        var e = OpusCodecFactory.CreateEncoder(_s.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        e.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
        e.Complexity = _s.Complexity;
        e.UseDTX = _s.Dtx;
        _enc = e;
        // Runs only after _enc is set, because ApplyRemote returns early without an encoder;
        // remote parameters received before the first encode take effect here.
        ApplyRemote();
        return e;
    }

    private IOpusDecoder Decoder() => _dec ??= OpusCodecFactory.CreateDecoder(_s.SampleRate, 1);

    /// <summary>Кодер исходит из того, что просит собеседник: его параметры ограничивают и наш битрейт, и саму полосу.</summary>
    private void ApplyRemote()
    {
        if (_enc is not { } e) return;
        e.Bitrate = OpusFmtp.Bitrate(_s, _remote);
        e.MaxBandwidth = OpusFmtp.MaxBandwidth(_remote.MaxPlaybackRate, _s.SampleRate);
        e.UseVBR = !_remote.Cbr;
        _fecOn = _s.Fec && _remote.UseInbandFec;
        e.UseInbandFEC = _fecOn;
        // Reset so SetLoss always pushes the value to a new or reconfigured encoder, even if the
        // percentage is unchanged.
        _lossPct = -1;
        SetLoss(OpusFmtp.LossPercent(_lossFraction, _fecOn));
    }

    private void SetLoss(int p)
    {
        if (p == _lossPct || _enc is null) return;
        _lossPct = p;
        _enc.PacketLossPercent = p;
    }

    /// <summary>Параметры собеседника из его OFFER/ANSWER: битрейт, полоса и VBR — RFC 7587 §6.1.</summary>
    public void ConfigureRemote(string? fmtp)
    {
        lock (_lock) { _remote = OpusFmtp.Parse(fmtp); ApplyRemote(); }
    }

    /// <summary>Потери на линии от RTCP: кодер увеличивает встроенный FEC ровно на столько.</summary>
    public void OnRemoteLoss(double fraction)
    {
        lock (_lock) { _lossFraction = Math.Clamp(fraction, 0, 1); SetLoss(OpusFmtp.LossPercent(_lossFraction, _fecOn)); }
    }

    /// <summary>Ближайший из допустимых ptime, не больше запрошенного; если такого нет — наименьший.</summary>
    public int PtimeFor(int requested)
    {
        int best = Ptimes[0];
        // Relies on Ptimes being ascending: 30 gives 20, and 5 gives 10, the smallest.
        foreach (int p in Ptimes) if (p <= requested) best = p;
        return best;
    }

    /// <summary>Один пакет на вызов. Нелегальный размер кадра Opus — ошибка, а не паддинг.</summary>
    public byte[] Encode(short[] pcm)
    {
        lock (_lock)
        {
            int n = Encoder().Encode(pcm, pcm.Length, _out, _out.Length);
            if (n <= 0) throw new InvalidOperationException($"opus_encode: {n} (кадр {pcm.Length} при {_s.SampleRate} Гц)");
            // Copied out because _out is reused by the next call.
            return _out.AsSpan(0, n).ToArray();
        }
    }

    public short[] Decode(ReadOnlySpan<byte> payload)
    {
        lock (_lock)
        {
            // A packet that did arrive ends the gap, so leftover concealment samples and the
            // record of the used FEC packet are dropped.
            _tailLen = 0;
            _fecUsedFor = null;
            int n = Decoder().Decode(payload, _pcm, MaxFrame);
            if (n <= 0) throw new InvalidOperationException($"opus_decode: {n}");
            return _pcm.AsSpan(0, n).ToArray();
        }
    }

    public int FrameSamples(ReadOnlySpan<byte> payload)
    {
        if (payload.IsEmpty) return 0;
        // A malformed packet gives 0 instead of an exception.
        try { return Math.Max(0, OpusPacketInfo.GetNumSamples(payload, _s.SampleRate)); }
        catch (Exception) { return 0; }
    }

    /// <summary>Потерянное по нумерации RTP: из встроенного FEC следующего пакета, если он есть, остальное — PLC. Излишек декодированного кадра сохраняется для следующего вызова.</summary>
    public short[]? DecodeLost(int n, byte[]? next)
    {
        if (n <= 0) return [];
        lock (_lock)
        {
            var dec = Decoder();
            var res = new short[n];
            int at = 0;

            // Leftover from the previous gap call is served first, so concealed audio continues
            // without a jump.
            int reuse = Math.Min(_tailLen, n);
            if (reuse > 0)
            {
                Array.Copy(_tail, 0, res, 0, reuse);
                Array.Copy(_tail, reuse, _tail, 0, _tailLen - reuse);
                _tailLen -= reuse;
                at = reuse;
            }

            while (at < n)
            {
                // The FEC of one next packet is decoded at most once; later iterations for the
                // same buffer fall back to PLC.
                int fec = next is not null && !ReferenceEquals(next, _fecUsedFor) && OpusFmtp.HasFec(next) ? FrameSamples(next) : 0;
                // FEC carries the frame just before next, so it covers only the end of the gap.
                int frame = fec >= n - at ? fec : 0;
                int got;
                try
                {
                    if (frame > 0) { got = dec.Decode(next, _pcm, frame, true); _fecUsedFor = next; FecRecovered++; }
                    else
                    {
                        // PLC округляется вверх до шага 2.5 мс и ограничен MaxFrame
                        int plc = Math.Min(((n - at - fec + _q - 1) / _q) * _q, MaxFrame);
                        // At 48000 Hz with 50 samples missing, 120 samples are concealed, and the
                        // surplus 70 go to _tail.
                        got = dec.Decode([], _pcm, plc);
                        PlcFrames++;
                    }
                }
                catch (Exception) { return null; }
                // Any failure returns null for the whole gap, and the partly filled res is
                // discarded.
                if (got <= 0) return null;

                int take = Math.Min(got, n - at);
                Array.Copy(_pcm, 0, res, at, take);
                at += take;

                if (got > take)
                {
                    // The buffer is replaced at MaxFrame size, the capacity of _pcm, so any later
                    // surplus fits.
                    if (_tail.Length < got - take) _tail = new short[MaxFrame];
                    Array.Copy(_pcm, take, _tail, 0, got - take);
                    _tailLen = got - take;
                }
            }
            return res;
        }
    }
}
