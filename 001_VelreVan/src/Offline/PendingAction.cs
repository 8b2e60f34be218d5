namespace VelreVan.Offline;

/// <summary>
/// One queued operation — a recording, a hangup, an SMS or a message — as it
/// lives in the database. <para><c>State</c> is <c>pending</c> until the queue
/// delivers it (then the row is removed; we do not keep a history of what was
/// sent) or <c>rejected</c> when the server says no and retrying can never
/// succeed. A pending action is immutable — new <i>answers</i> (Accept /
/// Reject) are new rows, which is how several can pile up against one
/// transaction.</para>
/// </summary>
public sealed record PendingAction(
    long Id,
    string Sub,
    string Kind,
    string Target,
    string Payload,
    long CreatedAt,
    int Attempts = 0,
    string State = PendingAction.StatePending,
    string? LastError = null,
    long NextAttemptAt = 0,
    string? Detail = null,
    string? Overlay = null)
{
    /// <summary>
    /// These strings are what the State column holds, so renaming them changes what existing rows
    /// mean.
    /// </summary>
    public const string StatePending = "pending";
    public const string StateRejected = "rejected";

    /// <summary>
    /// Any State other than "rejected", including an unknown value, reads as not rejected.
    /// </summary>
    public bool Rejected => State == StateRejected;

    /// <summary>
    /// A row that still waits and carries an overlay is shown ahead of the server (<see cref="OfflineQueue.Project"/>).
    /// </summary>
    public bool Projected => Overlay is not null && !Rejected;
}

/// <summary>What a send did with one queued action — the three things a row can do next.</summary>
public abstract record SendOutcome
{
    /// <summary>
    /// Done carries no data, so this one shared instance serves every successful delivery.
    /// </summary>
    public static readonly SendOutcome Ok = new Done();

    /// <summary>Delivered on this attempt: the row is done and is removed.</summary>
    public sealed record Done : SendOutcome;

    /// <summary>
    /// Could not be delivered, but might be on a later try — no network, 5xx,
    /// 429. Goes back to <c>pending</c> and is retried with backoff; no
    /// outbox cap, because retrying is the whole point of the queue.
    /// </summary>
    public sealed record RetryLater(string Reason) : SendOutcome
    {
        /// <summary>
        /// Only "offline" and non-HTTP exception names count as no network: any reason starting
        /// with "http_", and "unauthorized", mean the server was reached. A type name from Of, such
        /// as "IOException", counts as no network.
        /// </summary>
        public bool NoNetwork => Reason == "offline" || (!Reason.StartsWith("http_", StringComparison.Ordinal) && Reason != "unauthorized");
    }

    /// <summary>
    /// Can never succeed (4xx: the call has ended, the number changed, the
    /// client has no right). Removed from the queue, surfaced in the
    /// failures banner.
    /// </summary>
    public sealed record Rejected(string Code, string? Detail = null) : SendOutcome;

    /// <summary>
    /// The one verdict both the queue and the live dispatch paths hand out:
    /// a locally made exception (what a swallowed Send was seen to leak out
    /// as), mapped onto what to do with it. No exception means delivered.
    /// 4xx is a verdict — retrying won't help; 5xx/408/429 and no-network
    /// are RetryLater — a later attempt may go through.
    /// </summary>
    public static SendOutcome Of(Exception? e) => e is null
        ? Ok
        : e is Api.PhoneApiException a
        ? a.Offline
            ? new RetryLater("offline")
            : a.Status >= 500 || a.Status == 408 || a.Status == 429
                ? new RetryLater("http_" + a.Status)
                : a.Status == 401
                    ? new RetryLater("unauthorized")
                    : new Rejected(a.Code.Length > 0 ? a.Code : "http_" + a.Status)
        : new RetryLater(e.GetType().Name);
}

/// <summary>
/// What one drain pass over the queue did.
/// </summary>
public sealed record FlushResult(int Done, int Left, int Rejected);
