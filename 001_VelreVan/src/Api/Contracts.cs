using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using VelreVan.Api.Model;
using Garvora.Voip;

namespace VelreVan.Api;

public delegate Task<string> ContourTokenSource(string contour, bool forceRefresh, CancellationToken ct);

public interface IPaReadPort
{
    bool Has(string feature);

    Task<PaOutcome> CallAsync(string op, JsonObject a);
}

public interface IPaDataLine
{
    PaCapabilities Capabilities { get; }

    void Request(string op, JsonObject a, Action<PaOutcome> cb);

    void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener);

    void RefreshHello();
}

public interface IPaCallsPort
{
    bool Live();

    Task<PaOutcome> PageAsync(string cursor, int limit);
}

public interface IPaJournalPort
{
    bool Live();

    PaCapabilities Capabilities { get; }

    Task<PhonePbxLogEntry> CallGetAsync(string callRef);

    /// <summary>
    /// Default arguments are fixed at each call site when it compiles. A caller that omits want
    /// asks for 20 entries.
    /// </summary>
    Task<VelreVan.Calllog.PaJournalRead> QueryAsync(
        VelreVan.Calllog.PaCallsQuery query,
        string cursor,
        string before = null,
        int want = 20);
}

public interface IBoardHistorySet
{
    BoardHistoryDigits Total { get; }

    IReadOnlyDictionary<string, BoardHistoryDigits> Queues { get; }

    IReadOnlyDictionary<string, int> Agents { get; }
}

/// <summary>
/// None is the first member, so an unset PhonePlaceBlock reads as None.
/// </summary>
public enum PhonePlaceBlock
{
    None,
    NoExtension,
    SelfServiceDisabled,
    DeviceLimit,
    DeviceDisabled,
}
