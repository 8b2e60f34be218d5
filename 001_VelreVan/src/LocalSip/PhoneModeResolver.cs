using System.Collections.Generic;
using VelreVan.UiModel;

namespace VelreVan.LocalSip;

/// <summary>
/// Режим телефона по тому, из чего идут его исходящие: «из Garvora» — только номера
/// сети (устройства и комнаты), «с SIP» — только свои линии, «через Garvora и SIP» —
/// и то и другое. Пустой список без сессии — нет режима.
/// </summary>
public static class PhoneModeResolver
{
	/// <summary>Происхождение номера по его ключу: своя линия, комната или устройство сети.</summary>
	public static string? OriginOfKey(string? key) =>
		key == null ? null
		: key.StartsWith("local:", StringComparison.Ordinal) ? "LOCAL"
		: key.StartsWith("room:", StringComparison.Ordinal) ? "ROOM"
		: key.StartsWith("device:", StringComparison.Ordinal) || key.StartsWith("garvora:", StringComparison.Ordinal) ? "GARVORA_DEVICE"
		: null;

	public static PhoneMode Of(bool session, IEnumerable<string?> lineOrigins)
	{
		// Materialized so the sequence is enumerated once.
		var origins = lineOrigins.ToList();
		// A session alone counts as network calling, even with no lines.
		var fromDevice = session || origins.Any(o => o == "GARVORA_DEVICE" || o == "ROOM");
		var fromLocal = origins.Any(o => o == "LOCAL");
		// No session with ["LOCAL", null] gives Sip. A session with no lines gives Garvora. Null
		// origins count as nothing.
		return fromDevice && fromLocal ? PhoneMode.Mixed
			: fromDevice ? PhoneMode.Garvora
			: fromLocal ? PhoneMode.Sip : PhoneMode.None;
	}
}
