namespace VelreVan.Tasks;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

/// <summary>
/// «Создать задачу на callback»: черновик формы окна звонков (<c>phone-windows</c>),
/// из которого собирается тело запроса <c>op = "create"</c>.
/// </summary>
public sealed record CallbackTaskDraft(
    string Phone,
    string LocationId,
    string? Name = null,
    string? Comment = null,
    string? LineId = null,
    string? LineLabel = null,
    string RouteMode = "line",
    string? Extension = null,
    IReadOnlyList<string>? Extensions = null,
    string? SourceCallId = null,
    long SourceCallAtMs = 0,
    string? Origin = null,
    bool IncludeCreator = false,
    long NotBeforeMs = 0,
    long DueAtMs = 0,
    string Surface = "phone-windows",
    string? RequestId = null,
    string? FillMode = null)
{
    /// <summary>Площадка окна звонков.</summary>
    public const string SurfaceWindows = "phone-windows";
    /// <summary>
    /// Limits count UTF-16 chars, so a cut can split a surrogate pair.
    /// </summary>
    public const int NameMax = 80;
    public const int CommentMax = 1000;

    /// <summary>Единственный origin, который попадает в тело запроса.</summary>
    public const string OriginDeviceCall = "device_call";

    // WHY: requestId: ≤128 символов, [A-Za-z0-9._:-]; невалидный в тело не попадает.
    public static readonly Regex RequestIdPattern = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>Телефон валиден, если в нём 7-20 цифр (ведущий «+» сохраняется).
    /// Проверка клиентская, без сети.</summary>
    public bool PhoneValid => NormalizedPhone(Phone) is not null;

    /// <summary>Маршрут во введённом виде валиден: «group»/«person» — задан Extension,
    /// «people» — 1-20 непустых адресов; «line»/«self» — всегда.</summary>
    public bool RouteValid => RouteMode switch
    {
        "group" or "person" => !string.IsNullOrWhiteSpace(Extension),
        "people" => PeopleExtensions.Count is >= 1 and <= 20,
        "line" or "self" => true,
        _ => false,
    };

    /// <summary>Адреса «people»: обрезанные, непустые, без дубликатов (с учётом регистра).</summary>
    public IReadOnlyList<string> PeopleExtensions =>
        (Extensions ?? Array.Empty<string>()).Select(static e => e.Trim()).Where(static e => e.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// A "people" route with exactly one address and no creator is sent as mode "person" with a
    /// single extension; with includeCreator it stays "people".
    /// </summary>
    private string WireMode => RouteMode == "people" && PeopleExtensions.Count == 1 && !IncludeCreator
        ? "person" : RouteMode;

    // WHY: включается только заполненное; пустая форма ключи не шлёт вовсе.
    public JsonObject Json()
    {
        var payload = new JsonObject
        {
            ["op"] = "create",
            ["phone"] = Phone.Trim(),
            ["locationId"] = LocationId,
            ["surface"] = Surface,
        };
        var name = Name?.Trim();
        // Trimming comes before capping, so leading spaces do not use up the 80-character limit.
        if (!string.IsNullOrEmpty(name)) payload["name"] = Cut(name, NameMax);
        var comment = Comment?.Trim();
        if (!string.IsNullOrEmpty(comment)) payload["comment"] = Cut(comment, CommentMax);
        if (!string.IsNullOrWhiteSpace(LineId)) payload["lineId"] = LineId;
        if (!string.IsNullOrWhiteSpace(LineLabel)) payload["lineLabel"] = LineLabel;
        // Zero or negative times mean unset and are left out.
        if (NotBeforeMs > 0) payload["notBeforeMs"] = NotBeforeMs;
        if (DueAtMs > 0) payload["dueAtMs"] = DueAtMs;
        var source = SourceCallId?.Trim();
        if (!string.IsNullOrEmpty(source)) payload["sourceCallId"] = source;
        if (SourceCallAtMs > 0) payload["sourceCallAtMs"] = SourceCallAtMs;
        // Заявляется только «device_call»; иной origin в тело не входит.
        if (Origin == OriginDeviceCall) payload["origin"] = Origin;
        var reqId = RequestId?.Trim();
        // A request id is trimmed first; one longer than 128 characters or with other symbols is
        // dropped, not cut.
        if (reqId is not null && RequestIdPattern.IsMatch(reqId)) payload["requestId"] = reqId;
        if (FillMode == "ai") payload["fillMode"] = "ai"; // умолчание (ручной набор) не доезжает

        var wireMode = WireMode;
        var route = new JsonObject { ["mode"] = wireMode };
        // The line id goes into the route only in "line" mode, while the top-level lineId is sent
        // for any mode.
        if (!string.IsNullOrWhiteSpace(LineId) && RouteMode == "line") route["lineId"] = LineId;
        if (RouteMode is "group" or "person")
        {
            var ext = Extension?.Trim();
            if (!string.IsNullOrEmpty(ext)) route["extension"] = ext;
        }

        if (RouteMode == "people")
        {
            var addresses = PeopleExtensions;
            // Safe to index: wireMode is "person" here only when PeopleExtensions holds exactly
            // one address.
            if (wireMode == "person") route["extension"] = addresses[0];
            else route["extensions"] = new JsonArray(addresses.Select(static e => (JsonNode)JsonValue.Create(e)!).ToArray());
        }

        // In "self" mode includeCreator is never sent, even when set.
        if (IncludeCreator && RouteMode != "self")
            route["includeCreator"] = true;
        payload["route"] = route;
        return payload;
    }

    // WHY: «+» (если был ведущим) и цифры; число цифр 7-20, иначе null.
    public static string? NormalizedPhone(string? raw)
    {
        // Digits are counted anywhere in the string, so "+1 (555) 010-2030" becomes
        // "+15550102030"; a "+" counts only when it is first after trimming.
        var trimmed = (raw ?? "").Trim();
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        return digits.Length is < 7 or > 20 ? null : (trimmed.StartsWith('+') ? "+" : "") + digits;
    }

    // WHY: уложиться в лимит поля на клиенте.
    internal static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}

/// <summary>Очередная правка задачи: только заполненные поля, ровно как шлётся
/// телефоном в том же окне.</summary>
public sealed record CallbackTaskEdit(int ExpectedRevision, string? Name = null, string? Comment = null)
{
    /// <summary>
    /// An empty string is still a change, meaning clear the field; only null leaves it untouched.
    /// </summary>
    public bool Empty => Name is null && Comment is null;

    public JsonObject Json()
    {
        var payload = new JsonObject
        {
            ["op"] = "edit_content",
            ["expectedRevision"] = ExpectedRevision,
        };
        // Unlike the draft, an edit sends the name even when it trims to empty, so the field can
        // be cleared.
        if (Name is not null) payload["name"] = CallbackTaskDraft.Cut(Name.Trim(), CallbackTaskDraft.NameMax);
        if (Comment is not null) payload["comment"] = CallbackTaskDraft.Cut(Comment.Trim(), CallbackTaskDraft.CommentMax);
        return payload;
    }

    /// <summary>
    /// A field is sent only when its trimmed value differs from the trimmed stored value, with null
    /// stored treated as empty; the revision comes from ContentRev.
    /// </summary>
    public static CallbackTaskEdit Of(PhoneCallback c, string name, string comment) => new(
        c.ContentRev,
        name.Trim() != (c.Name ?? "").Trim() ? name.Trim() : null,
        comment.Trim() != (c.Comment ?? "").Trim() ? comment.Trim() : null);
}
