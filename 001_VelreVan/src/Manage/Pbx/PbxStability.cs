namespace VelreVan.Manage.Pbx;

/// <summary>
/// Whether dropped calls have been seen — counts per time window rather than per
/// moment.
/// </summary>
public sealed record PbxStability(
    string Status, int Drops, double WindowHours,
    string Side, bool Registered, string Since);
