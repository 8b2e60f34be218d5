using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// One change-log row as the device serves it: one configuration transaction, already
/// folded to the sections it touched in that transaction (the device folds, it does not
/// send a per-section firehose). These arrive authoritative and ordered - the canonical
/// <c>pbx.audit</c> stream - so the client only GROUPS them: it never re-derives the log
/// from pushes and forwards, and never deduplicates.
/// </summary>
public sealed record PbxAuditRow(
    string Id,
    string At,
    string ActorKind,
    string ActorName,
    string Iface,
    string Device,
    /// <summary>The sections changed in this one transaction - a multi-select appends a row
    /// per section (one transaction per save), so a row usually carries exactly one.</summary>
    IReadOnlyList<string> Sections,
    /// <summary>Which store records changed: raw names of endpoints, users, MoH classes,
    /// groups, pagers, IVR menus, dial plans... The hybrid client resolves them on demand;
    /// the static surface shows them as-is.</summary>
    IReadOnlyList<string> Objects,
    /// <summary>Up to three field diffs shown ("when" 08-08 -> 09-16); <see cref="More"/>
    /// counts the rest.</summary>
    IReadOnlyList<PbxAuditChange> Changes,
    /// <summary>How many further field diffs the page link holds.</summary>
    int More = 0,
    /// <summary>Operator note.</summary>
    string Note = "")
{
    /// <summary>The filter group this row classifies under: the group of its first section.
    /// (Ring-group records ride the "Extensions" section, so they sit under Extensions -
    /// where the search namespace also has them.)</summary>
    public PbxAuditGroup Group =>
        Sections.Select(s => PbxDiag.GroupOf(s)).FirstOrDefault(g => g != null) ?? PbxAuditGroup.Other;
}

/// <summary>Native form of <c>GET /dashboard/pbxAuditLog</c>: a transaction-atomic page (a
/// multi-section save is never stranded across pages) plus the cursor for the next one.</summary>
public sealed record PbxAuditPage(IReadOnlyList<PbxAuditRow> Rows, string Next);
