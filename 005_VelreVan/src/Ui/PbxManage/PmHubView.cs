namespace VelreVan.Ui.PbxManage;

using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

/// <summary>One place the hub can switch between (no UI types).</summary>
internal sealed record PmHubPlace(string Key, string LocationId, string Name, bool Revoked);

/// <summary>Everything the PbxManage hub needs to resolve, immutable.</summary>
internal sealed record PmHubView(
    PbxHubLoad Load,
    PhoneSsContext Ctx,
    PbxOverview? Overview,
    DateTimeOffset Now,
    string? LocationName = null,
    IReadOnlyList<PmHubPlace>? Places = null,
    bool SetupUnfinished = false,
    bool DaynightBusy = false);

/// <summary>The wired hub handlers; any of them may be null.</summary>
internal sealed record PmHubActions(
    Action<PbxOpen>? Open,
    Action<string>? Why,
    Action? Retry,
    Action<bool>? SetClosed,
    Action? OpenConsole,
    Action? OpenWall,
    Action<string>? SwitchPlace,
    Action? ConnectAnother);
