using System;

namespace VelreVan.Api
{
    /// <summary>Live monitor attach of one call. SupervisorConnectionId and
    /// By are left out of the JSON when null.</summary>
    public sealed record BoardMonitor(
        string Id, string CallId, string Mode, string SupervisorExt,
        string State, string Error,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? SupervisorConnectionId = null,
        [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? By = null);

    /// <summary>
    /// AtMs and Rev are nullable but have no JsonIgnore condition, unlike BoardMonitor's optional
    /// fields. When they are null they are written as JSON null rather than left out.
    /// </summary>
    public sealed record BoardSnapshot(
        string LocationId,
        System.Nullable<long> AtMs, System.Nullable<long> Rev,
        System.Collections.Generic.IReadOnlyList<BoardCall> Calls,
        System.Collections.Generic.IReadOnlyList<BoardExtension> Extensions,
        System.Collections.Generic.IReadOnlyList<BoardQueue> Queues,
        System.Collections.Generic.IReadOnlyList<BoardMonitor> Monitors,
        System.Collections.Generic.IReadOnlyList<string> Features);

    /// <summary>The caller's computed capability:
    /// Read/Write/Monitor/Coach/Ack.</summary>
    public sealed record BoardRights(
        bool Read, bool Write, bool Monitor, bool Coach, bool Ack)
    {
        /// <summary>
        /// Every right is false here, including Read, whereas Legacy always grants Read even when
        /// isOwner is false. None is therefore the only shape in this file that denies reading. It
        /// is one shared instance, which works because a positional record's properties are
        /// init-only.
        /// </summary>
        public static readonly BoardRights None =
            new(false, false, false, false, false);

        /// Legacy rule as a rights shape:
        /// read is always granted, every other right follows isOwner.
        public static BoardRights Legacy(bool isOwner) =>
            new(Read: true, Write: isOwner, Monitor: isOwner,
                Coach: isOwner, Ack: isOwner);
    }

    /// <summary>The active operator behind an extension.</summary>
    public sealed record BoardOperator(
        string Extension, string? DisplayName,
        string? OperatorId, string? Kind, bool NoAccount);
}
