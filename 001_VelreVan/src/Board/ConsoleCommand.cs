/*
 * Models pending console commands as a closed set of nested records, each with a Key made of a
 * kind prefix plus its extension, group or call id. Applied compares a board snapshot against the
 * command's intended state, so a caller can tell when the server has caught up.
 */
using VelreVan.Api;

namespace VelreVan.Board;

/// <summary>
/// An intended console command, awaiting the server's confirmation.
/// </summary>
public abstract record ConsoleCommand
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type.
    /// </summary>
    private ConsoleCommand() { }

    public abstract string Key { get; }
    public abstract bool Own { get; }

    /// <summary>Whether the received snapshot reflects this command's intent.</summary>
    public bool Applied(BoardSnapshot? snap, long nowMs)
    {
        if (snap is null) return false;
        switch (this)
        {
            case Pause p:
                // A null SelfPaused reads as false, so pausing off matches it, but a missing
                // extension never matches.
                return snap.Extensions.FirstOrDefault(e => e.Extension == p.Ext) is { } pe && pe.SelfPaused.GetValueOrDefault() == p.On;
            case Dnd d:
                return snap.Extensions.FirstOrDefault(e => e.Extension == d.Ext) is { } de && de.Dnd.GetValueOrDefault() == d.On;
            case Ready r:
                {
                    var me = snap.Extensions.FirstOrDefault(e => e.Extension == r.Ext);
                    if (me is null) return false;
                    // WrapupUntilSec is in seconds and nowMs in milliseconds; for example, 100
                    // against 99500 means wrap-up is still running.
                    if (me.WrapupUntilSec is long w && w * 1000 > nowMs)
                        return me.WrapupCallId != null && me.WrapupCallId != r.CallId;
                    return true;
                }
            case Coach co:
                // A call absent from the snapshot counts as applied.
                return snap.Calls.FirstOrDefault(x => x.Id == co.CallId) is not { } call || call.CoachAttached.GetValueOrDefault() == co.Attach;
        }
        // Reserve reaches here, so it is never reported as applied.
        return false;
    }

    public sealed record Pause(string Ext, bool On, string? Reason, bool IsOwn) : ConsoleCommand
    {
        public override string Key => "pause:" + Ext;
        public override bool Own => IsOwn;
    }

    public sealed record Dnd(string Ext, bool On, bool IsOwn) : ConsoleCommand
    {
        public override string Key => "dnd:" + Ext;
        public override bool Own => IsOwn;
    }

    public sealed record Ready(string Ext, string CallId, bool IsOwn) : ConsoleCommand
    {
        public override string Key => "ready:" + Ext;
        public override bool Own => IsOwn;
    }

    public sealed record Reserve(string? Group) : ConsoleCommand
    {
        /// <summary>
        /// A null group is keyed as "*".
        /// </summary>
        public override string Key => "reserve:" + (Group ?? "*");
        public override bool Own => false;
    }

    public sealed record Coach(string CallId, bool Attach) : ConsoleCommand
    {
        public override string Key => "coach:" + CallId;
        public override bool Own => false;
    }
}
