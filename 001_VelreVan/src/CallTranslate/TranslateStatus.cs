using System;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>
/// The call translation status: engine state, languages, charge and the panels the
/// shell shows.
///
/// Guest language has two parts. <see cref="GuestLang"/> is a pin, or <c>auto</c>.
/// <see cref="DetectedGuestLang"/> is what the engine detected. Use
/// <see cref="GuestHuman"/> to ask whether a human guest language is known.
/// </summary>
/// <param name="Available">This extension may translate right now.</param>
/// <param name="ReasonId">Why translation is unavailable. Null when available. Use
/// <see cref="Reason"/>.</param>
/// <param name="CallRef">Server-issued id of the call the state refers to.</param>
/// <param name="State">Engine state.</param>
/// <param name="StaffLang">What the staff hears.</param>
/// <param name="GuestLang">The guest language: a pin, or <c>auto</c>.</param>
/// <param name="DetectedGuestLang">The guest's language, detected. Null until the engine
/// settles.</param>
/// <param name="ChargePerMinuteUsd">Two-way charge per minute in USD. Null when not a
/// positive finite number.</param>
/// <param name="Disclose">The guest must be told first.</param>
/// <param name="SourceId">Who runs the engine. Cleared while not active.</param>
/// <param name="TrunkId">The trunk in use. Cleared while not active.</param>
/// <param name="Hint">The guest hint, if any.</param>
/// <param name="Preroll">The pre-rendered opening line, if any.</param>
/// <param name="OutboundPick">The outbound call waits for a pick.</param>
/// <param name="GuestLangClass"><c>human</c> or <c>auto</c>. Null when the server sent
/// no class.</param>
/// <param name="Offer">Display-ready offer view. Only read while active.</param>
/// <param name="Warn">Warning view. Only read while active.</param>
/// <param name="StopReasonId">Why the other side stopped translation, if it did.</param>
/// <param name="SideA">A-leg status, e.g. <c>error</c>.</param>
/// <param name="SideB">B-leg status, same values as <see cref="SideA"/>.</param>
/// <param name="SameLang">The two languages are one language.</param>
public sealed record TranslateStatus(
    bool Available = false,
    string? ReasonId = null,
    string? CallRef = null,
    PhoneTranslateState State = PhoneTranslateState.Off,
    string? StaffLang = null,
    string GuestLang = "auto",
    string? DetectedGuestLang = null,
    double? ChargePerMinuteUsd = null,
    bool Disclose = false,
    string? SourceId = null,
    string? TrunkId = null,
    TranslateHint? Hint = null,
    TranslatePreroll? Preroll = null,
    bool OutboundPick = false,
    string? GuestLangClass = null,
    TranslateOffer? Offer = null,
    TranslateWarn? Warn = null,
    string? StopReasonId = null,
    string? SideA = null,
    string? SideB = null,
    bool SameLang = false
)
{
    /// <summary>A human guest language (pinned or detected).</summary>
    public const string ClassHuman = "human";
    /// <summary>The engine is still deciding.</summary>
    public const string ClassAuto = "auto";

    /// <summary>A <see cref="SideA"/>/<see cref="SideB"/> value: that leg has failed.</summary>
    public const string SideError = "error";

    /// <summary>The unavailable reason, mapped from <see cref="ReasonId"/>.</summary>
    public PhoneTranslateReason? Reason => PhoneTranslateReasons.Of(ReasonId);

    /// <summary>True when a human guest language is known. Without a class, any
    /// <see cref="GuestLang"/> other than <c>auto</c> counts as human.</summary>
    public bool GuestHuman =>
        GuestLangClass is null
            ? GuestLang != ClassAuto
            : GuestLangClass == ClassHuman;

    /// <summary>Which leg is <c>error</c> on a live call (<c>a</c> or <c>b</c>), or null
    /// when neither is.</summary>
    public string SideDown => State == PhoneTranslateState.Live && string.Equals(SideB, SideError, StringComparison.Ordinal)
        ? "b"
        : (State == PhoneTranslateState.Live && string.Equals(SideA, SideError, StringComparison.Ordinal) ? "a" : null);

    /// <summary>Who runs the engine. Null while not active.</summary>
    public PhoneTranslateSource? Source => !PhoneTranslateStates.IsActive(State)
        ? null
        : PhoneTranslateSources.Of(SourceId);

    /// <summary>Parse a status object.
    /// Reads both the class pair and the raw field, so a server that only sent
    /// <c>guestLang</c> still parses.</summary>
    public static TranslateStatus Parse(System.Text.Json.JsonElement o)
    {
        // The raw class is stored as sent, so GuestHuman follows the server's class even when
        // GuestLang was set to auto here.
        var klass = PhoneJson.Str(o, "guestLangClass");
        var detectedField = PhoneJson.Str(o, "detectedGuestLang");
        // A missing guestLang is read as auto, so later comparisons never see null.
        var rawGuest = PhoneJson.Str(o, "guestLang") ?? ClassAuto;
        // Without a class, a detection means the guest language is still auto.
        string languageField;
        string? detected;
        if (klass is null)
        {
            // With no class, a present detected field forces auto even if guestLang holds a
            // language. With no detected field, the raw value is used as sent.
            languageField = detectedField is not null ? ClassAuto : rawGuest;
            detected = detectedField;
        }
        else if (klass == ClassHuman && rawGuest != ClassAuto)
        {
            // Only a human class with a real language keeps the pin. Any detected field is dropped
            // so a pinned guest never also shows a detection.
            languageField = rawGuest;
            detected = null;
        }
        else
        {
            languageField = ClassAuto;
            // A class other than human, or human with no pinned language, leaves the guest
            // language auto. A non-auto raw value then counts as the detection when no detected
            // field came. Class auto, guestLang "de" and no detectedGuestLang give GuestLang
            // "auto" and DetectedGuestLang "de".
            detected = detectedField ?? (rawGuest != ClassAuto ? rawGuest : null);
        }
        // A missing or unrecognised state falls back to the enum's default value rather than
        // failing the parse.
        var state = PhoneTranslateStates.Of(PhoneJson.Str(o, "state")).GetValueOrDefault();
        // Settled runs last so every parsed status that is not active drops SourceId and TrunkId.
        // Offer and Warn are only parsed while active, so a stale panel from a finished call is
        // never shown. A charge of zero, a negative charge, NaN or infinity becomes null, so 0.12
        // is kept and 0 is not. Flags use == true, so a missing flag reads as false.
        return new TranslateStatus(
            Available: PhoneJson.Bool(o, "available") == true,
            ReasonId: PhoneJson.Str(o, "reason"),
            CallRef: PhoneJson.Str(o, "callRef"),
            State: state,
            StaffLang: PhoneJson.Str(o, "staffLang"),
            GuestLang: languageField,
            DetectedGuestLang: detected,
            ChargePerMinuteUsd: PhoneJson.Obj(o, "price") is { } price && PhoneJson.Double(price, "chargeUsdPerMinuteTwoWay") is { } usd && usd > 0 && double.IsFinite(usd)
                ? usd
                : null,
            Disclose: PhoneJson.Bool(o, "disclose") == true,
            SourceId: PhoneJson.Str(o, "source"),
            TrunkId: PhoneJson.Str(o, "trunkId"),
            Hint: TranslateHint.Parse(PhoneJson.Obj(o, "hint")),
            Preroll: TranslatePreroll.Parse(PhoneJson.Obj(o, "preroll")),
            OutboundPick: PhoneJson.Bool(o, "outboundPick") == true,
            GuestLangClass: klass,
            Offer: PhoneTranslateStates.IsActive(state) ? TranslateOffer.Parse(PhoneJson.Obj(o, "offer")) : null,
            Warn: PhoneTranslateStates.IsActive(state) ? TranslateWarn.Parse(PhoneJson.Obj(o, "warn")) : null,
            StopReasonId: PhoneJson.Str(o, "stopReason"),
            SideA: PhoneJson.Obj(o, "sides") is { } sides && PhoneJson.Obj(sides, "a") is { } sA ? PhoneJson.Str(sA, "status") : null,
            SideB: PhoneJson.Obj(o, "sides") is { } sides2 && PhoneJson.Obj(sides2, "b") is { } sB ? PhoneJson.Str(sB, "status") : null
        ).Settled();
    }

    /// <summary>A not-active status carries no server ids: <see cref="SourceId"/> and
    /// <see cref="TrunkId"/> are cleared.</summary>
    public TranslateStatus Settled() =>
        !PhoneTranslateStates.IsActive(State) && (SourceId is not null || TrunkId is not null)
            ? this with { SourceId = null, TrunkId = null }
            : this;
}
