using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using VelreVan.Api;
using VelreVan.Api.Model;

namespace VelreVan.Offline;

public enum OutboxWhat
{
    Change,
    Callback,
    Task,
    Connection,
    Hours,
    Plan,
    Contact,
    Note,
    CrmLink,
    BookName,
}

/// <summary>
/// An unset PaCloudState reads as Ok.
/// </summary>
public enum PaCloudState { Ok, Degraded, Down }

public enum AvailabilityKind { Pause, Dnd }

public enum PaBannerTone { Info, Waiting, Error }

[ExcludeFromCodeCoverage]
public interface IPaOpsCloud
{
    Task<PhonePaAnswer> SendAsync(PaCloudCall call, PhonePaArgs pa, CancellationToken ct);
}

[ExcludeFromCodeCoverage]
public interface IPaOpsStore
{
    string Load(string key);

    void Save(string key, string value);
}

[ExcludeFromCodeCoverage]
public interface IPaProfileStore
{
    string Load();

    void Save(string json);

    void Delete();
}

[ExcludeFromCodeCoverage]
public interface IPendingStore
{
    /// <summary>
    /// Add returns a long id of the same type that Remove and Update take.
    /// </summary>
    long Add(PendingAction a);

    IReadOnlyList<PendingAction> List(string sub);

    void Remove(long id);

    void RemovePendingFor(string sub, string kind, string target);

    /// <summary>
    /// Callers that omit nextAttemptAt and detail pass 0 and null for them.
    /// </summary>
    void Update(long id, int attempts, string state, string error, long nextAttemptAt = 0, string detail = null);
}
