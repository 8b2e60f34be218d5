/*
 * Keeps an editable copy of a ring group, turns it into the save request, and reads groups, the
 * saved id and rule references from the route snapshot. Equivalent treats member order as
 * significant, so a reordered list counts as changed. RulesUsing counts only enabled rules, and a
 * rule that points at the extension both directly and through its fallback is counted once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>編集中の呼出グループをそのまま入れる器。
/// 新規は Id 無し(保存でサーバが振る)、既存は元の Id を生かして上書きする。</summary>
public sealed record PbxRingGroupDraft(string? Id, string Name, IReadOnlyList<string> Members,
    string Strategy, int TimeoutSec)
{
    /// <summary>新しいグループ。名前も枠も空きで始め、全員同時・30秒で鳴らす。</summary>
    public static PbxRingGroupDraft New => new(null, "", Array.Empty<string>(), "all", 30);

    /// <summary>
    /// Carries over the group's id, so a draft opened from an existing group is saved as an
    /// overwrite.
    /// </summary>
    public static PbxRingGroupDraft Of(PbxRingGroup g)
        => new(g.Id, g.Name, g.Members, g.Strategy, g.TimeoutSec);

    /// <summary>保存できる形か — 名前が空白や枠0の呼出グループを作らせない。</summary>
    public bool Valid => !string.IsNullOrWhiteSpace(Name) && Members.Count > 0;

    /// <summary>「group」を包んだ1回ぶんの本文。Idは既存のを生かす(上書き)、新規のは
    /// キーそのものを落としてサーバに振らせ、有効で作らせる。</summary>
    public JsonObject Body()
    {
        // Any strategy other than "sequential" is sent as "all", and the timeout is clamped, so 3
        // becomes 5 and 300 becomes 120.
        var g = new JsonObject
        {
            ["name"] = Name.Trim(),
            ["ring"] = new JsonObject
            {
                ["extensions"] = new JsonArray(Members.Select(m => (JsonNode)m).ToArray()),
                ["strategy"] = Strategy == "sequential" ? "sequential" : "all",
                ["timeoutSec"] = Math.Clamp(TimeoutSec, 5, 120),
            },
        };
        // Only new groups carry the enabled flag; existing ones are sent without it.
        if (Id != null) g["id"] = Id;
        else g["enabled"] = true;
        return new JsonObject { ["group"] = g };
    }

    /// <summary>値として同じか — 開いた時の控えと今の中身を見て、保存に出す要る・要らないを決める。</summary>
    public bool Equivalent(PbxRingGroupDraft o)
        => Id == o.Id && Name.Trim() == o.Name.Trim() && Members.SequenceEqual(o.Members)
            && Strategy == o.Strategy && TimeoutSec == o.TimeoutSec;
}

/// <summary>呼出グループの一覧・保存の返事・経路からの参照数。</summary>
public static class PbxRingGroups
{
    /// <summary>一覧から読める呼出グループだけ(読めないものは落とす)。</summary>
    public static IReadOnlyList<PbxRingGroup> Groups(PbxRouteCanon c) =>
        c.RingGroups.Select(PbxRingGroup.Parse).Where(g => g != null).Cast<PbxRingGroup>().ToList();

    /// <summary>保存の返事 → 保存された呼出グループのid。</summary>
    public static string? SavedId(JsonElement resp) => PhoneJson.Obj(resp, "group") is { } g ? PhoneJson.Str(g, "id") : null;

    /// <summary>有効な経路のうち、この内線を転送先か予備の転送先に指しているものの数。</summary>
    public static int RulesUsing(PbxRouteCanon c, string ext)
        => c.Rules.Count(r => r.Enabled && ((r.Action == "extension" && PhoneJson.Str(r.Raw, "extension") == ext)
            || (PhoneJson.Obj(r.Raw, "fallback") is { } fb && PhoneJson.Str(fb, "action") == "extension"
                && PhoneJson.Str(fb, "extension") == ext)));
}
