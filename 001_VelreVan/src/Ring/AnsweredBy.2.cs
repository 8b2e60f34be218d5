using System;

namespace VelreVan.Ring;

/// <summary>
/// How an answered call is attributed. This is its decision, once.
/// </summary>
public static class AnsweredBy
{
    /// <summary>Null means "render nothing" (hidden).</summary>
    public static string? Label(
        string mode,
        string? extension,
        string? name,
        Func<string, string> extLabel,
        Func<string, string, string> nameExtLabel)
    {
        // Whitespace-only input counts as missing, and kept values are trimmed.
        var ext = string.IsNullOrWhiteSpace(extension) ? null : extension.Trim();
        // A name equal to the extension is dropped, so "104 (104)" is never shown.
        var nm = string.IsNullOrWhiteSpace(name) || name.Trim() == ext ? null : name.Trim();
        var extOnly = ext == null ? null : extLabel(ext);

        // Null comes only from "hidden" or from the chosen parts being missing.
        return mode switch
        {
            "hidden" => null,
            "ext" => extOnly,
            // Both: "Bo (104)", display name first, identity in brackets.
            "name_ext" => nm != null && ext != null ? nameExtLabel(nm, ext) : (nm ?? extOnly),
            // name | ext, unknown key falls back to name like before.
            _ => nm ?? ext,
        };
    }

    public static bool Hidden(string mode) => mode == "hidden";
}
