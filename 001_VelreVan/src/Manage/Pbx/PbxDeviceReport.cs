namespace VelreVan.Manage.Pbx;

/// <summary>
/// The operator's phone as the server last saw it — platform, health state and the
/// <c>call_diag</c> history.
/// </summary>
public sealed record PbxDeviceReport(
    string ConnectionId, string OperatorId, string Platform,
    bool Enabled, bool ReportsKnown, bool HasReport, string ReportAt,
    string AppVersion, string OsModel, string OsVersion,
    bool? Mic, bool? Notifications, bool? Background,
    string NetworkType, string EngineState,
    IReadOnlyList<PbxDeviceRun> Runs, PbxDiagInfo? Diag, IReadOnlyList<string> DiagKinds,
    string Health, IReadOnlyList<PbxDeviceProblem> Problems, PbxDevicePbx Pbx,
    PbxWakeProof? WakeProof = null);
