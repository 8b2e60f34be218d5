using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>Setup wizard state. v1 steps are exactly number, owner_extension, team, inbound, hours, voicemail, test_call, done.</summary>
public sealed record PbxSetupState(
    long Revision, string Step, IReadOnlyDictionary<string, string> Checks,
    string NextAction, long? AppliedConfigRevision, JsonElement? DraftRefs)
{
    public static readonly IReadOnlyList<string> Steps =
    [
        "number", "owner_extension", "team", "inbound", "hours", "voicemail", "test_call", "done",
    ];
    /// <summary>Known substep states. Any other state reads as null.</summary>
    public static readonly IReadOnlySet<string> CheckStates = new HashSet<string>(StringComparer.Ordinal)
        { "missing", "saved", "applied", "verified", "failed" };

    /// <summary>
    /// Absent names and unknown states both read as null, so callers cannot tell the two apart.
    /// </summary>
    public string? Check(string name) => Checks.TryGetValue(name, out var s) && CheckStates.Contains(s) ? s : null;

    public static PbxSetupState Parse(JsonElement o)
    {
        // Non-string check values are dropped, and a missing "checks" object yields an empty map,
        // so Check then returns null for every name.
        var checks = PhoneJson.Obj(o, "checks") is { } c
            ? c.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
               .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        // Revision is the only required field: without it parsing throws JsonException, while the
        // other fields fall back to defaults or null.
        long rev = PhoneJson.Long(o, "revision") ?? throw new JsonException("setup without revision");
        // draftRefs is cloned so it stays usable after the source JsonDocument is disposed.
        return new PbxSetupState(
            rev,
            PhoneJson.Str(o, "step") ?? "number",
            checks,
            PhoneJson.Str(o, "nextAction"),
            PhoneJson.Long(o, "appliedConfigRevision"),
            PhoneJson.Obj(o, "draftRefs")?.Clone());
    }
}

/// <summary>One-time SIP password.</summary>
public sealed record PbxOneTimePassword(PbxSecret Password, JsonElement Rest);

/// <summary>Capabilities server-issued on the integration token. Never derived client-side from a role.</summary>
public readonly record struct PbxCaps(bool Read, bool Write, bool Order, bool Invite)
{
    public static PbxCaps From(VelreVan.SelfServe.PhoneSsContext ctx) =>
        new(ctx.Has(VelreVan.SelfServe.PhoneSsCapability.Read),
            ctx.Has(VelreVan.SelfServe.PhoneSsCapability.Write),
            ctx.Has(VelreVan.SelfServe.PhoneSsCapability.Order),
            ctx.Has(VelreVan.SelfServe.PhoneSsCapability.Invite));

    /// <summary>Display role. Visual guidance only — never enforcement. Precedence owner&gt;writer&gt;reader&gt;self.</summary>
    public PbxRole Role => Order ? PbxRole.Owner : Write ? PbxRole.Writer : Read ? PbxRole.Reader : PbxRole.Self;
}

/// <summary>Server-supplied values the rights table needs beyond the cached overview
/// (own-extension ownership is only knowable from the last mutation response). Unknown =
/// NULL = fail closed.</summary>
public sealed record PbxRightsCtx(
    bool? Suspended = false, bool? Dedicated = null, IReadOnlySet<string>? LawBlocks = null, bool? OwnExtension = null)
{
    /// <summary>
    /// Overview values replace the current ones only when present. A null Suspended or Tier keeps
    /// what is already set, and any Tier other than "dedicated" sets Dedicated to false. LawBlocks
    /// and OwnExtension are never touched here.
    /// </summary>
    public PbxRightsCtx WithOverview(PbxOverview? o) => o?.Pbx is { } p
        ? this with { Suspended = p.Suspended ?? Suspended, Dedicated = p.Tier is null ? Dedicated : p.Tier == "dedicated" }
        : this;

    public static readonly PbxRightsCtx Default = new();
}

/// <summary>Result of resolving a data element's state. Never infer state from an absent key.</summary>
public readonly record struct PbxElementState(PbxElementState.Kind State, string? Why)
{
    public enum Kind { Enabled, Disabled, Hidden }
    public static readonly PbxElementState Enabled = new(Kind.Enabled, null);
    public static readonly PbxElementState Hidden = new(Kind.Hidden, null);
    public static PbxElementState Off(string why) => new(Kind.Disabled, why);
    public bool IsEnabled => State == Kind.Enabled;
    /// <summary>
    /// A Disabled state with a null Why encodes as "disabled:".
    /// </summary>
    public string Encode() => State switch { Kind.Enabled => "enabled", Kind.Hidden => "hidden", _ => "disabled:" + Why };
}
