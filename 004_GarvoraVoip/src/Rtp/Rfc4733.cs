/*
 * Builds and parses RFC 4733 telephone-event payloads and turns received events back into key
 * presses. To send, a digit is mapped to its event code, EventPayloads expands it into a sequence
 * of growing durations followed by three end-marked copies, and EventPackets wraps each in an RTP
 * packet. To receive, Detector groups decoded events by RTP timestamp into presses.
 */
namespace Garvora.Voip.Rtp;

public static class Rfc4733
{
    /// <summary>RFC 4733: события tone/DTMF. 4 байта: событие, бит «end», 6 бит gain, длительность от старта текущего события (RTP-шагов).</summary>
    public sealed record Event(int Ev, bool End, int Volume, int Duration);

    public sealed record Press(string Digit, int Ev, int Duration, bool Ended);

    public static readonly IReadOnlyDictionary<string, int> Events = new Dictionary<string, int>
    {
        ["0"] = 0, ["1"] = 1, ["2"] = 2, ["3"] = 3, ["4"] = 4, ["5"] = 5, ["6"] = 6, ["7"] = 7, ["8"] = 8, ["9"] = 9, ["*"] = 10, ["#"] = 11, ["A"] = 12, ["B"] = 13, ["C"] = 14, ["D"] = 15, ["flash"] = 16,
    };
    /// <summary>
    /// Reverse lookup from event code to digit; the codes in Events are distinct, so ToDictionary
    /// does not hit a duplicate key.
    /// </summary>
    private static readonly Dictionary<int, string> Digit = Events.ToDictionary(kv => kv.Value, kv => kv.Key);

    public static string? DigitOf(int ev) => Digit.GetValueOrDefault(ev);
    /// <summary>
    /// Input is uppercased, so 'a' gives 12; "flash" is never reached from a single char.
    /// </summary>
    public static int? EventOf(char c) => Events.TryGetValue(char.ToUpperInvariant(c).ToString(), out var e) ? e : null;

    public static byte[] Encode(Event e)
    {
        if (e.Duration is < 0 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(e), "duration out of range");
        // Volume is masked to 6 bits and duration is written big-endian in the last two bytes.
        return [(byte)e.Ev, (byte)((e.End ? 0x80 : 0) | (e.Volume & 0x3F)), (byte)(e.Duration >>> 8), (byte)e.Duration];
    }

    public static Event Decode(ReadOnlySpan<byte> b)
    {
        if (b.Length < 4) throw new RtpException("short event payload");
        return new Event(b[0], (b[1] & 0x80) != 0, b[1] & 0x3F, Bytes.U16(b, 2));
    }

    /// <summary>Длительность растёт на шаг ptime до конца события, затем три пакета с битом «end» и полной длительностью.</summary>
    public static List<Event> EventPayloads(int ev, int durationMs, int volume = 10, int ptimeMs = 20, int clock = 8000)
    {
        // Example: clock 8000, ptime 20, 100 ms gives step 160 and dur 800; the loop adds 160,
        // 320, 480, 640 and stops at 800, then three end events carry 800.
        int step = clock * ptimeMs / 1000, dur = (int)Math.Clamp((long)clock * durationMs / 1000, 1, 65535);
        var list = new List<Event>();
        for (int d = 0; (d = Math.Min(d + step, dur)) < dur;) list.Add(new Event(ev, false, volume, d));
        for (int i = 0; i < 3; i++) list.Add(new Event(ev, true, volume, dur));
        return list;
    }

    public static List<byte[]> EventPackets(string digit, int durationMs, int volume, int ptimeMs, int pt, uint ssrc, int seq, uint timestamp, int clock = 8000)
    {
        if (!Events.TryGetValue(digit, out int ev)) throw new ArgumentException("digit " + digit);
        // Every packet shares one timestamp; only the first sets the marker, and seq wraps at 16
        // bits.
        return [.. EventPayloads(ev, durationMs, volume, ptimeMs, clock)
            .Select((e, i) => new RtpPacket { Marker = i == 0, Pt = pt, Seq = (seq + i) & 0xFFFF, Timestamp = timestamp, Ssrc = ssrc, Payload = Encode(e) }.Build())];
    }

    /// <summary>Повтор одного события из одного пресса склеивается; следующий пресс — новое событие. Коды вне таблицы дают пресс без цифры.</summary>
    public sealed class Detector
    {
        public List<Press> Presses { get; } = [];
        private long _curTs = -1;
        private Press? _cur;

        public bool Accept(uint timestamp, ReadOnlySpan<byte> payload)
        {
            var e = Decode(payload);
            // A changed timestamp starts a new press.
            if (_cur is null || _curTs != timestamp)
            {
                _curTs = timestamp;
                _cur = new Press(DigitOf(e.Ev), e.Ev, e.Duration, e.End);
                Presses.Add(_cur);
                return true;
            }
            // Repeats of the same event keep the largest duration, and once End is seen it stays
            // set.
            _cur = _cur with { Duration = Math.Max(_cur.Duration, e.Duration), Ended = _cur.Ended || e.End };
            Presses[^1] = _cur;
            return false;
        }
    }
}
