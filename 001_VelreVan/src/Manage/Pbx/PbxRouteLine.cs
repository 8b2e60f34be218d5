/*
 * Immutable line record whose Title joins its parts for display.
 */
using System.Linq;

namespace VelreVan.Manage.Pbx;

public sealed record PbxRouteLine(string Id, string Number, string Label, bool Enabled, string TrunkId)
{
    /// <summary>
    /// A blank Number is dropped, so ("", "Main") gives "Main" and ("100", "Main") gives "100 ·
    /// Main".
    /// </summary>
    public string Title => string.Join(" · ", new[] { Number.Length > 0 ? Number : null, Label }.OfType<string>());
}
