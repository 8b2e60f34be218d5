/*
 * Immutable records that carry a PBX overview: the PBX's own state, trunk and phone counts grouped
 * by health, and attention items, with value-based equality from the positional record syntax.
 */
using System.Text.Json;

namespace VelreVan.Manage.Pbx;

public sealed record PbxOverviewPbx(
    string Status,
    string Tier,
    string VmState,
    bool? Suspended,
    bool Applying,
    bool ApplyFailed,
    string Firmware,
    string HeartbeatAt,
    string StatusChangedAt);

public sealed record PbxOverviewTrunks(
    int Expected,
    int Registered,
    int Failing,
    int Unknown);

public sealed record PbxOverviewPhones(
    bool ReportsKnown,
    int Total,
    int Ok,
    int Degraded,
    int Broken,
    int Unknown);

/// <summary>
/// Params is a nullable JsonElement, so its JSON stays unparsed here and may be absent.
/// </summary>
public sealed record PbxAttention(
    string Type,
    string Severity,
    string ObjectKind,
    string ObjectId,
    string OperatorId,
    string Screen,
    string Key,
    JsonElement? Params);
