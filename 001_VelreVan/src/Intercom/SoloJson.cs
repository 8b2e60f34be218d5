using System;
using System.Text.Json;

namespace VelreVan.Intercom;

/// <summary>
/// The live `solo:<id>` channel, as the wire serves it. The twin of <c>TalkView</c>.
/// </summary>
public sealed record SoloView(bool On, string Phase, string? Fail, string? StopReason,
	SoloPlan Plan, string Route, string MyLang, string PeerLang, string? PeerChosen,
	SoloOffer? Offer, string MeMic, string GuestMic,
	bool MeTalking, bool SpeakerPlaying, bool GuestFacing,
	int GuardMs, int Echoes, SoloPanel Me, SoloPanel Guest) {

	/// <summary>
	/// RouteMe and RouteGuest also serve as the panel keys and as the usage `dir` values.
	/// </summary>
	public const string RouteMe = "me";
	public const string RouteGuest = "guest";
	public const string RouteDuplex = "duplex";
	public const string RouteSpeaker = "speaker";
	public const string StopNoHeadset = "no_headset";
	public const string StopSameAccepted = "same_accepted";

	/// <summary>
	/// The live shape, lifted. A view without a plan that parses is no view and yields null.
	/// </summary>
	public static SoloView? Parse(JsonElement view, JsonElement panels) {
		// The plan is required, while every other field falls back to a default.
		if (view.ValueKind != JsonValueKind.Object || !view.TryGetProperty("plan", out var pj)) return null;
		var plan = SoloPlan.Parse(pj);
		if (plan == null) return null;

		SoloOffer? offer = null;
		if (view.TryGetProperty("offer", out var oj) && oj.ValueKind == JsonValueKind.Object) {
			var id = SoloJson.Str(oj, "id");
			// An offer without an id is dropped entirely; kind defaults to "switch" and lang to
			// "".
			if (id != null) offer = new SoloOffer(id, SoloJson.Str(oj, "kind") ?? "switch",
				SoloJson.Str(oj, "lang") ?? "", SoloJson.Str(oj, "from"), SoloJson.Bool(oj, "collapsed"));
		}

		var myLang = SoloJson.Str(view, "myLang");
		var peerLang = SoloJson.Str(view, "peerLang");
		// A missing key counts as facing the guest; only an explicit false turns it off.
		var guestFacing = !view.TryGetProperty("guestFacing", out var facing) || facing.ValueKind != JsonValueKind.False;

		SoloPanel? me = null, guest = null;
		if (panels.ValueKind == JsonValueKind.Object) {
			if (panels.TryGetProperty(RouteMe, out var m)) me = SoloPanel.Parse(m);
			if (panels.TryGetProperty(RouteGuest, out var g)) guest = SoloPanel.Parse(g);
		}
		// A side without a panel shows an empty one.
		return new SoloView(SoloJson.Bool(view, "on"), SoloJson.Str(view, "phase") ?? "off",
			SoloJson.Str(view, "fail"), SoloJson.Str(view, "stopReason"),
			plan, SoloJson.Str(view, "route") ?? RouteGuest,
			myLang, peerLang, SoloJson.Str(view, "peerChosen"), offer,
			SoloJson.Str(view, "meMic") ?? "idle", SoloJson.Str(view, "guestMic") ?? "listening",
			SoloJson.Bool(view, "meTalking"), SoloJson.Bool(view, "speakerPlaying"), guestFacing,
			SoloJson.Int(view, "guardMs"), SoloJson.Int(view, "echoes"),
			me ?? SoloPanel.Empty(RouteMe, myLang, false), guest ?? SoloPanel.Empty(RouteGuest, peerLang, guestFacing));
	}
}

/// <summary>
/// One turn's usage on one side: audio seconds sent, heard and received, and prompt tokens.
/// </summary>
public sealed record SoloUsage(string Dir, string Session, double SentSec, double HeardSec,
	double RecvSec, int PromptTokens) {

	public static SoloUsage? Parse(JsonElement j) {
		if (j.ValueKind != JsonValueKind.Object) return null;
		var d = SoloJson.Str(j, "dir");
		// Usage is per side, so only "me" or "guest" is accepted; "duplex" and "speaker" yield
		// null.
		if (d != SoloView.RouteMe && d != SoloView.RouteGuest) return null;
		var s = SoloJson.Str(j, "session");
		if (s == null || s.Length == 0) return null;
		// Tokens are truncated toward zero, unlike Int, which rounds: 12.9 reads as 12.
		return new SoloUsage(d, s, SoloJson.Dbl(j, "sentSec"), SoloJson.Dbl(j, "heardSec"),
			SoloJson.Dbl(j, "recvSec"), (int)SoloJson.Dbl(j, "promptTokens"));
	}
}

/// <summary>
/// Field readers for the solo wire. Missing or mistyped values read as null, false or zero.
/// </summary>
internal static class SoloJson {
	/// <summary>
	/// Empty strings read as null like missing ones, so every `?? default` at the call sites also
	/// replaces "".
	/// </summary>
	public static string? Str(JsonElement o, string k)
		=> o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
			? v.GetString() is { Length: > 0 } s ? s : null : null;

	/// <summary>
	/// Only a JSON true counts; the string "true" or the number 1 reads as false.
	/// </summary>
	public static bool Bool(JsonElement o, string k)
		=> o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

	/// <summary>
	/// Math.Round uses banker's rounding, so 2.5 reads as 2 and 3.5 as 4.
	/// </summary>
	public static int Int(JsonElement o, string k)
		=> o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
			? (int)Math.Round(v.GetDouble()) : 0;

	public static double Dbl(JsonElement o, string k)
		=> o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
			? v.GetDouble() : 0;

}
