using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// What removing one number would touch: the devices the number is for
/// (<paramref name="Phones"/>), the groups holding the number
/// (<paramref name="Groups"/>), whether it is the caller's own number and
/// whether it is the last one.
/// </summary>
public sealed record PbxDeleteEffects(
    int Phones,
    IReadOnlyList<string> Groups,
    bool OwnNumber,
    bool LastOne);
