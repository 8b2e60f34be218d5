namespace VelreVan.Tasks;

/// Storage for tasks that wait to be sent.
public interface ITaskOutboxStore
{
    /// <summary>
    /// The outbox is stored as a single JSON string.
    /// </summary>
    string Load();
    void Save(string json);
}

/// When a task is due; the value is minutes from now where it applies.
public enum TaskDue
{
    /// <summary>
    /// Only In30 and In120 hold real minutes; Rules at 0 and Today at -1 are markers, not
    /// durations.
    /// </summary>
    Rules = 0,
    In30 = 30,
    In120 = 120,
    Today = -1,
}
