/*
 * Turns incoming JSON objects into typed call-translation frames and defines the subtitle entry
 * shapes. Parse filters by frame type and by the optional recipient, then builds a StateChanged,
 * Detected or Transcript record keyed by the call reference.
 */
using System.Text.Json;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

public abstract record TranslateFrame(string CallRef)
{
    public sealed record StateChanged(
        string CallRef,
        string? Side,
        string Status,
        string? Code,
        PhoneTranslateState? State,
        string? Source = null,
        string? TrunkId = null
    ) : TranslateFrame(CallRef);

    public sealed record Transcript(
        string CallRef,
        string Side,
        string Src,
        string Dst,
        bool Final
    ) : TranslateFrame(CallRef);

    public sealed record Detected(string CallRef, string GuestLang) : TranslateFrame(CallRef);

    /// <summary>Null unless a known frame addressed to this line.</summary>
    public static TranslateFrame? Parse(JsonElement o, string? me)
    {
        if (o.ValueKind != JsonValueKind.Object)
            return null;
        var type = PhoneJson.Str(o, "type");
        if (type is null || !PhoneTranslateModel.Frames.Contains(type))
            return null;
        var forUser = PhoneJson.Str(o, "for");
        // A frame is dropped only when both the "for" value and me are present and differ; a frame
        // with no "for", or a null me, passes.
        if (forUser is not null && me is not null && forUser != me)
            return null;
        // Falls back to "callId" when "callRef" is absent; with neither, the frame is dropped.
        var callRef = PhoneJson.Str(o, "callRef") ?? PhoneJson.Str(o, "callId");
        if (callRef is null)
            return null;

        return type switch
        {
            "translate.state" => new StateChanged(
                callRef,
                PhoneJson.Str(o, "side"),
                PhoneJson.Str(o, "status") ?? "",
                PhoneJson.Str(o, "code"),
                PhoneTranslateStates.Of(PhoneJson.Str(o, "state")),
                PhoneJson.Str(o, "source"),
                PhoneJson.Str(o, "trunkId")
            ),
            "translate.detected" when PhoneJson.Str(o, "guestLang") is { } guest => new Detected(
                callRef,
                guest
            ),
            "translate.detected" => null,
            _ => new Transcript(
                callRef,
                PhoneJson.Str(o, "side") ?? "a",
                PhoneJson.Str(o, "src") ?? "",
                PhoneJson.Str(o, "dst") ?? "",
                PhoneJson.Bool(o, "final") ?? false
            ),
        };
    }
}

/// <summary>One subtitle/sub-bar entry.</summary>
public abstract record TranslateEntry
{
    /// <summary>
    /// Shared instances; these field-less records compare equal to any other instance of the same
    /// type.
    /// </summary>
    public static readonly TranslateEntry Hidden = new HiddenEntry();
    public static readonly TranslateEntry Enabled = new EnabledEntry();

    public sealed record HiddenEntry : TranslateEntry;

    public sealed record EnabledEntry : TranslateEntry;

    /// <summary>Mid-flight/error explainer identified by a label key.</summary>
    public sealed record Explained(string LabelKey) : TranslateEntry;
}
