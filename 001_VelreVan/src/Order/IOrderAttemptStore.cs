/*
 * Persistence contract for a single OrderAttempt: Load reads it, Save stores it.
 */
namespace VelreVan.Order;

public interface IOrderAttemptStore
{
    OrderAttempt Load();
    void Save(OrderAttempt attempt);
}
