/*
 * Reads the blocklist part of a route snapshot into rows plus the anonymous-reject flag, and
 * checks typed numbers before they are kept.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>着信拒否の1行 — 番号か前方一致 + メモ。匿名は別の箱なので入らない。</summary>
public sealed record PbxBlockEntry(string Value, string Kind, string? Note)
{
    /// <summary>一覧の鍵 — 値と型を足したもの(同じ値でも前方一致と番号は別の行)。</summary>
    public string Id => $"{Kind}:{Value}";
}

/// <summary>着信拒否の帳面(state.blocklist)を読む側 — 一覧と匿名拒否の有無を出す。</summary>
public static class PbxBlocklist
{
    /// <summary>
    /// No blocklist gives an empty list, entries without a value are dropped, and any kind other
    /// than "prefix" becomes "number".
    /// </summary>
    public static IReadOnlyList<PbxBlockEntry> Entries(PbxRouteCanon c)
        => (c.Blocklist == null ? new List<PbxBlockEntry>() : PhoneJson.Objects(c.Blocklist.Value, "entries")
            .Where(e => PhoneJson.Str(e, "value") != null)
            .Select(e => new PbxBlockEntry(PhoneJson.Str(e, "value")!,
                PhoneJson.Str(e, "kind") == "prefix" ? "prefix" : "number", PhoneJson.Str(e, "note"))).ToList());

    /// <summary>
    /// False when there is no blocklist or the flag is missing.
    /// </summary>
    public static bool Anonymous(PbxRouteCanon c) => c.Blocklist is { } b && (PhoneJson.Bool(b, "anonymous") ?? false);

    /// <summary>入力を整えて番号にする(+と3〜20桁の数字にならなければnull)。
    /// 整わないまま保存させない。</summary>
    public static string? Normalize(string raw)
    {
        var t = PbxRoutes.CleanPhone(raw);
        // After cleaning, "+12" fails because it has only two digits, while "0312345678" passes.
        return NumberRe.IsMatch(t) ? t : null;
    }

    private static readonly Regex NumberRe =
        new("^\\+?\\d{3,20}$", RegexOptions.CultureInvariant);
}
