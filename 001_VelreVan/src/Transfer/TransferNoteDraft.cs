using VelreVan.Calllog;

namespace VelreVan.Transfer;

/// <summary>
/// The note given with a transfer: a chip (or none), a free line, and the Later chip's text, which goes before the
/// free line on the wire.
/// </summary>
public sealed record TransferNoteDraft(string? Preset, string? Text, string? LaterText = "")
{
    /// <summary>
    /// An unknown or null Preset, like the Later chip, gives no code.
    /// </summary>
    public string? Code => Chips.FirstOrDefault(c => c.Id == Preset)?.Code;

    /// <summary>What the wire's note carries: the Later text (when that chip is picked), then the free line with its
    /// whitespace collapsed, joined and capped at MaxText; null when there is nothing to send.</summary>
    public string? WireText
    {
        get
        {
            // Splits on any whitespace: "  call \n back " becomes "call back".
            string press = string.Join(' ', (Text ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
            // The Later text is ignored unless the Later chip is picked.
            string dated = Preset == "later" ? LaterText!.Trim() : "";
            // Later text "Tomorrow" and free line "call back" give "Tomorrow · call back".
            string note = dated.Length > 0 && press.Length > 0 ? $"{dated} · {press}" : dated.Length > 0 ? dated : press;
            // Cut to 120 characters, then trailing spaces are trimmed, so a capped note can be
            // shorter than MaxText.
            return note.Length == 0 ? null : note.Length > MaxText ? note[..MaxText].TrimEnd() : note;
        }
    }

    /// <summary>True when the note carries neither a chip code nor any wire text.</summary>
    public bool Empty => Code is null && WireText is null;

    /// <summary>The four presets; Later carries no code.</summary>
    public static readonly IReadOnlyList<Chip> Chips =
    [
        new("billing", "billing", "IncNoteBilling"),
        new("complaint", "complaint", "IncNoteComplaint"),
        new("manager", "manager", "IncNoteManager"),
        new("later", null, "IncNoteLater"),
    ];

    /// <summary>Hard cap of the wire note.</summary>
    public const int MaxText = 120;

    /// <summary>The composer's wait in milliseconds.</summary>
    public const int WaitMs = 1500;

    public sealed record Chip(string Id, string? Code, string Key);

    /// <summary>The draft from the picked chip and the free line, with the localized Later text.</summary>
    public static TransferNoteDraft Of(string? preset, string text, PhoneTexts t) => new(preset, text, t.Get("IncNoteLater"));

    /// <summary>Whether a note can go with the transfer: a plain transfer (no added participant, no deflect), a known
    /// call key, and a cloud that supports the note.</summary>
    public static bool Allowed(bool addParticipant, bool deflect, string? myCallKey, bool cloudSupports) =>
        !addParticipant && !deflect && !string.IsNullOrWhiteSpace(myCallKey) && cloudSupports;
}
