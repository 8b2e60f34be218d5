/*
 * Immutable records for the trunk edit screen: one holds its displayed state, the other its save,
 * web-edit and explanation callbacks.
 */
namespace VelreVan.Ui.PbxManage;

internal sealed record PmTrunkEditView(
	VelreVan.SelfServe.PhoneSsContext Ctx,
	VelreVan.Manage.Pbx.PbxOverview Overview,
	VelreVan.Manage.Pbx.PbxTrunk Trunk,
	bool Busy = false,
	string? Error = null,
	string? ErrorField = null,
	bool Erased = false);

internal sealed record PmTrunkEditActions(
	Action<VelreVan.Manage.Pbx.PbxTrunkForm, VelreVan.Manage.Pbx.PbxSecret> Save,
	Action EditWeb, Action<string> Why);
