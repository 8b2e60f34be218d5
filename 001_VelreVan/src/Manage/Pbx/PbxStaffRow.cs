using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// One row of the staff report: the person's state, how many devices are
/// online and since when, and the level per device in
/// <paramref name="Devices"/>.
/// </summary>
public sealed record PbxStaffRow(
    PbxStaffOp Op,
    string Person,
    PbxStaffState State,
    int Online,
    string Since,
    PbxLevel Level,
    IReadOnlyList<(string Label, PbxLevel Level)> Devices);
