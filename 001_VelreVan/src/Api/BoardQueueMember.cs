namespace VelreVan.Api;

/// <summary>
/// One member row of a <c>GET /board</c> queue: the
/// member's pause flag, pause reason and live state.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "ReSharper",
    "ConvertToPrimaryConstructor",
    Justification = "Immutable record via explicit constructor — the DTO seam's construction convention."
)]
public sealed record BoardQueueMember
{
    /// <summary>Create a BoardQueueMember row.</summary>
    public BoardQueueMember(
        string Extension,
        bool Paused,
        string? Reason,
        string State)
    {
        // No validation takes place. Paused, Reason and State are stored independently, so Paused
        // true with a State other than "paused" is representable. Consumers must not derive one
        // from the other.
        extension = Extension;
        paused = Paused;
        reason = Reason;
        state = State;
    }

    /// <summary>The member extension (or name#owner).</summary>
    public string Extension
    {
        get => extension;
        init => extension = value;
    }

    /// <summary>True while the member has paused this queue.</summary>
    public bool Paused
    {
        get => paused;
        init => paused = value;
    }

    /// <summary>Pause reason: "BusyLight" (own observed pause) | "State" (member |State) | "ucpwindows_missing" | "hangup_recovery"; null when the pause was shared for another client.</summary>
    public string? Reason
    {
        get => reason;
        init => reason = value;
    }

    /// <summary>The member's board state: "ready" | "inCall" | "ringing" | "paused" | "ringingWrapup" | "wrapup" | "calling" | "incoming" | "callingWithQueue" | "offline" — see <see cref="BoardExtension.State"/>.</summary>
    public string State
    {
        get => state;
        init => state = value;
    }

    /// <summary>Split the row into its values.</summary>
    public void Deconstruct(
        out string Extension,
        out bool Paused,
        out string? Reason,
        out string State)
    {
        // The order mirrors the constructor. Extension and State are both strings, so swapping
        // them would compile and misplace values.
        Extension = this.Extension;
        Paused = this.Paused;
        Reason = this.Reason;
        State = this.State;
    }

    /// <summary>
    /// Record equality uses these four fields, so two members of different queues with identical
    /// values compare equal.
    /// </summary>
    private readonly string extension;
    private readonly bool paused;
    private readonly string? reason;
    private readonly string state;
}
