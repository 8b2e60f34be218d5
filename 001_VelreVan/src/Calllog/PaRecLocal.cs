using System.Text.Json;
using VelreVan.Calls;

namespace VelreVan.Calllog;

/// <summary>Локальное состояние записи разговора: пишется, в спулере, загружена или вытеснена.</summary>
public sealed record PaRecLocal(string LocalId, string State, long? UntilMs = null, int? DurationSec = null, string? File = null)
{
	public const string Recording = "recording", Spooled = "spooled", Uploaded = "uploaded", Evicted = "evicted";
	static readonly HashSet<string> States = new(StringComparer.Ordinal) { Recording, Spooled, Uploaded, Evicted };

	/// <summary>Запись на АТС: в спулере или уже загружена.</summary>
	public bool OnPbx => State is Spooled or Uploaded;

	/// <summary>Разбор объекта JSON; битый - null. Неверный durationSec отбрасывается, file берется только для spooled и uploaded.</summary>
	public static PaRecLocal? Parse(JsonElement? v)
	{
		if (v is not { ValueKind: JsonValueKind.Object } o) return null;
		// localId and state must be non-empty strings, and state must be one of the four known
		// values. Otherwise the result is null.
		if (Str(o, "localId") is not { } id || Str(o, "state") is not { } st || !States.Contains(st)) return null;
		// A time without an offset is read as UTC. An unreadable until gives null, but the record
		// is still kept.
		var until = Str(o, "until") is { } s && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var u) ? u.ToUnixTimeMilliseconds() : (long?)null;
		// The value must be a non-negative JSON integer that fits in Int32. For example, 12.5 or
		// -1 gives null.
		var dur = o.TryGetProperty("durationSec", out var de) && de.ValueKind == JsonValueKind.Number && de.TryGetInt32(out var dv) && dv >= 0 ? dv : (int?)null;
		var file = st is Spooled or Uploaded ? Str(o, "file") : null;
		return new PaRecLocal(id, st, until, dur, file);
	}

	/// <summary>
	/// An empty string counts as absent.
	/// </summary>
	static string? Str(JsonElement o, string k) => o.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } s ? s : null;
}
