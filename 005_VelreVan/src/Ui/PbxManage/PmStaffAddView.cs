/*
 * Bundles into one immutable positional record the values a view renders from: context, overview,
 * step number, a suggested string, people, trunk pairs and a flag. The later members default to
 * false or null, so callers can pass only the first seven values.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.Settings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

internal sealed record PmStaffAddView(
    PhoneSsContext Ctx, PbxOverview Overview, int Step, string Suggested, IReadOnlyList<PbxPerson> People,
    IReadOnlyList<(string Sub, string Ext)> Trunks, bool SelfOff, bool Busy = false, string? Error = null,
    string? ErrorField = null, PbxStaffOp? Created = null, PmOneTime? OneTime = null, bool InviteSent = false,
    bool FromCard = false);
