namespace VelreVan.Api;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>Arguments for a PA request state change: the request id and optional base and admin revisions.</summary>
public sealed record PhonePaArgs(string RequestId, string? BaseRev = null, string? AdminRev = null);

/// <summary>A single operation within a PA request.</summary>
public sealed record PhonePaOperation(string Id, string Op, string Field, string State, bool Delivered, string? Rev = null, string? Code = null, string? CurrentRev = null);

/// <summary>A PA request with its state and operations. <c>OpId</c> is the first operation's id; <c>Code</c> is the first code carried by any operation.</summary>
public sealed record PhonePaRequest(string RequestId, string State, IReadOnlyList<PhonePaOperation> Operations)
{
    /// <summary>
    /// Null when the request carries no operations, so callers must not assume every request has an
    /// op id.
    /// </summary>
    public string? OpId => Operations.Count > 0 ? Operations[0].Id : null;

    /// <summary>
    /// Operations are scanned in list order and the first non-null code wins; codes on later
    /// operations are ignored, and null means no operation carried one.
    /// </summary>
    public string? Code => Operations.FirstOrDefault(o => o.Code is not null)?.Code;
}

/// <summary>A PA request answer: the raw JSON body and the decoded request, if any.</summary>
public sealed record PhonePaAnswer(JsonElement Body, PhonePaRequest? Pa);
