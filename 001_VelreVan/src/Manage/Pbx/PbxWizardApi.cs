/*
 * Wraps the setup wizard's management operations as extension methods on PbxManageApi, each
 * sending one named operation with a scope, and for some calls a body or an expected revision. The
 * setup.get reply is parsed into a PbxWizSetup snapshot. Its step is resolved against the fixed
 * PbxWizStep list. Later replies are folded into the snapshot with Merged, which keeps the old
 * value of any field a reply leaves out. Hours drafts hold business windows as day sets plus HH:mm
 * strings, and each change returns a new value.
 */
using VelreVan.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace VelreVan.Manage.Pbx;

/// <summary>客服中心向导的管理接口</summary>
public static class PbxWizardApi
{
    /// <summary>setup.get — 当前步骤 + 完成灯 + 回显 + 下一步（scope）</summary>
    public static async Task<PbxWizSetup> WizardSetupAsync(this PbxManageApi api, PbxScope scope, CancellationToken ct = default)
        => PbxWizSetup.Parse(await api.SendAsync("setup.get", scope, ct: ct).ConfigureAwait(false));

    /// <summary>setup.steps — 步骤顺序 + 「我该点哪」</summary>
    public static async Task<PbxWizSteps> WizardStepsAsync(this PbxManageApi api, PbxScope scope, CancellationToken ct = default)
        => PbxWizSteps.Parse(await api.SendAsync("setup.steps", scope, ct: ct).ConfigureAwait(false));

    /// <summary>setup.patch — 推进到指定步骤；refs = 向导替你 mint 的资源</summary>
    public static Task<JsonElement> WizardAdvanceAsync(this PbxManageApi api, PbxScope scope, long expectedRevision,
        PbxWizStep step, IReadOnlyDictionary<string, string> refs, CancellationToken ct = default)
        => api.SendAsync("setup.patch", scope, PbxWizard.PatchBody(step, refs), expectedRevision: expectedRevision, ct: ct);

    /// <summary>setup.ownerExtension — 创建 owner 自己的分机</summary>
    public static Task<JsonElement> WizardOwnerExtensionAsync(this PbxManageApi api, PbxScope scope, long expectedRevision,
        CancellationToken ct = default) => api.SendAsync("setup.ownerExtension", scope, new JsonObject(), expectedRevision: expectedRevision, ct: ct);

    /// <summary>setup.hours — 整体提交营业时间</summary>
    public static Task<JsonElement> WizardHoursAsync(this PbxManageApi api, PbxScope scope, JsonObject body, CancellationToken ct = default)
        => api.SendAsync("setup.hours", scope, body, ct: ct);

    /// <summary>setup.voicemail — 整体提交语音信箱</summary>
    public static Task<JsonElement> WizardVoicemailAsync(this PbxManageApi api, PbxScope scope, JsonObject body, CancellationToken ct = default)
        => api.SendAsync("setup.voicemail", scope, body, ct: ct);
}

/// <summary>客服中心向导的稳定步骤编号</summary>
public sealed record PbxWizStep(string Id, string? Check, string Right, string LabelKey)
{
    /// <summary>在全量步骤里的序号</summary>
    public int Order => All.ToList().IndexOf(this);
    /// <summary>
    /// One-based for display. Number has Order 0 and Position 1, and Done has Order 7 and Position
    /// 8. A step whose values match no entry in All gets Order -1 and so Position 0.
    /// </summary>
    public int Position => Order + 1;

    /// <summary>
    /// Matches Id exactly. A null or unknown id returns null, and Parse and Merged replace that
    /// with a default.
    /// </summary>
    public static PbxWizStep? Of(string? id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Check is the key into the setup.get checks object, not the Id. For this step and TestCall
    /// the two differ ("trunk" against "number"), so lookups must go through Check.
    /// </summary>
    public static readonly PbxWizStep Number = new("number", "trunk", "wizard.number", "ssStepNumber");
    public static readonly PbxWizStep OwnerExtension = new("owner_extension", "ownerExtension", "wizard.ownerExtension", "ssStepOwnerExt");
    public static readonly PbxWizStep Team = new("team", "team", "wizard.team", "ssStepTeam");
    public static readonly PbxWizStep Inbound = new("inbound", "inbound", "wizard.inbound", "ssStepInbound");
    public static readonly PbxWizStep Hours = new("hours", "hours", "wizard.hours", "ssStepHours");
    public static readonly PbxWizStep Voicemail = new("voicemail", "voicemail", "wizard.voicemail", "ssStepVoicemail");
    public static readonly PbxWizStep TestCall = new("test_call", "externalTestCall", "wizard.testCall", "ssStepTestCall");
    /// <summary>
    /// Done has no Check, so PbxWizSetup.Check always returns null for it.
    /// </summary>
    public static readonly PbxWizStep Done = new("done", null, "wizard.done", "ssStepDone");

    /// <summary>全量步骤（含「完成」）</summary>
    public static readonly IReadOnlyList<PbxWizStep> All = [Number, OwnerExtension, Team, Inbound, Hours, Voicemail, TestCall, Done];
    /// <summary>步骤总数（含「完成」）</summary>
    public static readonly int Total = All.Count;
}

/// <summary>setup.get 的整屏回包</summary>
public sealed record PbxWizSetup(long Revision, PbxWizStep Step, IReadOnlyDictionary<string, PbxWizCheck> Checks,
    IReadOnlyDictionary<string, string> DraftRefs, string? OperatorId, string? NextAction)
{
    /// <summary>
    /// Missing fields fall back to defaults: revision becomes 0, and an absent or unrecognised step
    /// becomes Number.
    /// </summary>
    public static PbxWizSetup Parse(JsonElement v) => new(
        v.Long("revision") ?? 0,
        PbxWizStep.Of(v.Str("step")) ?? PbxWizStep.Number,
        PbxWizard.ChecksOf(v.Obj("checks")),
        PbxWizard.StringsOf(v.Obj("draftRefs")),
        PbxWizard.NonEmpty(v.Str("operatorId")),
        PbxWizard.NonEmpty(v.Str("nextAction")));

    /// <summary>按 step 取「回填当前值」— 改一行回显立刻出，不刷整屏</summary>
    public PbxWizCheck? Check(PbxWizStep s) => s.Check is { } c && Checks.TryGetValue(c, out var x) ? x : null;

    /// <summary>未完成 — 入口/横幅续做</summary>
    public bool Unfinished => Step != PbxWizStep.Done;

    /// <summary>用回包的顶层字段 revision/step/checks/draftRefs/operatorId/nextAction 把快照合回来；refs 一并并入 draftRefs</summary>
    public PbxWizSetup Merged(JsonElement v, IReadOnlyDictionary<string, string>? refs = null)
    {
        // Builds a fresh dictionary so the snapshot's own DraftRefs is never mutated. Later
        // sources win. For example, old {a:1}, reply {a:2,b:3} and refs {b:4} merge to {a:2,b:4}.
        var dict = new Dictionary<string, string>(DraftRefs, StringComparer.Ordinal);
        foreach (var (k, val) in PbxWizard.StringsOf(v.Obj("draftRefs"))) dict[k] = val;
        // Caller-supplied refs override the reply's, so resources minted locally echo even if the
        // reply omits them.
        if (refs is not null) foreach (var (k, val) in refs) dict[k] = val;   // 你造的也回显
        // Each field keeps its current value when the reply lacks it. When checks is present it
        // replaces the whole set rather than merging key by key.
        return this with
        {
            Revision = v.Long("revision") ?? Revision,
            Step = PbxWizStep.Of(v.Str("step")) ?? Step,
            Checks = v.Obj("checks") is { } c ? PbxWizard.ChecksOf(c) : Checks,
            DraftRefs = dict,
            OperatorId = PbxWizard.NonEmpty(v.Str("operatorId")) ?? OperatorId,
            NextAction = PbxWizard.NonEmpty(v.Str("nextAction")) ?? NextAction,
        };
    }
}

/// <summary>接待时段草稿 — 营业日 + 从…到…（HH:mm）</summary>
public sealed record PbxWizWindow(IReadOnlySet<int> Days, string From, string To)
{
    /// <summary>周一到周五 09:00–18:00 — 商家最常见的"营业时间"</summary>
    public static PbxWizWindow Standard => new(new SortedSet<int> { 1, 2, 3, 4, 5 }, "09:00", "18:00");

    /// <summary>跨午夜 — `to` 早于 `from`（且不是 00:00）时按次日结束</summary>
    public bool Overnight => To != "00:00" && string.CompareOrdinal(To, From) < 0;

    /// <summary>
    /// Returns a new window. Adding a day already present or removing one that is absent leaves the
    /// set unchanged.
    /// </summary>
    public PbxWizWindow WithDay(int day, bool on)
    {
        // Copying into a new SortedSet leaves the original window's set untouched, and days
        // iterate in ascending order.
        var days = new SortedSet<int>(Days);   // 排序集合 = 图里"周几排布"稳定
        if (on) days.Add(day); else days.Remove(day);
        return this with { Days = days };
    }
}

/// <summary>"营业时间"的草稿 — 24/7 开关 + 营业窗口 + 非营业时段处理</summary>
public sealed record PbxWizHoursDraft(bool AlwaysOpen, IReadOnlyList<PbxWizWindow> Windows, PbxWizOff OffHours)
{
    /// <summary>
    /// Standard is a property that builds a new window on each access, so every default draft gets
    /// its own day set.
    /// </summary>
    public static PbxWizHoursDraft Default => new(false, [PbxWizWindow.Standard], PbxWizOff.Voicemail);
}
