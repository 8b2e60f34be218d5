namespace VelreVan.Api;

/// <summary>
/// One queue of the <c>GET /board</c> response:
/// <c>{ queue, groupExtension, groupName?, waiting, longestWaitSec?, staffed,
///   ready, paused, members: [...] }</c>. <c>waiting</c> collapses the spec's
/// <c>waitingSpontaneous</c> + <c>waitingDispatched</c> into one count;
/// <c>staffed</c> = the non-offline members; the pre-existing
/// <c>queues/{queue}</c> content fields (waitingData, members[].nonValid, …)
/// are NOT part of this response — read them on demand from
/// <c>GET /queues/{queue}</c>.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "ReSharper",
    "ConvertToPrimaryConstructor",
    Justification = "Immutable record via explicit constructor — the DTO seam's construction convention."
)]
public sealed record BoardQueue
{
    /// <summary>Create a BoardQueue row.</summary>
    public BoardQueue(
        string Queue,
        string GroupExtension,
        string? GroupName,
        int? Waiting,
        int? LongestWaitSec,
        int? Staffed,
        int? Ready,
        int? Paused,
        IReadOnlyList<BoardQueueMember>? Members)
    {
        // Nothing ties the counts to Members here. Staffed, Ready and Paused are stored as passed,
        // not computed from the list, so they can disagree with a count of Members' states if the
        // producer does.
        queue = Queue;
        groupExtension = GroupExtension;
        groupName = GroupName;
        waiting = Waiting;
        longestWaitSec = LongestWaitSec;
        staffed = Staffed;
        ready = Ready;
        paused = Paused;
        // The member list is kept by reference without a copy. A null list is distinct from an
        // empty one, and both are accepted.
        members = Members;
    }

    /// <summary>The core queue name.</summary>
    public string Queue
    {
        // Queue is the key a client uses for the on-demand `GET /queues/{queue}` lookup of the
        // fields this row leaves out.
        get => queue;
        init => queue = value;
    }

    /// <summary>Group master (PBXcore-verified on real cores) or "".</summary>
    public string GroupExtension
    {
        // An empty string, not null, marks "no group master", so a non-nullable consumer check for
        // null will not catch it.
        get => groupExtension;
        init => groupExtension = value;
    }

    /// <summary>Candidate name with PBX-cache fallback; null when absent.</summary>
    public string? GroupName
    {
        get => groupName;
        init => groupName = value;
    }

    /// <summary>waitingSpontaneous + waitingDispatched.</summary>
    public int? Waiting
    {
        // One combined count, for example 2 spontaneous plus 3 dispatched gives 5. Whether a
        // caller is in one bucket or the other cannot be recovered from this value. Null means the
        // count is unknown, which is not the same as 0.
        get => waiting;
        init => waiting = value;
    }

    /// <summary>waitData.longestWaitTimeWall; null when nobody waits.</summary>
    public int? LongestWaitSec
    {
        // LongestWaitSec is null rather than 0 when Waiting is 0, so a null check, not a zero
        // check, tells "nobody waits".
        get => longestWaitSec;
        init => longestWaitSec = value;
    }

    /// <summary>Members that are not offline.</summary>
    public int? Staffed
    {
        // Staffed counts every non-offline state, so it includes paused, in-call and wrap-up
        // members. Ready plus Paused can be smaller than Staffed. For example, 4 staffed might be
        // 1 ready, 1 paused and 2 in a call.
        get => staffed;
        init => staffed = value;
    }

    /// <summary>Members whose state is ready.</summary>
    public int? Ready
    {
        get => ready;
        init => ready = value;
    }

    /// <summary>Members whose state is paused.</summary>
    public int? Paused
    {
        get => paused;
        init => paused = value;
    }

    /// <summary>The queue's members.</summary>
    public IReadOnlyList<BoardQueueMember>? Members
    {
        get => members;
        init => members = value;
    }

    /// <summary>Split the row into its values.</summary>
    public void Deconstruct(
        out string Queue,
        out string GroupExtension,
        out string? GroupName,
        out int? Waiting,
        out int? LongestWaitSec,
        out int? Staffed,
        out int? Ready,
        out int? Paused,
        out IReadOnlyList<BoardQueueMember>? Members)
    {
        // The out order matches the constructor. The five int? counts sit next to each other, so
        // an accidental reorder compiles without error.
        Queue = this.Queue;
        GroupExtension = this.GroupExtension;
        GroupName = this.GroupName;
        Waiting = this.Waiting;
        LongestWaitSec = this.LongestWaitSec;
        Staffed = this.Staffed;
        Ready = this.Ready;
        Paused = this.Paused;
        Members = this.Members;
    }

    /// <summary>
    /// Record equality covers these fields. Members compares by list reference, so equal contents
    /// in a new list make the queues unequal.
    /// </summary>
    private readonly string queue;
    private readonly string groupExtension;
    private readonly string? groupName;
    private readonly int? waiting;
    private readonly int? longestWaitSec;
    private readonly int? staffed;
    private readonly int? ready;
    private readonly int? paused;
    private readonly IReadOnlyList<BoardQueueMember>? members;
}
