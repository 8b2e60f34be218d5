/*
 * Holds the attempt as its JSON text, so each Load parses a fresh copy and Save(null) clears it.
 */
namespace VelreVan.Order;

/// <summary>In-process store for tests, and nothing else.</summary>
public sealed class MemoryOrderAttemptStore(OrderAttempt? initial = null) : IOrderAttemptStore
{
    private volatile string? _value = initial?.ToJson();
    public OrderAttempt? Load() => OrderAttempt.FromJson(_value);
    public void Save(OrderAttempt? attempt) => _value = attempt?.ToJson();
}
