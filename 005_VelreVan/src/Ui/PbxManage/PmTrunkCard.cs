using System;
using System.Collections.Generic;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// <b>Carrier card</b> — view state of one trunk shown as a card:
/// the trunk, its canon and status, busy items, the last probe result,
/// the call prompt and any message or error.
/// </summary>
internal sealed record PmTrunkCardView(
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxTrunkCanon Canon,
    PbxTrunk Trunk,
    PbxTrunkStatus Status,
    IReadOnlySet<string> Busy,
    bool? Probe = null,
    bool CallAsk = false,
    string? Message = null,
    string? Error = null);

/// <summary>
/// The card's action callbacks, separate from its view state. CallAsk takes a bool, matching the
/// view's CallAsk prompt flag; TestCall and Why take a string argument.
/// </summary>
internal sealed record PmTrunkCardActions(
    Action Register,
    Action Probe,
    Action<bool> CallAsk,
    Action<string> TestCall,
    Action Numbers,
    Action Inbound,
    Action Outbound,
    Action<bool> AutoTranslate,
    Action Edit,
    Action Diag,
    Action<bool> SetEnabled,
    Action Delete,
    Action<string> Why);
