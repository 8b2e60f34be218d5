/*
 * Declares two ports and a token-source delegate. One port checks features and runs named
 * operations, the other fetches single journal entries and runs cursor-based queries; the delegate
 * takes a force-refresh flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using Garvora.Voip;

namespace VelreVan.Api;

public delegate Task<string> ContourTokenSource(string contour, bool forceRefresh, CancellationToken ct);

public interface IPaReadPort
{
    bool Has(string feature);

    Task<PaOutcome> CallAsync(string op, JsonObject a);
}

public interface IPaJournalPort
{
    bool Live();

    PaCapabilities Capabilities { get; }

    Task<PhonePbxLogEntry> CallGetAsync(string callRef);

    /// <summary>
    /// before and want default to null and 20 here, and a call made through this interface uses
    /// those values whatever an implementation declares.
    /// </summary>
    Task<VelreVan.Calllog.PaJournalRead> QueryAsync(
        VelreVan.Calllog.PaCallsQuery query,
        string cursor,
        string before = null,
        int want = 20);
}
