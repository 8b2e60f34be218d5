/*
 * Splits a TCP byte stream into SIP messages. Feed appends bytes to a buffer kept between calls,
 * then loops: it strips leading CR/LF, finds the blank line ending the headers, reads
 * Content-Length, and once head plus body are buffered it removes them and parses a message. A
 * partial message stays buffered for the next Feed, while a too-long head or an unusable length
 * clears the whole buffer.
 */
using System.Text;

namespace Garvora.Voip;

/// <summary>
/// TCP — поток без границ сообщений; разбиение по Content-Length (RFC 3261 §18.3).
/// Без него склейка хвоста прошлого сообщения со следующим.
/// </summary>
public sealed class SipStreamFramer
{
    private readonly List<byte> _buf = [];

    /// <summary>Потолок заголовочной части и тела по Content-Length. Без него буфер рос бы бесконечно.</summary>
    public int MaxHead { get; set; } = 64 * 1024;

    public int Buffered => _buf.Count;

    public List<Item> Feed(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) _buf.Add(b);
        var items = new List<Item>();
        for (;;)
        {
            var i = 0;
            while (i < _buf.Count && (_buf[i] == 13 || _buf[i] == 10))
            {
                // Each LF counts as one pong, so a "\r\n\r\n" keep-alive yields two Pong items.
                if (_buf[i] == 10) items.Add(new Item.Pong());
                i++;
            }
            if (i > 0) _buf.RemoveRange(0, i);

            var end = Find(_buf);
            if (end < 0)
            {
                // This limit only applies while the headers have no end yet; a complete head of
                // any size goes on to the length checks.
                if (_buf.Count > MaxHead)
                {
                    items.Add(new Item.Invalid($"заголовок длиннее {MaxHead} Б — поток сброшен"));
                    _buf.Clear();
                }
                break;
            }
            var head = Encoding.UTF8.GetString(_buf.GetRange(0, end).ToArray());
            var need = ContentLength(head);
            // A negative Content-Length, one above MaxHead, or one where end + 4 + need would overflow
            // int, cannot be framed, so the whole buffer is dropped.
            if (need < 0 || need > MaxHead || need > int.MaxValue - end - 4)
            {
                items.Add(new Item.Invalid($"Content-Length {need} недопустим — поток сброшен"));
                _buf.Clear();
                break;
            }
            // The total is head, then the four CRLFCRLF bytes, then the body, e.g. end 100 and
            // need 20 give 124 bytes.
            var total = end + 4 + need;
            if (_buf.Count < total) break;

            var body = _buf.GetRange(end + 4, need).ToArray();
            _buf.RemoveRange(0, total);
            try
            {
                items.Add(new Item.Message(SipMessage.Parse(head, body)));
            }
            catch (Exception e)
            {
                // The bytes were already removed, so a bad message is reported and the loop goes
                // on with the next one.
                items.Add(new Item.Invalid(e.Message));
            }
        }
        return items;
    }

    private static int Find(List<byte> hay)
    {
        for (var i = 0; i + 3 < hay.Count; i++)
            if (hay[i] == 13 && hay[i + 1] == 10 && hay[i + 2] == 13 && hay[i + 3] == 10) return i;
        return -1;
    }

    internal static int ContentLength(string head)
    {
        // Skip(1) leaves out the start line. The first Content-Length or compact "l" header wins,
        // and a non-numeric value counts as 0.
        foreach (var line in head.Split("\r\n").Skip(1))
        {
            var c = line.IndexOf(':');
            if (c < 0) continue;
            var nm = line[..c].Trim().ToLowerInvariant();
            if (nm is "content-length" or "l")
                return int.TryParse(line[(c + 1)..].Trim(), out var n) ? n : 0;
        }
        return 0;
    }

    public abstract record Item
    {
        public sealed record Message(SipMessage Msg) : Item;
        public sealed record Pong : Item;
        public sealed record Invalid(string Why) : Item;
    }
}
