/*
 * Decides which AI-prepared callback tasks created by the current user should get a one-time
 * notice, skipping any whose key is already in the announced set. Tasks that need manual handling
 * get a notice only during a 30-minute window that opens 24 hours before their deadline. Other
 * tasks get a notice only within 30 minutes of release. Notice keys combine the callback id with
 * its preparation generation, so a new generation can be announced again.
 */
using System.Collections.Generic;
using VelreVan.Api;

namespace VelreVan.Tasks;

public sealed record TaskAiNote(string TaskId, string LocationId, TaskAiNote.NoteKind Kind, string Key)
{
    public enum NoteKind
    {
        Filled,
        Empty,
        Failed,
        NeedsManual
    }
}

public static class TaskAiNotes
{
    public const long FreshMs = 30 * 60 * 1000L;
    public const int Keep = 200;
    public const long ManualHoldMs = 24 * 60 * 60 * 1000L;

    /// <summary>
    /// A callback without a preparation uses generation 0. For example, id "a7" at generation 3
    /// gives the key "a7#3".
    /// </summary>
    public static string Key(PhoneCallback c) => c.Id + "#" + ((c.Preparation is { } p) ? p.Generation : 0);

    public static IReadOnlyList<TaskAiNote> Due(IEnumerable<PhoneCallback> items, string me, long nowMs, IReadOnlySet<string> announced)
    {
        // With no current user id there is nothing to match against CreatedBy, so no notices are
        // produced.
        if (string.IsNullOrEmpty(me)) return System.Array.Empty<TaskAiNote>();
        var output = new List<TaskAiNote>();
        foreach (var c in items)
        {
            var p = c.Preparation;
            if (p is null || p.Mode != "ai") continue;
            if (c.CreatedBy?.Sub != me) continue;
            if (!CallbackTaskRules.IsTask(c)) continue;

            if (CallbackTaskRules.NeedsManual(c))
            {
                // For example, a deadline of 100,000,000 ms gives a hold of 13,600,000, so the
                // notice is due while now is between 13,600,000 and 15,400,000. A missing
                // deadline, or one within 24 hours of zero, makes the hold 0 or less, and the task
                // is skipped.
                var hold = p.DeadlineAtMs is { } dl ? dl - ManualHoldMs : 0L;
                if (hold <= 0) continue;
                if (nowMs < hold || nowMs - hold > FreshMs) continue;
                // The "#manual" suffix keeps this key apart from the ready or failed key of the
                // same generation, so both notices can be announced once each.
                var mkey = Key(c) + "#manual";
                if (!announced.Contains(mkey)) output.Add(new TaskAiNote(c.Id, c.LocationId, TaskAiNote.NoteKind.NeedsManual, mkey));
                continue;
            }

            if (p.ReleasedAtMs is not { } released) continue;
            if (nowMs - released > FreshMs) continue;
            // A "ready" state yields Filled or Empty depending on whether the AI filled the task.
            // A "fallback" state counts as Failed unless its error code is "manual_release". Any
            // other state gives no notice.
            TaskAiNote.NoteKind? kind = p.State switch
            {
                "ready" => CallbackTaskRules.AiFilled(c) ? TaskAiNote.NoteKind.Filled : TaskAiNote.NoteKind.Empty,
                "fallback" when p.ErrorCode != "manual_release" => TaskAiNote.NoteKind.Failed,
                _ => null
            };
            if (kind is not { } k) continue;
            var key = Key(c);
            if (!announced.Contains(key)) output.Add(new TaskAiNote(c.Id, c.LocationId, k, key));
        }
        return output;
    }
}
