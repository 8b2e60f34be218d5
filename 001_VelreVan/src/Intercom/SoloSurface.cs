using System;
using System.Collections.Generic;

namespace VelreVan.Intercom;

/// <summary>
/// Server <c>offer</c> (banner action): start / collapse / receive-to-record.
/// Stays separate from the local mic toggle — this never stops capture.
/// </summary>
public sealed record SoloOffer(string Id, string Kind,
    string? Lang, string? From, bool Collapsed);

/// <summary>
/// One transcript line on a side panel. <c>Own</c> tags speaker ownership
/// (who speaks), never the visual side. <c>Original</c> marks a line that
/// keeps the original text.
/// </summary>
public sealed record SoloPanelLine(string? Dir, int Seg, string Text,
    bool Own, bool Original);

/// <summary>
/// Server → phone <c>panel</c>: one of the two visual, rotationally
/// independent panels. Side is a SCREEN half only — panel content is never
/// "about someone".
/// </summary>
public sealed record SoloPanel(string Side, string? Lang, bool Rotated,
    IReadOnlyList<SoloPanelLine> Lines)
{
    /// <summary>An emptied panel (anonymous / stopped / suspended).</summary>
    public static SoloPanel Empty(string side, string? lang, bool rotated) =>
        new(side, lang, rotated, Array.Empty<SoloPanelLine>());

    /// <summary>Parse one point-to-point <c>panel</c> frame.</summary>
    public static SoloPanel? Parse(System.Text.Json.JsonElement e)
    {
        // A non-object frame yields null rather than an empty panel.
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        List<SoloPanelLine> lines = new();
        // A missing or non-array "lines" still produces a panel, just one with no lines.
        if (e.TryGetProperty("lines", out var ln) &&
            ln.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var e2 in ln.EnumerateArray())
            {
                string? t = SoloJson.Str(e2, "text");
                // Entries without text are dropped, so the list can be shorter than the array and
                // Seg values need not be contiguous.
                if (t is not null)
                {
                    // A null "dir" falls back to "me", the same default the panel side uses.
                    lines.Add(new SoloPanelLine(
                        SoloJson.Str(e2, "dir") ?? "me",
                        SoloJson.Int(e2, "seg"), t,
                        SoloJson.Bool(e2, "own"),
                        SoloJson.Bool(e2, "original")));
                }
            }
        }
        return new SoloPanel(SoloJson.Str(e, "side") ?? "me",
            SoloJson.Str(e, "lang"), SoloJson.Bool(e, "rotated"), lines);
    }
}
