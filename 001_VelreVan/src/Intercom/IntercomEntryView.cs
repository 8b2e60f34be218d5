/*
 * Holds how one intercom entry is displayed and turns it into the JSON sent to the UI. ToJson
 * reduces a hidden entry to a two-field object; otherwise it writes lowercase enum names, a fixed
 * title key, the subtitle token and an action object.
 */
namespace VelreVan.Intercom;

using System.Text.Json.Nodes;

public sealed record IntercomEntryView(
    IntercomEntryState State,
    IcText? Subtitle,
    IntercomEntryTap Tap,
    string? Arg,
    IntercomEntryQr Qr)
{
    /// <summary>
    /// Shared hidden view; its null fields are never serialized because ToJson returns early for
    /// the hidden state.
    /// </summary>
    public static readonly IntercomEntryView Hidden = new(
        IntercomEntryState.Hidden, null, IntercomEntryTap.None, null, IntercomEntryQr.Hidden);

    public bool Visible => State != IntercomEntryState.Hidden;

    /// <summary>
    /// Serializes the entry for the UI: visibility, state, title key, subtitle token,
    /// tap action with its argument, and QR state.
    /// </summary>
    public JsonObject ToJson()
    {
        if (!Visible) return new JsonObject { ["visible"] = false, ["state"] = "hidden" };
        var action = new JsonObject { ["kind"] = (JsonNode?)(Tap switch
        {
            IntercomEntryTap.Enable => "enable",
            IntercomEntryTap.Issue => "issue",
            IntercomEntryTap.OpenTalk => "openTalk",
            IntercomEntryTap.OpenTalks => "openTalks",
            IntercomEntryTap.OpenPair => "openPair",
            _ => "openHub",
        }) };
        // Arg is written only for Issue, OpenTalk and OpenPair, each under its own key; other tap
        // kinds ignore it.
        if (Tap == IntercomEntryTap.Issue) action["reason"] = Arg;
        if (Tap == IntercomEntryTap.OpenTalk) action["talkId"] = Arg;
        if (Tap == IntercomEntryTap.OpenPair) action["deviceId"] = Arg;
        return new JsonObject
        {
            ["visible"] = true,
            ["state"] = State.ToString().ToLowerInvariant(),
            ["titleKey"] = "ctrIcTitle",
            ["subtitle"] = Subtitle?.ToJson(),
            ["action"] = action,
            ["qr"] = Qr.ToString().ToLowerInvariant(),
        };
    }
}
