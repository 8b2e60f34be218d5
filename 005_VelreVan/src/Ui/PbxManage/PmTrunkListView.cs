/*
 * Immutable snapshot for the trunk list screen: loaded hub data, context, rows and the selected
 * key.
 */
namespace VelreVan.Ui.PbxManage;

internal sealed record PmTrunkListView(
	VelreVan.Manage.Pbx.PbxHubLoad Load,
	VelreVan.SelfServe.PhoneSsContext Ctx,
	VelreVan.Manage.Pbx.PbxOverview Overview,
	IReadOnlyList<VelreVan.Manage.Pbx.PbxTrunkRow> Rows,
	string? Selected);
