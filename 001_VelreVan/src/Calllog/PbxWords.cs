namespace VelreVan.Calllog;

/// <summary>The PBX's own words, looked up in the shared texts under the <see cref="Prefix"/>
/// keys: a group and a code, or a single word, each falling back as its method says.</summary>
public sealed class PbxWords(PhoneTexts texts)
{
    /// <summary>Prefix of the PBX's keys inside the shared texts blob, so a grep finds them.</summary>
    public const string Prefix = "Pbx";

    /// <summary>
    /// The same texts handed in, exposed so callers can fill and capitalise in the same language.
    /// </summary>
    public PhoneTexts Texts { get; } = texts;

    /// <summary>
    /// Splits on '.', '_' and '-' and upper-cases each piece's first letter, e.g.
    /// "status.no_answer" gives "PbxStatusNoAnswer". Empty pieces are removed, so doubled
    /// separators cannot index an empty string.
    /// </summary>
    public static string Key(string flat)
        => Prefix + string.Concat(flat.Split(['.', '_', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));

    /// <summary>
    /// A null or empty code yields null without a lookup, letting callers fall back to the raw
    /// code.
    /// </summary>
    public string? Group(string group, string? code) => code is null or "" ? null : Texts.Raw(Key($"{group}.{code}"));
    /// <summary>
    /// A missing word shows its own name rather than null, so templates always get a string.
    /// </summary>
    public string Word(string name) => Texts.Raw(Key(name)) ?? name;

    public string? Status(string? code) => Group("status", code);
    public string? Target(string? code) => Group("target", code);
    public string? Kind(string? code) => Group("kinds", code);
    public string? DialResult(string? code) => Group("dialResult", code);
    public string? StepApp(string? code) => Group("stepApp", code);
    public string? LineCheckVerdict(string? code) => Group("lineCheckVerdict", code);
    public string? TransferKind(string? code) => Group("transferKind", code);
    public string? TransferResult(string? code) => Group("transferResult", code);
    public string? SkipReason(string? code) => Group("skipReasons", code);
    public string? Queue(string? code) => Group("queue", code);
    public string? QueueLeaveReason(string? code) => Group("queueLeaveReason", code);
    public string? HangupBy(string? code) => Group("hangupBy", code);
    public string? Action(string? code) => Group("actions", code);

    public string Ext => Word("ext");
}
