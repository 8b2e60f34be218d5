/*
 * Stores the task outbox as one JSON string and lists the due choices.
 */
namespace VelreVan.Tasks;

public interface ITaskOutboxStore
{
    string? Load();
    void Save(string json);
}

public enum TaskDue { Rules = 0, In30 = 30, In120 = 120, Today = -1 }
