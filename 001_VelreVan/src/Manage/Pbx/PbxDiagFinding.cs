using System.Text.Json;
using static VelreVan.Api.PhoneJson;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// One finding on the diagnosis screen. <paramref name="Code"/> is the stable identifier from
/// the module (<c>orphan-line</c>, <c>digest-plaintext-warning</c>).
/// </summary>
public sealed record PbxDiagFinding(
    string Code,
    string? Tech = null,
    string? Key = null,
    int? Sip = null)
{
    /// <summary>The operator-facing line: the i18n text for <see cref="Key"/> and the technical
    /// detail, joined; when both are empty, the code itself.</summary>
    public string Text(PbxText t) => string.Join(" — ", new[]
    { Key is null ? null : t(Key, ("code", Sip)), Tech }.Where(x => !string.IsNullOrEmpty(x))) is { Length: > 0 } s ? s : Code;
}
