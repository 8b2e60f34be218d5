using System;
using System.Collections.Generic;
using VelreVan.Api;

namespace VelreVan.NumberCard;

/// <summary>
/// 客户卡片的每号状态:卡片、加载/拒绝/失败标志。
/// </summary>
/// <param name="Number">客户电话。</param>
/// <param name="RowName">通话记录 API 返回的联系人行名。</param>
/// <param name="Card">远端卡片(未加载时为 null)。</param>
/// <param name="Loading">是否为(该号无快照时)首次加载中。</param>
/// <param name="Forbidden">坐席无权查看(403)。</param>
/// <param name="FetchedAt">快照拉取时间。</param>
/// <param name="FromCache">显示的快照来自本地而非本轮拉取（离线兜底）。</param>
/// <param name="Error">非 403 的加载错误。</param>
/// <param name="DraftValue">当前会话草稿；null 视为空草稿。</param>
/// <param name="Saving">保存进行中。</param>
/// <param name="SaveNoteKey">CRM 内副作用键。</param>
/// <param name="SaveFailed">保存失败(草稿保留可重试)。</param>
/// <param name="ItemsValue">当前号最近通话(新→旧)；null 视为空。</param>
/// <param name="NextBefore">游标；null/空 = 已到头。</param>
/// <param name="LoadingMore">追页进行中。</param>
/// <param name="MoreFailed">追页失败(列表保留可重试)。</param>
public sealed record NumberCardState(
    string Number,
    string? RowName = null,
    PhoneNumberCard? Card = null,
    bool Loading = true,
    bool Forbidden = false,
    long? FetchedAt = null,
    bool FromCache = false,
    PhoneApiException? Error = null,
    NumberCardDraft? DraftValue = null,
    bool Saving = false,
    string? SaveNoteKey = null,
    bool SaveFailed = false,
    IReadOnlyList<PhonePbxLogEntry>? ItemsValue = null,
    string? NextBefore = null,
    bool LoadingMore = false,
    bool MoreFailed = false,
    CrmLinkSearch? CrmLink = null,
    CrmCreateDraft? CrmCreate = null,
    bool CrmBusy = false,
    CrmOutcome? CrmNote = null,
    string CrmNoteName = "",
    bool CrmQueued = false)
{
    /// <summary>当前草稿（null → 空草稿）。</summary>
    public NumberCardDraft Draft => DraftValue ?? new NumberCardDraft("", "", "", "");

    /// <summary>当前列表项（null → 空列表）。</summary>
    public IReadOnlyList<PhonePbxLogEntry> Items => ItemsValue ?? Array.Empty<PhonePbxLogEntry>();

    /// <summary>是否可编辑:取自卡片，无卡片时为 false。</summary>
    public bool Editable => Card?.Editable ?? false;
}
