using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Ring.Signals;

/// <summary>
/// One named ring choice the server offers, with the preset it falls back to.
/// </summary>
public sealed record RingChoice(
    string Id,
    string Source,
    string Title,
    string? Character,
    string Fallback,
    string Url,
    string Sha256,
    long Bytes)
{
    /// <summary>The wire shape the media cache verifies — id, url, sha256, bytes.</summary>
    public RingAsset AsAsset() => new(Id, Source, Url, Sha256, Bytes, Fallback, Title);
}

/// <summary>
/// An effective signal for ONE ring kind.
/// </summary>
/// <remarks>
/// <c>source</c> says WHERE the answer came from, so the picker can label "your company's
/// choice" versus "inherited from location" and leave the effective choice LIVE. Unknown sources
/// coerce to <c>"none"</c>, never dropped.
/// </remarks>
public sealed record RingKindView(string Signal, string Source);

/// <summary>The current answer for one phone, from either response.</summary>
public abstract record RingAssetsReply
{
    /// <summary>Your cached set is still current — re-resolve nothing.</summary>
    public sealed record Unchanged(string RingSetHash) : RingAssetsReply;

    public sealed record Full(RingAssetsState State) : RingAssetsReply;
}

/// <summary>
/// The client side of the realtime ring-asset seam — running, and parsing, one assumption.
/// </summary>
/// <remarks>
/// This resolves PER KIND, and a DECLARED kind may point at a server-designed asset while an
/// UNDECLARED one always plays the baked preset. A signal is CLOSED over the presets plus
/// <c>factory</c> ("follow the company default" — distinct from unset), and an unknown spelling
/// JUST IS NOT DECLARED; a source coerces to <c>"none"</c>, a <c>groupNames</c> entry whose
/// value is not a string drops INSIDE the entry, and a non-object <c>groupNames</c> drops
/// INSIDE the object rather than failing the proof.
/// </remarks>
public static partial class RingAssetsJson
{
    /// <summary>
    /// Only lowercase hex passes, so a digest is lowercased before it is checked against this
    /// pattern.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex ShaRe();

    /// <summary>
    /// Exactly sixteen lowercase hex characters. An uppercase or shorter hash fails and is treated
    /// as absent.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{16}$")]
    private static partial Regex HashRe();

    public static bool IsHash(string? v) => v is not null && HashRe().IsMatch(v);

    public static bool IsSha(string? v) => v is not null && ShaRe().IsMatch(v);

    /// <summary>The keys a set may carry, in wire order — <c>all</c> first.</summary>
    public static readonly IReadOnlyList<string> SetKeys =
        new[] { "all" }.Concat(PbxRing.Kinds).ToArray();

    /// <summary>Parse the owner's self object — the FULL proof at the response's top level.</summary>
    public static RingAssetsReply Parse(JsonElement o)
    {
        // A server that cannot produce a trustworthy 16-hex hash answers without it, and this
        // client never faults on the absence; the catch-up guard then has no pin — exactly the
        // legacy path, "" rather than null so that the cache key stays a string.
        var hash = Str(o, "ringSetHash");
        // Anything that is not a valid hash, such as uppercase hex, becomes "" and not null. The
        // hash always reaches the reply as a string.
        var identity = hash is not null && IsHash(hash) ? hash : "";
        // The hash is resolved first, so an Unchanged reply still carries the pin. Only a literal
        // true counts as unchanged; false, absent or non-boolean values fall through to a full
        // parse.
        if (PhoneJson.Bool(o, "unchanged") is true) return new RingAssetsReply.Unchanged(identity);

        return new RingAssetsReply.Full(State(o, identity));
    }

    public static RingAssetsReply Parse(string json)
    {
        // Malformed text throws from JsonDocument.Parse. The document is disposed when this method
        // returns.
        using var doc = JsonDocument.Parse(json);
        return Parse(doc.RootElement);
    }

    private static RingAssetsState State(JsonElement o, string hash)
    {
        // A later key that normalises to the same ref overwrites an earlier one.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (PhoneJson.Obj(o, "groupNames") is { } g)
            foreach (var kv in g.EnumerateObject())
            {
                // Entries are stored under the normalised ref, not the raw property name. A name
                // that fails the check is skipped without failing the object.
                if (PbxRing.ValidRef(kv.Name) is not { } key) continue;
                // The value is looked up by the raw name. A non-string or whitespace-only value
                // drops only this entry.
                var name = Str(g, kv.Name);
                if (name is not null) names[key] = name;
            }

        return new RingAssetsState(
            ConnectionId: Str(o, "connectionId") ?? "",
            Extension: Str(o, "extension"),
            CanChange: PhoneJson.Bool(o, "canChange") is true,
            RingSignals: PhoneJson.Obj(o, "ringSignals") is { } rs ? SignalSet(rs) : null,
            SetBy: Str(o, "setBy"),
            Effective: KindViews(PhoneJson.Obj(o, "effective")),
            Inherited: KindViews(PhoneJson.Obj(o, "inherited")),
            GroupNames: names,
            AppOverride: Str(o, "appOverride") == "pbx" ? "pbx" : "contact",
            StaffMayChangeOwn: PhoneJson.Bool(o, "staffMayChangeOwn") ?? true,
            FeatureReady: PhoneJson.Bool(o, "featureReady") is true,
            Assets: PhoneJson.Objects(o, "assets")
                .Select(Asset).OfType<RingAsset>().ToList(),
            RingSetHash: hash,
            Choices: PhoneJson.Prop(o, "choices") is { ValueKind: JsonValueKind.Array }
                ? PhoneJson.Objects(o, "choices").Select(Choice).OfType<RingChoice>().ToList() : null);
    }

    /// <summary>
    /// The declared signals — <c>all</c> plus the kinds. NO EMPTY SET is the ABSENCE of a
    /// reading.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? SignalSet(JsonElement o)
    {
        // Only SetKeys are read, so an unknown key in the object is ignored.
        var set = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in SetKeys)
            if (Str(o, key) is { } raw && SetValue(raw) is { } v) set[key] = v;
        // An object with no valid keys gives null, the same as an absent ringSignals.
        return set.Count > 0 ? set : null;
    }

    /// <summary>
    /// <c>factory</c> is its OWN value — "follow the company default". It must survive as
    /// distinct-from-unset, so it cannot go through <see cref="PbxRing.ValidSignal"/>.
    /// </summary>
    public static string? SetValue(string? v) => v == "factory" ? v : PbxRing.ValidSignal(v);

    /// <summary>
    /// The per-kind effective / inherited views.
    /// <para>
    /// An entry that does not prove its signal DROPS WHOLESALE; an unknown source coerces to
    /// <c>"none"</c>. PRESENT-VS-EMPTY: an ABSENT object is an empty dictionary; a malformed
    /// per-kind entry beside it never erases a whole one. <c>factory</c> IS A VALID SIGNAL
    /// HERE — "following the company default" — so only an ABSENT key is unlabelled.
    /// </para>
    /// </summary>
    private static IReadOnlyDictionary<string, RingKindView> KindViews(JsonElement? o)
    {
        var views = new Dictionary<string, RingKindView>(StringComparer.Ordinal);
        // An absent or non-object view gives an empty dictionary, never null.
        if (o is not { } obj) return views;
        foreach (var kind in PbxRing.Kinds)
        {
            // A kind whose entry is missing or not an object is left out. The other kinds still
            // load.
            if (PhoneJson.Obj(obj, kind) is not { } e) continue;
            // A bad signal drops the whole entry, source included, so no kind is shown with a
            // source but no signal.
            if (SetValue(Str(e, "signal")) is not { } signal) continue;
            views[kind] = new RingKindView(signal,
                Str(e, "source") is { } s && Sources.Contains(s) ? s : "none");
        }
        return views;
    }

    /// <summary>The sources a view may carry; anything else coerces to <c>"none"</c>.</summary>
    private static readonly HashSet<string> Sources = new()
        { "connection", "operator", "location", "none", "group", "line" };

    /// <summary>
    /// An asset a client will link TO — id on the preset allow, sha256 lowercase HEX, an
    /// ABSOLUTE url. A <c>url</c> whose kind is not https may still PARSE: the cache owns the
    /// LOOPBACK allowance, and dropping it here would make that rule dead code.
    /// </summary>
    private static RingAsset? Asset(JsonElement o)
    {
        // The id must be a valid preset signal. Otherwise the asset is discarded.
        if (PbxRing.ValidSignal(Str(o, "id")) is not { } id) return null;
        // The digest is lowercased before the check, so uppercase hex from the server is accepted
        // and stored lowercase.
        if (Str(o, "sha256")?.ToLowerInvariant() is not { } sha || !IsSha(sha)) return null;
        // Any other scheme, or a relative url, leaves url null. The asset is still kept, not
        // dropped.
        var raw = Str(o, "url");
        string? url = raw is not null &&
            (raw.StartsWith("https://", StringComparison.Ordinal) ||
             raw.StartsWith("http://", StringComparison.Ordinal)) ? raw : null;

        // Missing bytes become 0, a missing title becomes the id, and any source other than
        // "custom" becomes "catalog".
        return new RingAsset(id,
            Str(o, "source") == "custom" ? "custom" : "catalog",
            url, sha,
            PhoneJson.Long(o, "bytes") ?? 0,
            PbxRing.ValidSignal(Str(o, "fallback")),
            Str(o, "title") ?? id);
    }

    /// <summary>
    /// One NAMED choice. It rides the SAME proof as an asset, and then carries the
    /// <c>character</c> a human reads beside its title.
    /// </summary>
    private static RingChoice? Choice(JsonElement o)
    {
        // A choice that fails the asset checks is dropped, so every choice has a preset id and a
        // valid digest.
        var asset = Asset(o);
        if (asset is null) return null;
        return new RingChoice(asset.Id, asset.Source, asset.Title, Str(o, "character"),
            asset.Fallback, asset.Url, asset.Sha256, asset.Bytes);
    }

    /// <summary>Render the wire shape — for the persisted cache, round-trippable by
    /// <see cref="Parse(JsonElement)"/>.</summary>
    public static JsonObject ToJson(RingAssetsState s)
    {
        // Each view is written back as a signal/source pair, the shape KindViews reads.
        static JsonObject Views(IReadOnlyDictionary<string, RingKindView> m) =>
            new(m.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, new JsonObject
            {
                ["signal"] = kv.Value.Signal,
                ["source"] = kv.Value.Source,
            })));

        // Null stays absent on the wire. On read-back, SignalSet again yields null rather than an
        // empty set.
        var signals = s.RingSignals is null
            ? null
            : new JsonObject(s.RingSignals.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value)));
        // Keys are already normalised refs, so they pass ValidRef again when re-read.
        var names = new JsonObject(s.GroupNamesOrEmpty
            .Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value)));
        // A null url is written as JSON null. Str then reads it back as null, matching the parsed
        // state.
        var assets = new JsonArray(s.AssetsOrEmpty.Select(a => (JsonNode?)new JsonObject
        {
            ["id"] = a.Id,
            ["source"] = a.Source,
            ["url"] = a.Url,
            ["sha256"] = a.Sha256,
            ["bytes"] = a.Bytes,
            ["fallback"] = a.Fallback,
            // The human name rides the cache beside the rest of the asset's identity, so a
            // warm-started picker still says WHAT is ringing — and a choice reads the SAME
            // title back instead of degrading to its raw id.
            ["title"] = a.Title,
        }).ToArray());
        // Null choices stay JSON null, which State reads back as null rather than an empty list.
        var choices = s.Choices is null ? null : new JsonArray(s.Choices.Select(c => (JsonNode?)new JsonObject
        {
            ["id"] = c.Id,
            ["source"] = c.Source,
            ["title"] = c.Title,
            ["character"] = c.Character,
            ["fallback"] = c.Fallback,
            ["url"] = c.Url,
            ["sha256"] = c.Sha256,
            ["bytes"] = c.Bytes,
        }).ToArray());
        // The object is written at the top level, the same level Parse reads, so the cache can be
        // passed straight back to Parse.
        return new JsonObject
        {
            ["connectionId"] = s.ConnectionId,
            ["extension"] = s.Extension,
            ["canChange"] = s.CanChange,
            ["ringSignals"] = signals,
            ["setBy"] = s.SetBy,
            ["effective"] = Views(s.EffectiveOrEmpty),
            ["inherited"] = Views(s.InheritedOrEmpty),
            ["groupNames"] = names,
            ["appOverride"] = s.AppOverride,
            ["staffMayChangeOwn"] = s.StaffMayChangeOwn,
            ["featureReady"] = s.FeatureReady,
            ["assets"] = assets,
            ["ringSetHash"] = s.RingSetHash,
            ["choices"] = choices,
        };
    }

    /// <summary>
    /// Values are trimmed, and empty or whitespace-only strings read as absent. Every check above
    /// sees trimmed text.
    /// </summary>
    private static string? Str(JsonElement o, string key) =>
        PhoneJson.Str(o, key) is { } v && (v = v.Trim()).Length > 0 ? v : null;
}
