/*
 * Maps intercom states and server strings to shared UI resource keys, and mic state names back to
 * the enum, with a fallback key or value for anything not listed.
 */
namespace VelreVan.Intercom;

using Garvora.Voip.Intercom;

/// <summary>Подписи интеркома одни на Windows и Android.</summary>
public static class IntercomKeys
{
    /// <summary>
    /// Any state other than Paired or PeerOffline, None included, gets the pairing prompt key.
    /// </summary>
    public static string LabelKey(this IntercomPairState s) => s switch
    {
        IntercomPairState.Paired => "CtrIcPaired",
        IntercomPairState.PeerOffline => "CtrIcPeerOffline",
        _ => "CtrIcPair",
    };

    /// <summary>
    /// Off and any value not listed share the mic-off key.
    /// </summary>
    public static string LabelKey(this IntercomMicState s) => s switch
    {
        IntercomMicState.Listening => "CtrIcMicListening",
        IntercomMicState.MutedPlayback => "CtrIcMicPlayback",
        IntercomMicState.MutedPeerTalking => "CtrIcMicPeer",
        _ => "CtrIcMicOff",
    };

    /// <summary>
    /// States other than Talking and PeerTalking show the talk hint.
    /// </summary>
    public static string LabelKey(this IntercomTalkState s) => s switch
    {
        IntercomTalkState.Talking => "CtrIcListening",
        IntercomTalkState.PeerTalking => "CtrIcPeerTalking",
        _ => "CtrIcTalkHint",
    };

    /// <summary>detected — «определён»; пусто — языка нет; иначе — с именем языка.</summary>
    public static string PeerLangKey(string? source) => source switch
    {
        "detected" => "CtrIcPeerLangDetected",
        "" or "none" or null => "CtrIcNoPeerLang",
        _ => "CtrIcPeerLang",
    };

    /// <summary>Имя состояния из UI.mic ('off' / 'listening' / 'mutedPlayback' / 'mutedPeerTalking').</summary>
    public static IntercomMicState MicOf(string? page) => page switch
    {
        "listening" => IntercomMicState.Listening,
        "mutedPlayback" => IntercomMicState.MutedPlayback,
        "mutedPeerTalking" => IntercomMicState.MutedPeerTalking,
        _ => IntercomMicState.Off,
    };

    /// <summary>Причина недоступности (location / no_balance / cap_reached) → ключ пояснения; иначе null.</summary>
    public static string? ExplainKey(string? reason) => reason switch
    {
        "location" => "CtrIcWhyRegion",
        "no_balance" => "CtrWhyNoBalance",
        "cap_reached" => "CtrWhyCapReached",
        _ => null,
    };
}
