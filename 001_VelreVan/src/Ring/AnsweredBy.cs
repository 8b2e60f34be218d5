namespace VelreVan.Ring;

/// <summary>What a ring shows as its answering end, per the account's own
/// display policy in Settings → Answered-by. Translation and fallback
/// policy stay at each entry (the caller's callbacks); the structure lives
/// here once.</summary>
public static class AnsweredBy
{
    public static string? Label(
        string? mode,
        string? extension,
        string? name,
        Func<string, string> extLabel,
        Func<string, string, string> nameExtLabel)
    {
        var ext = string.IsNullOrWhiteSpace(extension) ? null : extension.Trim();
        // A name equal to the trimmed extension is dropped, so "101" with name "101" does not
        // render as "101 (101)".
        var named = string.IsNullOrWhiteSpace(name) || name!.Trim() == ext
            ? null : name.Trim();
        var extOnly = ext is null ? null : extLabel(ext);

        // Unknown or null modes fall back to the name, else the raw extension without the
        // extension label.
        return mode switch
        {
            "hidden" => null,
            "ext" => extOnly,
            "name_ext" => named is not null && ext is not null
                ? nameExtLabel(named, ext)
                : named ?? extOnly,
            _ => named ?? ext,
        };
    }

    public static bool Hidden(string? mode) => mode == "hidden";
}
