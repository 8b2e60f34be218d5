/*
 * Immutable records that carry PBX display data: status lights with a level, attention and section
 * rows that each name a target to open, empty-state flags, and hub destinations.
 */
namespace VelreVan.Manage.Pbx;

using VelreVan.Manage;

public sealed record PbxLight(
    string Id,
    string Text,
    PbxLevel Level,
    string? Detail = null
);

public sealed record PbxOpen(
    PbxTarget Target,
    string? ObjectId = null,
    string? OperatorId = null
);

public sealed record PbxAttnRow(
    string Text,
    bool Error,
    PbxOpen Open
);

public sealed record PbxSectionRow(
    PbxTarget Target,
    string Right,
    string Count
);

public sealed record PbxEmpty(
    bool Preparing,
    bool NoTrunks,
    bool NoStaff
);

/// <summary>
/// Each destination is a nested subtype, so callers tell Web, Order and Browser apart by type
/// rather than by a field.
/// </summary>
public abstract record PbxHubDest
{
    public sealed record Web(
        ManagePurpose Purpose,
        string? Section
    ) : PbxHubDest;

    public sealed record Order : PbxHubDest;

    public sealed record Browser(
        string? Path
    ) : PbxHubDest;
}
