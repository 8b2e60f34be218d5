using System.Text.Json;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Группа обзвона: номер, имя, участники, стратегия и таймаут.
/// </summary>
public sealed record PbxRingGroup(string Id, string Ext, string Name, bool Enabled, IReadOnlyList<string> Members,
    string Strategy, int TimeoutSec, bool Simple);
