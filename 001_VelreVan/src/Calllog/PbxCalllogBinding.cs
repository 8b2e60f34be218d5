namespace VelreVan.Calllog;

// Привязка журнала АТС: место (Sub, OwnerId, LocationId) и признак Push.
public sealed record PbxCalllogBinding(string? Sub, string? OwnerId, string? LocationId, bool Push)
{
    /// <summary>
    /// A new place is built on every read from the three fields; Push plays no part in it.
    /// </summary>
    public PbxCalllogPlace Place => new(Sub, OwnerId, LocationId);
}
