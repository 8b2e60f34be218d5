using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// State of a delete walk: the current <paramref name="Step"/>, where the
/// number is used (<paramref name="UsedIn"/>), how many rules were switched
/// off and the key that blocked the delete, if any.
/// </summary>
public sealed record PbxDeleteState(
    PbxDeleteStep Step,
    IReadOnlyList<string> UsedIn,
    int RulesOff = 0,
    string BlockedKey = null);
