using System.Text.Json.Nodes;

namespace VelreVan.Diag;

/// <summary>
/// 05/17#2 — motor (SIP UA) verisi; rapordaki `engine` nesnesinin şekli.
/// Saf veri; tarih biçimi <see cref="PhoneCheckRun"/> üzerinden üretilir.
/// </summary>
public sealed record EngineFacts(
    // registered | registering | failed | idle | disabled | offline
    string State,
    string? Transport = null,                 // udp | tcp | tls
    int? LastSipCode = null,
    string? LastReason = null,                // lokal trim ≤64 (kimlik de olabilir)
    bool? TlsPinOk = null,
    long? LastRegisteredAtMs = null,
    string Media = "webrtc", // sip | webrtc
    // 05/17#5 — çağrı sonlanınca gözlenen TURN sınıflandırması (son 24 saat sayaçları).
    int? TurnExpiredAtCall24h = null,
    int? TurnMissingAtCall24h = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["state"] = State };
        if (Transport is not null) { o["transport"] = Transport; }
        // SIP status codes outside 100–699, including 0 or negatives, are left out rather than
        // reported as a code.
        if (LastSipCode is int c && c is >= 100 and <= 699) { o["lastSipCode"] = LastSipCode; }
        if (LastReason is not null) { o["lastReason"] = LastReason; }
        if (TlsPinOk is not null) { o["tlsPinOk"] = TlsPinOk; }
        // A timestamp of 0 or below counts as never registered, so the key is omitted.
        if (LastRegisteredAtMs is { } r && r > 0) { o["lastRegisteredAt"] = PhoneCheckRun.Iso(r); }

        // Always written, even when it is the "webrtc" default, so the server can rely on the key.
        o["media"] = Media; // zorunlu (sip | webrtc)

        // TURN sayaçları (çağrı sonu gözlemi; yalnızca ≥0 ise eklenir)
        if (TurnExpiredAtCall24h is int ex && ex >= 0) { o["turnExpiredAtCall24h"] = ex; }
        // Negative counters are dropped, but zero is sent, so "none seen" stays distinct from "not
        // known".
        if (TurnMissingAtCall24h is int miss && miss >= 0) { o["turnMissingAtCall24h"] = miss; }
        return o;
    }
}
