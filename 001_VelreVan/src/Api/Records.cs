using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace VelreVan.Api;

/// <summary>A transcript attached to a recording.</summary>
public sealed record PhoneTextEntry(string TextId, string Kind, string? Title = null,
    string? Lang = null, string? Status = null, string? Preview = null);

/// <summary>
/// Transcription job state. StartedAtMs/UpdatedAtMs are epoch ms (0 = unknown);
/// Error carries the worker message; TextId links to the created transcript.
/// </summary>
public sealed record PhoneSttJob(string Status, string? JobId = null, string? Engine = null,
    string? TextId = null, string? Error = null, long StartedAtMs = 0, long UpdatedAtMs = 0)
{
    /// <summary>
    /// Error-message prefix used when an AI engine's credit budget is exhausted.
    /// </summary>
    public const string BudgetErrorPrefix = "ИИ-кредиты исчерпаны";

    /// <summary>The transcription failed because an AI engine has no budget left.</summary>
    public bool BudgetExhausted =>
        Error?.StartsWith(BudgetErrorPrefix, StringComparison.Ordinal) == true;
}

/// <summary>
/// One call recording: call details, duration, 0..n text transcripts, an expiring
/// audio URL, the transcription job state and the requester's share/deny scopes.
/// </summary>
public sealed record PhoneRecording(string RecId, string Name = "", string Status = "",
    string? LocationId = null, long CreatedAtMs = 0, int DurationSec = 0,
    string? Direction = null, string? Caller = null, string? Callee = null,
    string? EmployeeExt = null, string? EmployeeName = null,
    IReadOnlyList<PhoneTextEntry>? Texts = null, string? PrimaryTranscriptId = null,
    string? AudioUrl = null, int? AudioUrlExpiresInSec = null, PhoneSttJob? Stt = null,
    int? TextsExpiredDays = null,
    IReadOnlyList<string>? MyShareScopes = null,
    IReadOnlyList<string>? MyDenyScopes = null,
    bool OwnTranscript = false)
{
    /// <summary>Texts or an empty list (never null).</summary>
    public IReadOnlyList<PhoneTextEntry> TextList => Texts ?? Array.Empty<PhoneTextEntry>();
}
