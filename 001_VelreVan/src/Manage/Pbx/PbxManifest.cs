/*
 * Immutable records describe manifest endpoints and error entries, plus a resolved error whose
 * optional Entry defaults to null.
 */
using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

public sealed record PbxEndpoint(
    string Id,
    string Method,
    string Path,
    string Class,
    bool Exists,
    PbxRevMode Rev,
    bool IdempotencyKey,
    bool Live,
    IReadOnlyList<string> SecretInRequest,
    bool SecretInResponse,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Exact case-sensitive match, so "Setup" or " setup" is not treated as setup.
    /// </summary>
    public bool IsSetup => Class == "setup";

    /// <summary>
    /// Also case-sensitive, so only an uppercase "GET" counts as a read.
    /// </summary>
    public bool IsRead => Method == "GET";
}

public sealed record PbxErrorEntry(
    string Code,
    int Http,
    string Key,
    PbxErrorAction Action,
    IReadOnlyDictionary<string, string> ByReason);

public sealed record PbxResolvedError(
    string Code,
    string Key,
    PbxErrorAction Action,
    PbxErrorEntry? Entry = null);
