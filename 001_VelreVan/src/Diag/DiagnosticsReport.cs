using System.Collections.Generic;

namespace VelreVan.Diag;

/// <summary>What we gathered on the PC and how much of it will go upstream.</summary>
/// <remarks>
/// <c>LogLines</c> is the file tail, already newest-last; the builder owns keeping
/// them under the event cap.
/// </remarks>
public sealed record DiagnosticsReport(	
    string Source,
    IReadOnlyList<string> LogLines,
    IReadOnlyDictionary<string, string> Snapshot,
    string AppVersion,
    string OsVersion,
    string? LocationId = null,
    string? Lang = null,
    string? TimeZone = null,
    string Env = "production",
    string? SupportCode = null,
    string? ReleaseSha = null);
