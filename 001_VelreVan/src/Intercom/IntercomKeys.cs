/*
 * Turns intercom enum states and raw strings from the page, the relay or the browser into UI
 * string keys and internal codes, each through a single switch expression. Every mapper except
 * ExplainKey ends in a catch-all arm, so unknown or null input still yields a result. The pair,
 * mic and talk labels fall back to their idle keys, an unrecognised microphone error counts as
 * mic_denied, and an unknown page mic state becomes Off. Only ExplainKey returns null, meaning no
 * explanation is shown.
 */
namespace VelreVan.Intercom;

/// <summary>
/// Ключи строк интерфейса для состояний дверного звонка.
/// </summary>
public static class IntercomKeys
{
    /// <summary>
    /// Any value other than Paired and PeerOffline shows the pairing prompt key.
    /// </summary>
    public static string LabelKey(this IntercomPairState s) => s switch
    {
        IntercomPairState.Paired => "CtrIcPaired",
        IntercomPairState.PeerOffline => "CtrIcPeerOffline",
        _ => "CtrIcPair",
    };

    /// <summary>
    /// Only the listening and two muted states get their own key; every other value reads as mic
    /// off.
    /// </summary>
    public static string LabelKey(this IntercomMicState s) => s switch
    {
        IntercomMicState.Listening => "CtrIcMicListening",
        IntercomMicState.MutedPlayback => "CtrIcMicPlayback",
        IntercomMicState.MutedPeerTalking => "CtrIcMicPeer",
        _ => "CtrIcMicOff",
    };

    /// <summary>
    /// Talking uses the CtrIcListening key; any state besides Talking and PeerTalking shows the
    /// talk hint.
    /// </summary>
    public static string LabelKey(this IntercomTalkState s) => s switch
    {
        IntercomTalkState.Talking => "CtrIcListening",
        IntercomTalkState.PeerTalking => "CtrIcPeerTalking",
        _ => "CtrIcTalkHint",
    };

    /// Подпись языка собеседника по источнику.
    public static string PeerLangKey(string? source) => source switch
    {
        "detected" => "CtrIcPeerLangDetected",
        "" or "none" or null => "CtrIcNoPeerLang",
        _ => "CtrIcPeerLang",
    };

    /// Имя ошибки микрофона → код проблемы.
    public static string MicIssueOf(string? error) => error switch
    {
        "NotAllowedError" or "SecurityError" or "PermissionDeniedError" => "mic_denied",
        "TrackStartError" or "NotReadableError" or "AbortError" => "mic_busy",
        "NotFoundError" or "OverconstrainedError" or "DevicesNotFoundError" => "mic_absent",
        "ended" => "mic_ended",
        _ => "mic_denied",
    };

    /// Состояние микрофона со страницы → IntercomMicState.
    public static IntercomMicState MicOf(string? page) => page switch
    {
        "listening" => IntercomMicState.Listening,
        "mutedPlayback" => IntercomMicState.MutedPlayback,
        "mutedPeerTalking" => IntercomMicState.MutedPeerTalking,
        _ => IntercomMicState.Off,
    };

    /// Причина недоступности → ключ пояснения; неизвестная — без пояснения.
    public static string? ExplainKey(string? reason) => reason switch
    {
        "location" => "CtrIcWhyRegion",
        "no_balance" => "CtrWhyNoBalance",
        "cap_reached" => "CtrWhyCapReached",
        _ => null,
    };
}
