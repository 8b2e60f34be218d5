/*
 * Runs the phone-side state machine for one management web page session. Opening asks the injected
 * ports for a server session and moves through Opening to Ready, Failed or Ended. Once Ready, it
 * vets messages from the page bridge. Each start and each end advances an attempt counter, so a
 * create that finishes after a close or restart is dropped and its server session revoked.
 * Revocations are chained on one task so each waits for the one before. State changes and side
 * effects leave through events, and rejected bridge messages are tallied by reason code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using VelreVan.Api;

namespace VelreVan.Manage;

/// <summary>
/// Manage 网页会话的状态数据。
/// </summary>
public abstract record ManageWebState
{
    /// <summary>分配 session 与签发 token 期间，WebView 尚未加载。</summary>
    public sealed record Opening : ManageWebState;

    /// <summary>WebView 已加载 admin-web 的工作页。</summary>
    public sealed record Ready(
        ManageRequest Request,
        ManageLaunch Launch,
        HandoffBinding Binding,
        string SessionId) : ManageWebState;

    /// <summary>创建失败。WebView 异常退出属于 <see cref="Ended"/>。</summary>
    public sealed record Failed(string Code, bool Retryable) : ManageWebState;

    /// <summary>会话已结束。</summary>
    public sealed record Ended(ManageEndReason Reason) : ManageWebState;
}

/// <summary>网页会话副作用。</summary>
public abstract record ManageEffect
{
    /// <summary>页面当前使用的 locationId 发生变化。</summary>
    public sealed record ContextChanged(string LocationId) : ManageEffect;

    /// <summary>页面请求打开设备连接。</summary>
    public sealed record OpenDeviceConnect(string LocationId, string OperatorId) : ManageEffect;
}

/// <summary>Manage 网页会话依赖的 App/平台端口。</summary>
public interface IManageWebPorts
{
    /// <summary>WebView 运行时是否已安装且满足策略要求。</summary>
    bool WebViewReady();

    /// <summary>创建服务端会话。</summary>
    Task<(PhoneWebSession? Session, PhoneSsFailure? Failure)> CreateAsync(
        ManagePage page,
        string locationId,
        HandoffBinding binding,
        string idempotencyKey);

    /// <summary>释放服务端会话。</summary>
    Task<bool> RevokeAsync(string sessionId);

    /// <summary>
    /// 会话打开与关闭时通知调用方；默认无操作。
    /// </summary>
    void Opened(string sessionId) { }
    /// <summary>
    /// Both default to doing nothing. Closed fires for every revoke, including sessions that never
    /// reached Ready (late creates, forbidden routes), so Closed can arrive without a matching
    /// Opened.
    /// </summary>
    void Closed(string sessionId) { }
}

/// <summary>
/// Manage 网页会话。
///
/// 一个会话只绑定一个 locationId；所有异步结果都带会话代次。
/// 此状态机不持有 token、WebView 实例或原始页面路径。
/// </summary>
public sealed class ManageWebSession
{
    private IManageWebPorts _ports;

    // 唯一的稳定业务码。
    public const string WebViewOutdated = "webview_outdated";

    /// <summary>phone 侧主动结束 session 的软超时，毫秒。</summary>
    public const long SessionTtlMs = 29 * 60 * 1000;

    private readonly Func<string> _newKey;
    private readonly Func<HandoffBinding> _newBinding;
    private readonly Func<long> _now;
    private ManageRequest? _request;

    // 尝试号：每次开始创建与每次结束都会前进。
    private int _attempt;
    /// <summary>
    /// Clock value taken when Ready was published; OnResumed measures the TTL from here.
    /// </summary>
    private long _readyAt;
    /// <summary>
    /// Baseline for OnEnvironment: the first report only sets it, and later reports are compared
    /// against the last seen location.
    /// </summary>
    private bool _envSeen;
    private string? _envLocation;

    public ManageWebSession(
        IManageWebPorts ports,
        Func<string>? newKey = null,
        Func<HandoffBinding>? newBinding = null,
        Func<long>? now = null)
    {
        _ports = ports;
        // A fresh key is drawn on every start, so a retry is a new create rather than a replay of
        // the previous one.
        _newKey = newKey ?? (() => Guid.NewGuid().ToString());
        _newBinding = newBinding ?? HandoffBinding.Generate;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        State = new ManageWebState.Opening();
        Revoking = Task.CompletedTask;
        // Ordinal comparison counts reason codes by exact string.
        Rejected = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    public ManageWebState State { get; private set; }

    /// <summary>每次产生新 ManageWebState 时触发。</summary>
    public event Action<ManageWebState>? StateChanged;

    /// <summary>向调用方发出副作用。</summary>
    public event Action<ManageEffect>? Effect;

    /// <summary>最近一次 revoke 请求的任务（后者等前者完成）；初始为已完成任务。</summary>
    public Task Revoking { get; private set; }

    /// <summary>按原因码计数的拒绝统计。原始消息/token 绝不进入。</summary>
    public Dictionary<string, int> Rejected { get; }

    /// <summary>用户点击工作区菜单动作；发起 create。</summary>
    public Task OpenAsync(ManageRequest req)
    {
        // Stored before starting so RetryAsync can replay this request even if this attempt fails.
        _request = req;
        return StartAsync(req);
    }

    /// <summary>在 Failed 或 Ended 状态下以最近一次请求重试。</summary>
    public Task RetryAsync()
    {
        var req = _request;
        // From Opening or Ready this is a no-op, so a retry never overlaps a live or pending
        // session.
        if (req == null || State is not (ManageWebState.Failed or ManageWebState.Ended)) return Task.CompletedTask;
        return StartAsync(req);
    }

    private async Task StartAsync(ManageRequest req)
    {
        // Captures this attempt's generation. Example: attempt 3 is awaiting create, the user
        // closes (counter becomes 4), then create returns; 3 != 4, so the new session is revoked
        // and no state is published.
        var attempt = ++_attempt;
        Set(new ManageWebState.Opening());

        // WebView 运行时不可用时在 create 前失败。
        if (!_ports.WebViewReady())
        {
            // Marked non-retryable: retrying cannot succeed until the runtime itself changes.
            Set(new ManageWebState.Failed(WebViewOutdated, false));
            return;
        }

        var binding = _newBinding();
        var key = _newKey();
        (PhoneWebSession? session, PhoneSsFailure? failure) result;
        try
        {
            // Any exception from the port is folded into the Offline failure, so StartAsync itself
            // does not throw from create.
            result = await _ports.CreateAsync(req.Page, req.LocationId, binding, key);
        }
        catch (Exception)
        {
            // 平台端口（WebView/网络）抛出的未预期异常。
            result = (null, PhoneSsFailure.Offline);
        }

        // A stale result may still carry a created server session, so it is revoked instead of
        // being leaked.
        if (attempt != _attempt || State is not ManageWebState.Opening)
        {
            // create 期间会话已结束或重新开始；服务端 session 已创建时也要撤销。
            if (result.session != null) RevokeLater(result.session.SessionId);
            return;
        }

        var s = result.session;
        if (s == null)
        {
            // A result with neither session nor failure is treated as Offline.
            var f = result.failure ?? PhoneSsFailure.Offline;
            Set(new ManageWebState.Failed(f.Code, f.Retryable));
            return;
        }

        // 工作入口无法确定时回滚 session。
        var launch = ManageWebPolicy.Launch(s.LaunchUrl, s.AdminWebBase, req.Page, req.Section);
        // A null launch means the policy refused the returned URL or page. The server session
        // already exists, so it is revoked, and the failure is final.
        if (launch == null)
        {
            RevokeLater(s.SessionId);
            Set(new ManageWebState.Failed("route_forbidden", false));
            return;
        }

        // Ports learn the session id before the Ready state is broadcast.
        _ports.Opened(s.SessionId);
        _readyAt = _now();
        Set(new ManageWebState.Ready(req, launch, binding, s.SessionId));
    }

    /// <summary>处理 WebView 桥收到的消息，返回裁决。</summary>
    public ManageVerdict OnBridgeMessage(string raw, string sourceOrigin, bool isMainFrame)
    {
        // Messages outside Ready are rejected and counted under "not_open" without consulting the
        // policy.
        if (State is not ManageWebState.Ready ready)
        {
            var v = new ManageVerdict.Reject("not_open");
            Count(v);
            return v;
        }

        // The policy is given the expected origin, the binding nonce and the session's location to
        // compare the message against.
        var verdict = ManageWebPolicy.Admit(
            raw, sourceOrigin, isMainFrame,
            ready.Launch.Origin, ready.Binding.Nonce, ready.Request.LocationId);

        if (verdict is ManageVerdict.Reject r) Count(r);
        else if (verdict is ManageVerdict.Accept { Command: ManageBridgeCommand })
        {
            // Close ends and revokes the session. StepSaved and OpenDeviceConnect only raise
            // effects. Other accepted commands are returned without action.
            switch (((ManageVerdict.Accept)verdict).Command)
            {
                case ManageBridgeCommand.Close c:
                    End(CloseReason(c.Reason));
                    break;
                case ManageBridgeCommand.StepSaved s:
                    Effect?.Invoke(new ManageEffect.ContextChanged(s.LocationId));
                    break;
                case ManageBridgeCommand.OpenDeviceConnect d:
                    Effect?.Invoke(new ManageEffect.OpenDeviceConnect(d.LocationId, d.OperatorId));
                    break;
            }
        }
        // After a Close command the caller still receives the Accept verdict, while State is
        // already Ended.
        return verdict;
    }

    /// <summary>页面加载失败时结束已打开的会话。</summary>
    public void OnPageLoadFailed()
    {
        if (State is ManageWebState.Ready) End(ManageEndReason.LoadFailed);
    }

    /// <summary>渲染进程结束时结束打开中或已打开的会话。</summary>
    public void OnRendererGone()
    {
        // Ending while Opening advances the attempt, so the pending create revokes whatever
        // session it gets back.
        if (State is ManageWebState.Ready or ManageWebState.Opening) End(ManageEndReason.RendererGone);
    }

    /// <summary>账号变化或当前门店变为其他门店时结束会话。</summary>
    public void OnEnvironment(string? currentLocationId, bool sameAccount)
    {
        var req = _request;
        // Ignored before any OpenAsync and after the session has ended.
        if (req == null || State is ManageWebState.Ended) return;
        if (!sameAccount) { End(ManageEndReason.AccountChanged); return; }
        // 首次上报只记录监视起点，不当作"改变"。
        if (!_envSeen) { _envSeen = true; _envLocation = currentLocationId; return; }
        // With request location "A": reports A (baseline) then B end the session; reports A, null,
        // A do not. A null report only moves the baseline.
        if (currentLocationId == _envLocation) return;
        _envLocation = currentLocationId;
        if (currentLocationId is not null && currentLocationId != req.LocationId)
            End(ManageEndReason.LocationChanged);
    }

    /// <summary>
    /// Defaults to User when no reason is given.
    /// </summary>
    public void Close(ManageEndReason reason = ManageEndReason.User)
        => End(reason);

    /// <summary>切后台再回来时由平台调用：超过 <see cref="SessionTtlMs"/> 则软结束。</summary>
    public void OnResumed()
    {
        // Example: Ready at 0 and resumed at 1,740,000 ms (exactly 29 minutes) gives an elapsed
        // time equal to the TTL, so the session expires.
        if (State is ManageWebState.Ready && _now() - _readyAt >= SessionTtlMs)
            End(ManageEndReason.Expired);
    }

    /// <summary>原因码限定在 {done, user, expired, revoked} 中被接受，其余归入中性
    /// <see cref="ManageEndReason.User"/>，绝不暴露原始消息载荷。</summary>
    public static ManageEndReason CloseReason(string? reason) => reason switch
    {
        "done" => ManageEndReason.Done,
        "expired" => ManageEndReason.Expired,
        "revoked" => ManageEndReason.Revoked,
        _ => ManageEndReason.User,
    };

    // ── 内部 ──

    private void End(ManageEndReason reason)
    {
        // 前进代次，使进行中的创建失效；已结束时保留原状态。
        _attempt++;
        var prev = State;
        // The counter still advances when already Ended, but the state and its reason are kept.
        if (prev is ManageWebState.Ended) return;
        Set(new ManageWebState.Ended(reason));
        // Only a Ready state holds a known server session here; a session from a pending create is
        // revoked by StartAsync when it returns.
        if (prev is ManageWebState.Ready ready)
        {
            RevokeLater(ready.SessionId);
            // 界面上下文恢复为会话的原始位置。
            Effect?.Invoke(new ManageEffect.ContextChanged(ready.Request.LocationId));
        }
    }

    private void RevokeLater(string sessionId)
    {
        _ports.Closed(sessionId);

        var prev = Revoking;
        // Each revoke awaits the previous task. Failures are swallowed so the chain never faults,
        // and later revokes still run. Revoking always points at the newest tail.
        Revoking = Task.Run(async () =>
        {
            await prev.ConfigureAwait(false);
            try { await _ports.RevokeAsync(sessionId).ConfigureAwait(false); }
            catch (Exception) { /* 忽略撤销失败。*/ }
        });
    }

    /// <summary>发布一次状态变化；无人订阅时静默丢弃。</summary>
    private void Set(ManageWebState next)
    {
        // State is assigned before the event fires, so handlers that read State see the new value.
        State = next;
        StateChanged?.Invoke(next);
    }

    /// <summary>按拒绝原因码计数。</summary>
    private void Count(ManageVerdict.Reject r)
    {
        // GetValueOrDefault yields 0 for an unseen code, so the first rejection stores 1.
        Rejected[r.Reason] = Rejected.GetValueOrDefault(r.Reason) + 1;
    }
}
