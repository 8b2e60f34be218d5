namespace VelreVan.Ui.PbxManage;

/// <summary>The add-trunk screen's step (PmTrunkAddView.Step), in the order of its step ladder:
/// TrunkAddScreenPane.Steps marks the current one by its index.</summary>
internal enum PmAddStep
{
    Provider,
    Data,
    Check,
}
