/*
 * Loads the PBX rights matrix from an embedded JSON resource into an id-keyed dictionary of
 * PbxRightElement records and decides each element's state: hidden, enabled, or off with a reason
 * code. Parsing flows from ParseElements through Element to Str and B. State runs its checks in a
 * fixed order, so the first failing check supplies the reason. The id overload looks the element
 * up in the catalog first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VelreVan.Manage.Pbx;

/// <summary>Один элемент матрицы прав (прав-кейсы).</summary>
public sealed record PbxRightElement(
    string Id,
    string Screen,
    string Need,
    string? Kind = null,
    bool Live = false,
    bool NeedsDedicated = false,
    bool NeedsOwnExtension = false,
    string? Law = null,
    string? Endpoint = null);

/// <summary>Права PBX из прав-кейсов (<c>pbx-manage.rights-cases.json</c>):
/// матрица «что = enabled|off + why». Состояние считается по этой матрице.</summary>
public static class PbxManageRights
{
    /// <summary>
    /// Lazy delays reading and parsing the resource until Elements is first used, so a malformed
    /// resource fails there rather than at type load.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyDictionary<string, PbxRightElement>> Catalog
        = new(() => ParseElements(PbxManageContract.ReadResource(
            "VelreVan.pbx-manage.rights-cases.json")));

    /// <summary>Матрица прав: id элемента → правило (прав-кейсы «elements»).</summary>
    public static IReadOnlyDictionary<string, PbxRightElement> Elements => Catalog.Value;

    /// <summary>Состояние элемента из прав-кейсов: включён, или off +
    /// причина-код. Контекст аккаунта/домена — <see cref="PbxRightsCtx"/>.</summary>
    public static PbxElementState State(PbxRightElement el, PbxCaps caps, PbxRightsCtx? ctx = null)
    {
        // A null context falls back to PbxRightsCtx.Default, so callers may omit account and
        // domain details.
        ctx ??= PbxRightsCtx.Default;
        // Without read capability the element is hidden outright, before any reason code is
        // chosen.
        if (!caps.Read)
            return PbxElementState.Hidden;
        if (el.NeedsDedicated && ctx.Dedicated == false)
            return PbxElementState.Off("pmWhyNotDedicated");
        if (el.Need == "owner" && !caps.Order)
            return PbxElementState.Off("pmWhyOwnerOnly");
        // "invite" also needs write: an invite element without write gets pmWhyReadOnly, not
        // pmWhyOwnerOnly, because this check runs first.
        if (el.Need is "write" or "invite" && !caps.Write)
            return PbxElementState.Off("pmWhyReadOnly");
        if (el.Need == "invite" && !caps.Invite)
            return PbxElementState.Off("pmWhyOwnerOnly");
        if (el.Kind == "webOnly")
            return PbxElementState.Off("pmWhyWebOnly");
        if (el.Kind == "complex")
            return PbxElementState.Off("pmWhyComplexRule");
        // A null LawBlocks set blocks no law.
        if (el.Law is { } law && (ctx.LawBlocks?.Contains(law) ?? false))
            return PbxElementState.Off("pmWhyLaw");
        if (el.Live && ctx.Suspended == true)
            return PbxElementState.Off("pmWhySuspended");
        if (el.NeedsOwnExtension && ctx.OwnExtension == false)
            return PbxElementState.Off("pmWhyNoOwnExtension");
        return PbxElementState.Enabled;
    }

    /// <summary>То же для элемента по id (исключение — неизвестный id).</summary>
    public static PbxElementState State(string elementId, PbxCaps caps, PbxRightsCtx? ctx = null)
        => Elements.TryGetValue(elementId, out var el)
            ? State(el, caps, ctx)
            : throw new System.ArgumentException(
                $"phone-pbx-manage: нет элемента прав {elementId}", nameof(elementId));

    /// <summary>Разбор каталога прав-кейсов (<c>pbx-manage.rights-cases.json</c>)
    /// в матрицу элементов (elements.&lt;id&gt;.{screen,need,…}).</summary>
    public static IReadOnlyDictionary<string, PbxRightElement> ParseElements(string rightsCasesJson)
    {
        using var doc = JsonDocument.Parse(rightsCasesJson);
        // Ordinal comparison makes element ids case-sensitive.
        var map = new Dictionary<string, PbxRightElement>(StringComparer.Ordinal);
        // A missing "elements" property makes GetProperty throw; with duplicate ids, the last one
        // wins.
        foreach (var el in doc.RootElement.GetProperty("elements").EnumerateObject())
            map[el.Name] = Element(el.Name, el.Value);
        return map;
    }

    /// <summary>Строит запись из элемента прав-кейсов.</summary>
    public static PbxRightElement Element(string id, JsonElement e)
    {
        // Only a JSON literal true counts, so an absent key or the string "true" gives false.
        static bool B(JsonElement o, string k)
            => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        var n = Str(e, "need");
        // A missing or unrecognized need becomes "owner", so such an element is off unless
        // caps.Order holds.
        var need = n is "read" or "write" or "invite" or "owner" ? Str(e, "need")! : "owner";
        return new PbxRightElement(id, Str(e, "screen") ?? "", need,
            Str(e, "kind"), B(e, "live"), B(e, "needsDedicated"),
            B(e, "needsOwnExtension"), Str(e, "law"), Str(e, "endpoint"));
    }

    /// <summary>
    /// Absent keys and non-string values both give null, so a numeric "screen" ends up as an empty
    /// string in Element.
    /// </summary>
    internal static string? Str(JsonElement o, string k)
        => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
