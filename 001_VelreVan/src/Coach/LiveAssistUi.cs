using VelreVan.Api;

namespace VelreVan.Coach;

/// <summary>
/// The per-call UI latch for the live-assist chips: the local toggle wishes and the last
/// server-confirmed truth, plus the latest attach command's id and error. Immutable.
/// </summary>
public sealed record LiveAssistUi
{
    /// <summary>Transcript wish — default off.</summary>
    public bool TranscriptWish { get; init; }

    /// <summary>Coach wish — default on.</summary>
    public bool CoachWish { get; init; } = true;

    /// <summary>True once a server status answer has landed.</summary>
    public bool ServerKnown { get; init; }

    /// <summary>Server-confirmed reason when capture is not available; null when available.</summary>
    public string? Reason { get; init; }

    /// <summary>Server-confirmed capture state.</summary>
    public MyCoachCapture? Server { get; init; }

    /// <summary>The PBX call id confirmed by the server.</summary>
    public string? PbxCallId { get; init; }

    /// <summary>True from an attach tap until its terminal result.</summary>
    public bool Attaching { get; init; }

    /// <summary>The latest failed attach command's reason code, if any.</summary>
    public string? Error { get; init; }

    /// <summary>The latest attach command's id.</summary>
    public string? CommandId { get; init; }

    /// <summary>Folds a fetched <see cref="MyCoach"/> into the feed call's server truth.</summary>
    public LiveAssistUi WithStatus(MyCoach m, string? feedCallId)
    {
        // Null when the fetch holds no matching call; the fields below then keep their previous
        // values.
        MyCoachCall? call = LiveAssistLogic.CallOf(m, feedCallId);
        return this with
        {
            ServerKnown = true,
            Reason = m.Available ? null : m.Reason ?? "failed",
            Server = call?.Capture ?? Server,
            PbxCallId = call?.CallId ?? PbxCallId,
        };
    }

    /// <summary>A status fetch failed: the chip states stay.</summary>
    public LiveAssistUi StatusFailed() => this with { ServerKnown = true, Reason = null };

    /// <summary>The attach tap was sent.</summary>
    public LiveAssistUi AttachSent() => this with { Attaching = true, Error = null, CommandId = null };

    /// <summary>The attach command enqueued: remember its id while it is queued.</summary>
    public LiveAssistUi AttachDone(MyCoachResult r) => this with
    {
        Attaching = r.Queued,
        CommandId = r.Queued ? r.CommandId : null,
        Server = r.Capture ?? Server,
        PbxCallId = r.CallId ?? PbxCallId,
    };

    /// <summary>The attach command failed with the given reason code.</summary>
    public LiveAssistUi AttachFailed(string code) => this with
    {
        Attaching = false,
        CommandId = null,
        Error = code,
    };

    /// <summary>The terminal command result. On <c>done</c> the attach finishes and capture
    /// defaults to "on"; a failed command surfaces its reason.</summary>
    public LiveAssistUi WithCommand(MyCoach m, string? feedCallId, out bool final)
    {
        // Any other state, or no command, leaves the latch untouched and final false so the caller
        // keeps polling.
        if (m.Command?.State is "done")
        {
            final = true;
            MyCoachCall? call = LiveAssistLogic.CallOf(m, feedCallId);
            return this with
            {
                Attaching = false,
                CommandId = null,
                Server = call?.Capture ?? new MyCoachCapture("on", By: "own"),
            };
        }
        if (m.Command?.State is "failed")
        {
            final = true;
            // A failure without an error code is reported as capture_unavailable.
            return AttachFailed(m.Command.Error ?? "capture_unavailable");
        }
        final = false;
        return this;
    }

    /// <summary>The tap's own command completed: clears the attach state and any error.</summary>
    public LiveAssistUi Captured() => this with
    {
        Attaching = false,
        CommandId = null,
        Error = null,
    };

    /// <summary>The detach command enqueued: capture is <c>off</c> unless the server says otherwise.</summary>
    public LiveAssistUi DetachDone(MyCoachResult r) => this with
    {
        Server = r.Capture ?? new MyCoachCapture("off"),
    };
}
