using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>WebRTC payload of the per-call copilot. Inbound frames are matched by callRef and by `for`
/// (the side they target) — events addressed to someone else are ignored.</summary>
public abstract record TranslateFrame(string CallRef) {
    /// <summary>callRef is mandatory; an inbound frame without one is dropped.</summary>
    public static TranslateFrame? Parse(JsonElement o, string? me) {
        if (o.ValueKind != JsonValueKind.Object) return null;
        var type = PhoneJson.Str(o, "type");
        // Types outside both lists are dropped before `for` or the call reference is read.
        if (type is null || !(PhoneTranslateModel.Frames.Contains(type) || OfferFrames.Contains(type))) return null;
        // Drop frames not addressed to this app.
        var forWho = PhoneJson.Str(o, "for");
        // A frame without `for`, or parsed with no known identity, is kept; only a mismatch drops
        // it.
        if (forWho is not null && me is not null && forWho != me) return null;
        // callId is read when callRef is absent.
        var callRef = PhoneJson.Str(o, "callRef") ?? PhoneJson.Str(o, "callId");
        if (callRef is null) return null;
        // Every accepted type not named below becomes a Transcript: side defaults to "a", src and
        // dst to empty, and Final is true only for an explicit boolean true. A detected, offer or
        // warn frame missing its payload yields null, so no partial event is produced.
        return type switch {
            "translate.state" => new StateChanged(callRef, PhoneJson.Str(o, "side"), PhoneJson.Str(o, "status") ?? "",
                PhoneJson.Str(o, "code"), UiModel.PhoneTranslateStates.Of(PhoneJson.Str(o, "state")),
                PhoneJson.Str(o, "source"), PhoneJson.Str(o, "trunkId"), PhoneJson.Str(o, "reason")),
            "translate.detected" => PhoneJson.Str(o, "guestLang") is { } guestLang ? new Detected(callRef, guestLang) : null,
            "translate.offer" => TranslateOffer.Parse(PhoneJson.Obj(o, "offer")) is { } offer ? new OfferMade(callRef, offer) : null,
            "translate.warn" => TranslateWarn.Parse(o) is { } warn ? new Warned(callRef, warn) : null,
            _ => new Transcript(callRef, PhoneJson.Str(o, "side") ?? "a", PhoneJson.Str(o, "src") ?? "",
                PhoneJson.Str(o, "dst") ?? "", PhoneJson.Bool(o, "final") == true),
        };
    }

    /// <summary>Offer and warning frame types, accepted alongside the translate frames.</summary>
    public static readonly IReadOnlyList<string> OfferFrames = ["translate.offer", "translate.warn"];

    public sealed record StateChanged(string CallRef, string? Side, string Status, string? Code,
        PhoneTranslateState? State, string? Source = null, string? TrunkId = null, string? Reason = null) : TranslateFrame(CallRef);

    public sealed record OfferMade(string CallRef, TranslateOffer Offer) : TranslateFrame(CallRef);

    public sealed record Warned(string CallRef, TranslateWarn Warn) : TranslateFrame(CallRef);

    public sealed record Detected(string CallRef, string GuestLang) : TranslateFrame(CallRef);
    public sealed record Transcript(string CallRef, string Side, string Src, string Dst, bool Final) : TranslateFrame(CallRef);
}
