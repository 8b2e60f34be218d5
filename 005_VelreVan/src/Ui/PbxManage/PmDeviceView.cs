/*
 * Immutable records for a device-management screen: PmDeviceView holds the device, its report,
 * stability, registration history and screen status flags, and PmDeviceActions bundles the
 * callbacks that the screen invokes.
 */
using System.Collections.Generic;

using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.PbxManage;

internal sealed record PmDeviceView(
    PhoneSsContext Ctx,
    PbxOverview? Overview,
    PbxStaffOp? Op,
    PbxDeviceRef? Device,
    PbxDeviceReport? Report,
    bool ReportFailed,
    PbxStability? Stability,
    IReadOnlyList<PbxDeviceRegEvent>? History,
    PbxPushChannel Push,
    TimeZoneInfo Zone,
    bool Loading = false,
    PbxDiagPhase Phase = PbxDiagPhase.Idle,
    bool Busy = false,
    string? Message = null,
    string? Error = null,
    PmOneTime? OneTime = null);

internal sealed record PmDeviceActions(
    Action Diag, Action ResetPassword, Action Revoke, Action Retry,
    Action<string> Why, Action<string> Copy);
