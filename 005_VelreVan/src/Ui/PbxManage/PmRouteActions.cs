using System;
using System.Collections.Generic;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Route management callbacks, grouped once.
/// </summary>
internal sealed record PmRouteActions(
    Action<bool> SetClosed,
    Action<bool> Tab,
    Action<string> OpenLine,
    Action<string, bool> Toggle,
    Action OpenOutbound,
    Action OpenGroups,
    Action<string> OpenCheck,
    Action<string> BlockAdd,
    Action<string> BlockRemove,
    Action<Manage.Pbx.PbxSimpleRoute> Draft,
    Action<bool> SaveRoute,
    Action<Manage.Pbx.PbxOpen> Open,
    Action EditWeb,
    Action<bool> OutboundEnabled,
    Action<Manage.Pbx.PbxOutboundVia> OutboundFallback,
    Action<string, IReadOnlyList<string>> OutboundCountries,
    Action<string> SelectGroup,
    Action<Manage.Pbx.PbxRingGroupDraft> GroupDraft,
    Action SaveGroup,
    Action DeleteGroup,
    Action<string> Check,
    Action<string> Why,
    Action Retry);
