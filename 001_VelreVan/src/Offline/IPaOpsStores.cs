using VelreVan.Api;

namespace VelreVan.Offline;

/// Sends one availability call to the cloud.
public interface IPaOpsCloud
{
    /// <summary>
    /// The cloud answer comes back as a value, so each caller maps it to a phase.
    /// </summary>
    Task<PhonePaAnswer> SendAsync(PaCloudCall call, PhonePaArgs pa, CancellationToken ct);
}

/// Key/value storage for the availability operations.
public interface IPaOpsStore
{
    /// <summary>
    /// Keys and values are plain strings, so callers serialize their own data.
    /// </summary>
    string Load(string key);
    void Save(string key, string value);
}

/// Storage for the saved availability profile.
public interface IPaProfileStore
{
    string Load();
    void Save(string json);
    void Delete();
}

/// Storage for actions that wait to be sent.
public interface IPendingStore
{
    /// <summary>
    /// The returned id is used later by Remove and Update.
    /// </summary>
    long Add(PendingAction a);
    /// <summary>
    /// The list is filtered by the sub value given.
    /// </summary>
    IReadOnlyList<PendingAction> List(string sub);
    void Remove(long id);
    /// <summary>
    /// This removes every pending action for the same sub, kind and target, so a newer action
    /// replaces older ones.
    /// </summary>
    void RemovePendingFor(string sub, string kind, string target);
    /// <summary>
    /// A nextAttemptAt of 0 and a null detail are the defaults when no retry time or detail is
    /// given.
    /// </summary>
    void Update(long id, int attempts, string state, string error, long nextAttemptAt = 0, string detail = null);
}
