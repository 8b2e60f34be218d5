using System;
using System.Collections.Generic;

namespace VelreVan.Api {

    /// <summary>
    /// 通话的转接 / 路由选择状态。
    /// </summary>
    /// <param name="Mode">line / group</param>
    /// <param name="LineId">user 模式：保存座席 DAP LineId</param>
    /// <param name="GroupId">group 模式：选中的转接组</param>
    /// <param name="Sub">group 模式：运行时子成员</param>
    /// <param name="Extension">转接框内容</param>
    /// <param name="IncludeCreator">转/订 时要不要带上原呼叫方</param>
    public sealed record PhoneTaskRoute(
        string Mode = "line",
        string? LineId = null,
        string? GroupId = null,
        string? Sub = null,
        string? Extension = null,
        bool IncludeCreator = false,
        IReadOnlyList<string>? Extensions = null,
        IReadOnlyList<string>? Subs = null) {

        /// <summary>
        /// Extensions stays null by default so record equality treats an unset list and an unset
        /// list alike; readers use this view instead.
        /// </summary>
        public IReadOnlyList<string> ExtensionList => Extensions ?? Array.Empty<string>();
        public IReadOnlyList<string> SubList => Subs ?? Array.Empty<string>();
    }

    /// <summary>
    /// 终端自己的来电转接状态。它不参与接通、挂断或 VOIP 信令；只观察终端收到的 offer 结果，决定下一轮派发是否到期。
    /// State：idle / scheduled。Round 从 0 起。
    /// </summary>
    public sealed record PhoneTaskOffer(
        string State = "idle",
        int Round = 0,
        long? LastRoundAtMs = null,
        long? NextRoundAtMs = null,
        IReadOnlyList<string>? OfferedTo = null,
        IReadOnlyDictionary<string, long>? Snoozed = null,
        PhoneCaseActor? ReturnedFrom = null) {

        /// <summary>
        /// A null OfferedTo reads as an empty list, so callers can enumerate without a null check;
        /// the shared empty array is never mutated.
        /// </summary>
        public IReadOnlyList<string> OfferedToList => OfferedTo ?? Array.Empty<string>();
        /// <summary>
        /// Each read allocates a fresh empty dictionary when Snoozed is null, so two reads are not
        /// the same instance and adding to the result does not change the record.
        /// </summary>
        public IReadOnlyDictionary<string, long> SnoozedMap => Snoozed ?? new Dictionary<string, long>();
    }

    /// <summary>
    /// 终端自己的准备段结构化状态。它只保存界面可见准备状态，不参与接通、VOIP 信令。
    /// State：none / fetching / preparing / ready / failed。
    /// </summary>
    public sealed record PhoneTaskPreparation(
        string Mode = "",
        string State = "",
        int Generation = 0,
        string? RequestedBy = null,
        long? DeadlineAtMs = null,
        long? ReleasedAtMs = null,
        string? ErrorCode = null,
        IReadOnlyDictionary<string, string>? FieldOrigin = null,
        string? CallbackWish = null,
        string? Empty = null) {

        /// <summary>
        /// Like SnoozedMap, a null FieldOrigin yields a new empty dictionary on every access rather
        /// than storing one in the record.
        /// </summary>
        public IReadOnlyDictionary<string, string> FieldOriginMap =>
            FieldOrigin ?? new Dictionary<string, string>();
    }
}
