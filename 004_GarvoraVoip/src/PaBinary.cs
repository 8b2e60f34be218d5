/*
 * Packs and unpacks binary back-channel frames. Frame writes a 12-byte big-endian header (stream
 * id in bytes 0–3, offset in bytes 4–11) and then at most 32 KB of data. TryParse reverses this.
 * PaJson.Long reads a whole number from a JSON value node.
 */
using System.Buffers.Binary;

namespace Garvora.Voip;

/// <summary>Чтение целых чисел из JSON-узлов обратного канала.</summary>
internal static class PaJson
{
    /// <summary>
    /// Long, int and uint are taken as they are. A double must be finite, whole and under 9e15 in
    /// magnitude, so 3.0 gives 3. A value of 3.5, NaN, a string or a non-value node gives null.
    /// </summary>
    public static long? Long(System.Text.Json.Nodes.JsonNode? n) => n is System.Text.Json.Nodes.JsonValue v
        ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i
        : v.TryGetValue<uint>(out var u) ? u
        : v.TryGetValue<double>(out var d) && double.IsFinite(d) && Math.Floor(d) == d && Math.Abs(d) < 9e15 ? (long)d : (long?)null
        : null;
}

/// <summary>Бинарный кадр обратного канала: 12 Б шапки (streamId BE32, offset BE64)
/// и кусок данных не больше 32 КБ.</summary>
public static class PaBinary
{
    public const int HeaderBytes = 12;
    public const int ChunkMax = 32 * 1024;
    public const int CreditWindow = 128 * 1024;
    public const int StreamsPerDevice = 2;
    public const int UploadMax = 1024 * 1024;

    public static byte[] Frame(uint streamId, ulong offset, ReadOnlySpan<byte> data)
    {
        if (data.Length > ChunkMax) throw new ArgumentException($"кусок {data.Length} Б > {ChunkMax}");
        var f = new byte[HeaderBytes + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(f, streamId);
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(4), offset);
        data.CopyTo(f.AsSpan(HeaderBytes));
        return f;
    }

    public static bool TryParse(byte[] frame, out uint streamId, out ulong offset, out ReadOnlyMemory<byte> data)
    {
        streamId = 0; offset = 0; data = default;
        // A 12-byte frame passes with empty data, but 12 + 32,769 bytes fails. Stream id 0 is
        // rejected last, after the outputs have already been filled.
        if (frame.Length < HeaderBytes || frame.Length - HeaderBytes > ChunkMax) return false;
        streamId = BinaryPrimitives.ReadUInt32BigEndian(frame);
        offset = BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(4));
        data = frame.AsMemory(HeaderBytes);
        return streamId != 0;
    }
}
