using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Home;

/// <summary>One device's raw presence context.</summary>
public sealed record PresenceState(
	bool? OnSite,
	bool? Dnd,
	bool AaArmed,
	bool PauseSupported = true,
	bool DndSupported = true,
	bool PausePending = false,
	bool DndPending = false,
	// The operator-allowed options this device may be put into.
	PresenceAllowed? Allowed = null);

/// <summary>One device's operator-allowed presence options; an absent flag counts as open.</summary>
public sealed record PresenceAllowed(bool? OnSite = null, bool? Dnd = null, bool? AutoAnswer = null)
{
	/// <summary>
	/// Only an explicit false closes an option; null counts as allowed.
	/// </summary>
	public bool Open => OnSite != false && Dnd != false && AutoAnswer != false;

	/// <summary>
	/// Extracts the flags from a camelCase JSON object; null when the element is not an object.
	/// </summary>
	public static PresenceAllowed? Of(JsonElement o) => o.ValueKind != JsonValueKind.Object ? null
		: new PresenceAllowed(ReadFlag(o, "onSite"), ReadFlag(o, "dnd"), ReadFlag(o, "autoAnswer"));

	/// <summary>
	/// Same rule as the JsonElement reader: anything but a JSON boolean, including a missing key or
	/// JSON null, gives a null flag.
	/// </summary>
	public static PresenceAllowed? Of(JsonNode n)
	{
		// A missing key or JSON null arrives here as a null node; the type test turns that into a
		// null flag.
		bool? flag(JsonNode x) => x is JsonValue v && v.TryGetValue(out bool r) ? r : null;
		return n is JsonObject o ? new PresenceAllowed(flag(o["onSite"]!), flag(o["dnd"]!), flag(o["autoAnswer"]!)) : null;
	}

	/// <summary>
	/// Only true or false literals count; strings like "true" and numbers give null.
	/// </summary>
	internal static bool? ReadFlag(JsonElement x, string k) => x.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
}

/// <summary>One presence change: either the on-site flag (OnSiteSet) or DND, set to To.</summary>
public sealed record PresenceRequest(bool OnSiteSet, bool To, bool ViaServiceCall = false)
{
	/// <summary>
	/// The on-site request never goes through a service call.
	/// </summary>
	public static PresenceRequest OnSite(bool to) => new(true, to);
	public static PresenceRequest DndTo(bool to, bool viaServiceCall = false) => new(false, to, viaServiceCall);
}

/// <summary>One presence button's view state: pressed, enabled and whether an administrator
/// disabled it.</summary>
public readonly record struct PresenceButtonView(bool Pressed, bool Enabled, bool DisabledByAdmin = false);

/// <summary>Which of the on-site, DND and auto-answer presence buttons are pressed.</summary>
public readonly record struct PresencePressed(bool OnSite, bool Dnd, bool AutoAnswer);
