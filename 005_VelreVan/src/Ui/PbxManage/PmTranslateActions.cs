namespace VelreVan.Ui.PbxManage;

/// <summary>The sheet's write-back seams — set from the UI, save on change.</summary>
internal sealed record PmTranslateActions(
    Action<string> SetPerson,
    Action<string> SetShared,
    Action<string> SetLang,
    Action Policy,
    Action Close,
    Action<string> Why);
