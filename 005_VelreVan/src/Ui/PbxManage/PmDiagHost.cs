using System.Text.Json;
using Garvora.Auth;
using Garvora.Peer;
using VelreVan.Core;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using Garvora.UI;
using Microsoft.Web.WebView2.Wpf;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using WpfStyle = System.Windows.Style;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;

// The operator surfaces, mounted by the old manage window now, by the unified
// window later.  Three tabs, read off the contract document — never a server call.

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The cards every diag tile can open.  A state the view refuses to name as a page gets a card
/// of its own — there is no raw sub-URL, and what that card offers the
/// operator is what the named page would have offered him — <see cref="PmDisabled"/> is the
/// same pattern lifted to this window.
/// </summary>
public enum PmDiagCard { None, AuditLog, VAdmin, Version, Ops, Friends, Me, Problem, Phones, Disabled, Chain, Server }

/// <summary>What a <see cref="PmDiagPage"/> closes over: where to read state, and what a tile does.</summary>
internal sealed record PmDiagHost(
    Func<PmDeskPage?> Top, Action<System.Windows.UIElement> ShowCard, Action<string> Why, Action<string> OpenAdmin,
    Action<PbxOpen> Open, Action Revoked, Action ThisPhone);

/// <summary>Everything a diag tile needs to state its own state, on one reading.</summary>
internal sealed record PmDiagState(
    PbxHubLoad Load,
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxTrunkCanon Trunks,
    IReadOnlyList<PbxStaffOp> Ops,
    IReadOnlyList<PbxDeviceHealth> Health,
    PmDiagCard Card,
    PbxStOutcome? Run,
    string RunError,
    JsonElement? ServerStatus,
    JsonElement? ServerStats,
    IReadOnlyList<PbxDiagLogLine> Logs,
    bool ServerFailed,
    IReadOnlyList<PbxAuditRow> Audit,
    string AuditNext,
    bool AuditFailed,
    PbxAuditGroup? AuditGroup,
    IReadOnlySet<string> Busy,
    DateTimeOffset Now)
{
    /// <summary>
    /// Decided by the right, the context and the overview alone. Busy is not consulted here.
    /// </summary>
    public PbxElementState S(string right) => PbxHubModel.State(right, Ctx, Overview);

    /// <summary>
    /// The busy check runs first, so a control whose busy key is in Busy reads off with "pmWhyBusy"
    /// even when the right would allow it. Only without that key does the right decide.
    /// </summary>
    public PbxElementState S(string right, string busy) =>
        Busy.Contains(busy) ? PbxElementState.Off("pmWhyBusy") : S(right);

    /// <summary>
    /// Recomputed on every read from Trunks and Overview, never cached on the record.
    /// </summary>
    public IReadOnlyList<PbxTrunkRow> TrunkRows => PbxDiag.TrunkRows(Trunks, Overview);

    /// <summary>
    /// Likewise rebuilt on each read, from Ops and Health.
    /// </summary>
    public IReadOnlyList<PbxDiagPhoneRow> Phones => PbxDiag.ProblemPhones(Ops, Health);
}
