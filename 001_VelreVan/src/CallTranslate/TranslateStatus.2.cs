using System.Text.Json;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>
/// line-translate の状態。無効でも機能は常時見せる
/// (実装前提: 「営業のため、無効でも機能は常時見せる」)。
/// </summary>
public sealed record TranslateStatus(
    /// <summary>この stream が通訳対象か(SOURCE / hold_audio stream)。</summary>
    bool Available = false,
    /// <summary>available=false のときの理由 id (<c>busy</c> / <c>quota-exhausted</c> / <c>source_offline</c> …)。</summary>
    string? ReasonId = null,
    /// <summary><c>xlate-&lt;token&gt;</c>。未通訳なら null。</summary>
    string? CallRef = null,
    PhoneTranslateState State = PhoneTranslateState.Off,
    /// <summary>テナント既定のスタッフ言語 = 利用言語 picker の右側。未知なら null。</summary>
    string? StaffLang = null,
    /// <summary>guest-side 言語 = 利用言語 picker の左側。空なら <c>auto</c>。</summary>
    string GuestLang = "auto",
    /// <summary><c>GuestLang=auto</c> の初動検出結果。</summary>
    string? DetectedGuestLang = null,
    /// <summary>秒課金率 (USD/分, 2-way) 。料金欄の数字はここからのみ出す。</summary>
    double? ChargePerMinuteUsd = null,
    bool Disclose = false,
    /// <summary>現在権利者 id (<c>sip10:101</c> / <c>esl:xxx</c>)。</summary>
    string? SourceId = null,
    /// <summary>Twilio trunk id (<c>TW1:5523</c>)。PSTN 着信側の権利者特定。</summary>
    string? TrunkId = null,
    /// <summary>まだ自分が source でない者向け。</summary>
    TranslateHint? Hint = null,
    TranslatePreroll? Preroll = null,
    /// <summary>外線発信 held 論理行で、translate 対象番号を入力済みなら true。</summary>
    bool OutboundPick = false)
{
    /// <summary>
    /// Null when ReasonId is null or not a reason PhoneTranslateReasons knows; the raw id stays in
    /// ReasonId either way.
    /// </summary>
    public PhoneTranslateReason? Reason => PhoneTranslateReasons.Of(ReasonId);
    /// <summary>
    /// The holder is only exposed while the state counts as active, so a stale source id on a
    /// stopped line never reaches the UI.
    /// </summary>
    public PhoneTranslateSource? Source => PhoneTranslateStates.IsActive(State) ? PhoneTranslateSources.Of(SourceId) : null;

    /// <summary>
    /// Missing or mistyped fields fall back to the record defaults: false flags, null strings, Off
    /// state and "auto" guest language.
    /// </summary>
    public static TranslateStatus Parse(JsonElement o)
    {
        // A detected guest language forces GuestLang back to "auto" below, so the saved guestLang
        // is ignored while detection is in effect.
        var detected = PhoneJson.Str(o, "detectedGuestLang");
        // The price is read only from the nested price object; without that object it is null.
        var price = PhoneJson.Obj(o, "price") is { } priceObj ? PhoneJson.Double(priceObj, "chargeUsdPerMinuteTwoWay") : null;
        // Settled runs last so a parsed reply can never carry a source or trunk id with an
        // inactive state.
        return new TranslateStatus(
            Available: PhoneJson.Bool(o, "available") == true,
            ReasonId: PhoneJson.Str(o, "reason"),
            CallRef: PhoneJson.Str(o, "callRef"), State: PhoneTranslateStates.Of(PhoneJson.Str(o, "state")) ?? PhoneTranslateState.Off,
            StaffLang: PhoneJson.Str(o, "staffLang"),
            // detected が出ているときだけ auto のまま、無ければ保存した言語 (検出継承)。
            GuestLang: detected != null ? "auto" : PhoneJson.Str(o, "guestLang") ?? "auto",
            DetectedGuestLang: detected,
            ChargePerMinuteUsd: price is > 0 and var p && double.IsFinite(p) ? p : null,
            Disclose: PhoneJson.Bool(o, "disclose") == true,
            SourceId: PhoneJson.Str(o, "source"),
            TrunkId: PhoneJson.Str(o, "trunkId"),
            Hint: TranslateHint.Parse(PhoneJson.Obj(o, "hint")),
            Preroll: TranslatePreroll.Parse(PhoneJson.Obj(o, "preroll")),
            OutboundPick: PhoneJson.Bool(o, "outboundPick") == true).Settled();
    }

    /// <summary>メディアが止まっている state で source が残っていたら捨てる。</summary>
    public TranslateStatus Settled() =>
        PhoneTranslateStates.IsActive(State) || (SourceId is null && TrunkId is null) ? this : this with { SourceId = null, TrunkId = null };
}
