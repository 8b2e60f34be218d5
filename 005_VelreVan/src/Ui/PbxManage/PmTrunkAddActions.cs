using System;
using VelreVan.Manage.Pbx;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// 把「新建一条 Trunk · 申请」向导画渲真正要用到的零散回调收拢成一个值。
/// </summary>
internal sealed record PmTrunkAddActions(
    Action<string> Country,
    Action<PbxCatalogOperator> Choose,
    Action<PbxTrunkForm, PbxSecret> Save,
    Action BackStep,
    Action Recheck,
    Action FixData,
    Action AddNumber,
    Action Inbound,
    Action TestCall,
    Action Done,
    Action<string> Guide,
    Action<string> Copy,
    Action<string> Why);
