/*
 * Immutable records carry a staff card's state and callbacks: PmStaffCardView bundles the loaded
 * data with busy, message and error state, and PmStaffCardActions holds one delegate per action.
 */
using System;
using System.Collections.Generic;
using VelreVan.Manage.Pbx;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Reaches the view only through its optional OneTime parameter, which defaults to null.
/// </summary>
internal sealed record PmOneTime(string Login, string Server, PbxSecret Password);

/// <summary>
/// Trailing parameters default to not busy, with no message, error or one-time values.
/// </summary>
internal sealed record PmStaffCardView(
    VelreVan.SelfServe.PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxStaffRow Row,
    IReadOnlyList<PbxDeviceHealth> Health,
    IReadOnlyList<PbxRegDevice> Regs,
    PbxTranslateLine Translate,
    IReadOnlyList<PbxPerson> People,
    TimeZoneInfo Zone,
    bool Busy = false,
    string? Message = null,
    string? Error = null,
    string? ErrorField = null,
    PmOneTime? OneTime = null);

/// <summary>
/// The record runs no logic and does not check its delegates for null.
/// </summary>
internal sealed record PmStaffCardActions(
    Action<string, string, string, bool> SaveHead,
    Action<string> OpenDevice,
    Action ConnectMore,
    Action<string, bool> RingToggle,
    Action Translate,
    Action ResetPassword,
    Action Disable,
    Action Delete,
    Action Calls,
    Action FireWeb,
    Action<string> Why,
    Action<string> Copy);
