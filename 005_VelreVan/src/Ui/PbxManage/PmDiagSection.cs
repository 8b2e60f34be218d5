using System.Text.Json;
using System.Windows;
using VelreVan.Api;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Diag's whole body — home list, chain, server, audit. Owns its loading so
/// the wait is named.
/// </summary>
internal sealed class PmDiagSection
{
    private readonly VelreVan.Ui.SelfServe.PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmDiagHost _host;

    /// <summary>
    /// Holds the keys "run", "server" and "audit" while those calls are in flight. The same set
    /// instance goes into the state, so the panes read it live.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    private readonly DiagScreenPane _list;
    private readonly DiagChainScreenPane _chain;
    private readonly DiagServerScreenPane _server;
    private readonly DiagAuditScreenPane _audit;
    private PmDiagState _s;
    private PmDeskPage? _page;
    private UIElement? _shown;
    /// <summary>
    /// Every async load captures this before its first await and drops its result if Page or Wipe
    /// bumped it meanwhile, so a load from an earlier visit never writes into a later one.
    /// </summary>
    private int _gen;

    public PmDiagSection(
        VelreVan.Ui.SelfServe.PbxHub hub,
        Func<PhoneSsContext?> ctx,
        Func<PbxOverview?> overview,
        PmDiagHost host)
    {
        _hub = hub; _ctx = ctx; _overview = overview; _host = host;
        _s = new PmDiagState(default, null, null, null, Array.Empty<PbxStaffOp>(),
            null, PmDiagCard.None, null, null, default, default, null, false,
            null, null, false, null, _busy, DateTimeOffset.UtcNow);
        var actions = new PmDiagActions(
            Show,
            () => _ = RunAsync(),
            f => Fix(f),
            host.Open,
            () => host.Open(new PbxOpen(PbxTarget.RouteCheck)),
            host.ThisPhone,
            () => host.OpenAdmin("/telephony"),
            g => { _s = _s with { AuditGroup = g }; Render(); },
            () => _ = AuditAsync(more: _s.Audit != null),
            () => _ = ServerAsync(),
            host.Why,
            () => _ = LoadAsync(),
            () => PbxDiag.SupportLines(_s.Run));
        _list = new DiagScreenPane(actions, () =>
        {
            var shell = hub.Shell;
            // Without a shell there is nothing to report to, so an empty Border holds the slot.
            return shell == null
                ? new System.Windows.Controls.Border()
                : new SupportButton(shell, "pbx-manage-diag", actions.SupportLines, showContents: false);
        });
        _chain = new DiagChainScreenPane(actions);
        _server = new DiagServerScreenPane(actions);
        _audit = new DiagAuditScreenPane(actions);
    }

    /// <summary>Diag's page; <paramref name="target"/> picks the card shown.</summary>
    public PmDeskPage Page(PbxTarget target = PbxTarget.Diag)
    {
        // This is bumped before anything else, so loads still running from the last visit see a
        // stale generation and return.
        _gen++;
        _busy.Clear();
        // The chain reads the latest full run, re-rendered — no fetch on entry.
        _s = _s with
        {
            Card = target == PbxTarget.DiagServer ? PmDiagCard.Server : PmDiagCard.Chain,
            Run = Scope() is { } sc ? PbxDiag.LastRun(sc) : null,
            RunError = null,
            ServerStatus = null, ServerStats = null, Logs = null, ServerFailed = false,
            Audit = null, AuditNext = null, AuditFailed = false, AuditGroup = null
        };
        // Cleared so the first Render always pushes a card, even if the element is the same one
        // shown last visit.
        _shown = null;
        _page = new PmDeskPage(SsText.T("pmDiagTitle"), _list.Root);
        Render();
        // Expanding a card needs the elements — the same card, once they
        // exist. The chain and the other cards each decide their own fetch.
        _ = LoadAsync(() =>
        {
            if (target == PbxTarget.DiagServer) _ = ServerAsync();
            else if (target == PbxTarget.DiagChain && _s.S("diag.selftest").IsEnabled) _ = RunAsync();
        });
        return _page;
    }

    public void OnBack(PmDeskPage page)
    {
        // A back from an older page must not wipe the newer visit.
        if (ReferenceEquals(page, _page)) Wipe();
    }

    /// <summary>Back to the list, nothing carried, nothing in flight.</summary>
    public void Wipe()
    {
        _gen++;
        _busy.Clear();
        // Trunks, Ops and Health are kept, so the next entry skips the Loading state because
        // Trunks is still set.
        _s = _s with { Card = PmDiagCard.None, Audit = null, AuditNext = null, Logs = null };
    }

    private PbxManageApi Api => _hub.Host.PbxManage;

    /// <summary>Null until the hub has its location.</summary>
    private PbxScope? Scope()
    {
        var loc = _hub.LocationId;
        return loc == null ? null : PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub);
    }

    /// <summary>
    /// The trunks and the operators, together with the device health. Health
    /// is best-effort: an older pbxvm has no such route, and that is one
    /// missing row in a list, not every card gone.
    /// </summary>
    private async Task LoadAsync(Action? then = null)
    {
        if (Scope() is not { } scope) return;
        var g = _gen;
        // Loading shows only when there is nothing yet. A reload keeps the old rows visible until
        // it settles.
        if (_s.Trunks == null) Set(_s with { Load = PbxHubLoad.Loading });
        try
        {
            // Started before the status await so both requests run at once. Its result is awaited
            // only after status returns.
            var healthT = TryHealth(scope);
            var canon = await Api.StatusAsync(scope);
            var health = await healthT;
            if (g != _gen) return;
            _s = _s with { Load = PbxHubLoad.Ready, Trunks = PbxTrunkCanon.Parse(canon.Raw),
                Ops = PbxStaffModel.Operators(canon.Raw), Health = health };
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            if (g != _gen) return;
            var load = PbxHubModel.LoadOf(x);
            // On failure the trunks, operators and health are cleared together, so no card shows a
            // mix of old and new.
            _s = _s with { Load = load, Trunks = null, Ops = Array.Empty<PbxStaffOp>(), Health = null };
            Render();
            if (load == PbxHubLoad.Revoked) _host.Revoked();
            return;
        }
        Render();
        then?.Invoke();
    }

    private async Task<IReadOnlyList<PbxDeviceHealth>?> TryHealth(PbxScope scope)
    {
        try { return await PbxStaffApi.DeviceHealthAsync(Api, scope); }
        // A revoked key is a sign-in wall, not a missing row — let it reach Load.
        catch (PbxManageException ex) when (ex.Action == PbxErrorAction.CloseForm) { throw; }
        catch (Exception x) when (x is not OperationCanceledException) { return null; }
    }

    /// <summary>Chain's button; failure is Chain's line, not a wall.</summary>
    private async Task RunAsync()
    {
        if (Scope() is not { } scope) return;
        if (!_s.S("diag.selftest", "run").IsEnabled) return;
        var g = _gen;
        _busy.Add("run");
        Set(_s with { Card = PmDiagCard.Chain, RunError = null });
        try
        {
            var run = await PbxDiagApi.SelftestAsync(Api, scope);
            // This is saved before the generation check, so a run that finishes after the user
            // left is still what Page reads next time.
            if (run != null) PbxDiag.Remember(scope, run);   // readable next entry
            if (g != _gen) return;
            // A null result keeps the previous run on screen and shows the generic error line
            // beside it.
            _s = _s with { Run = run ?? _s.Run, RunError = run == null ? "pmErrGeneric" : null };
        }
        catch (PbxManageException ex)
        {
            if (g != _gen) return;
            _s = _s with { RunError = ex.Key };
            if (ex.Action == PbxErrorAction.CloseForm) _host.Revoked();
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            if (g != _gen) return;
            _s = _s with { RunError = "pmErrGeneric" };
        }
        finally { _busy.Remove("run"); }
        if (g == _gen) Render();
    }

    /// <summary>
    /// Server's two calls and the log read, together; a call that fails hands
    /// its slot back as unread, the others still show. The log read is
    /// best-effort for the same reason Health is: an older pbxvm has no
    /// <c>/diag/errors-hour</c>, and that is no tile, not no Server card.
    /// </summary>
    private async Task ServerAsync()
    {
        if (Scope() is not { } scope) return;
        // The busy key stops a second tap from starting a parallel set of the same three calls.
        if (!_s.S("diag.server").IsEnabled || _busy.Contains("server")) return;
        var g = _gen;
        _busy.Add("server");
        Set(_s with { ServerFailed = false });
        // All three requests start before any await, so they run concurrently.
        var statusT = Try(() => PbxDiagApi.VmStatusAsync(Api, scope));
        var statsT = Try(() => PbxDiagApi.VmStatsAsync(Api, scope));
        var logsT = TryLogs(scope);
        try
        {
            var status = await statusT;
            var stats = await statsT;
            var logs = await logsT;
            if (g != _gen) return;
            // The card fails only when both status and stats are missing. Missing logs alone just
            // drop the log tile.
            _s = _s with { ServerStatus = status, ServerStats = stats, Logs = logs,
                ServerFailed = status == null && stats == null, Now = DateTimeOffset.UtcNow };
        }
        catch (PbxManageException ex) when (ex.Action == PbxErrorAction.CloseForm)
        {
            if (g != _gen) return;
            _s = _s with { ServerFailed = true };
            _host.Revoked();
        }
        finally { _busy.Remove("server"); }
        if (g == _gen) Render();
    }

    /// <summary>A sign-in wall escapes; everything else is the card's own miss.</summary>
    private static async Task<JsonElement?> Try(
        Func<Task<JsonElement>> call)
    {
        try { return await call(); }
        catch (PbxManageException ex) when (ex.Action == PbxErrorAction.CloseForm) { throw; }
        catch (Exception x) when (x is not OperationCanceledException) { return null; }
    }

    /// <summary>The soft-failure path as <see cref="Try"/> — one value, no status.</summary>
    private async Task<IReadOnlyList<PbxDiagLogLine>?> TryLogs(PbxScope scope)
    {
        try { return await PbxDiagApi.ErrorsHourAsync(Api, scope, DateTimeOffset.UtcNow); }
        catch (PbxManageException ex) when (ex.Action == PbxErrorAction.CloseForm) { throw; }
        catch (Exception x) when (x is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// One page; <paramref name="more"/> appends past the visible page. The
    /// cursor and the appended rows settle together — a dup across a write
    /// boundary is let land, never skip one side of it.
    /// </summary>
    private async Task AuditAsync(bool more)
    {
        if (Scope() is not { } scope || _busy.Contains("audit")) return;
        // No cursor after a page means the end was reached, so there is nothing to append.
        if (more && _s.AuditNext == null) return;
        var g = _gen;
        _busy.Add("audit");
        Set(_s with { AuditFailed = false });
        try
        {
            var page = await PbxDiagApi.AuditAsync(Api, scope, more ? _s.AuditNext : null);
            if (g != _gen) return;
            // A null page keeps the rows and cursor already shown and only flags the failure.
            if (page == null) _s = _s with { AuditFailed = true };
            else
            {
                // Rows are concatenated, not deduplicated. For example, 50 visible plus 50 fetched
                // gives 100, even if one row appears in both pages.
                var rows = more && _s.Audit is { } at
                    ? [.. at, .. page.Rows]
                    : page.Rows;
                _s = _s with { Audit = rows, AuditNext = page.Next, Now = DateTimeOffset.UtcNow };
            }
        }
        catch (PbxManageException ex)
        {
            if (g != _gen) return;
            _s = _s with { AuditFailed = true };
            if (ex.Action == PbxErrorAction.CloseForm) _host.Revoked();
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            if (g != _gen) return;
            _s = _s with { AuditFailed = true };
        }
        finally { _busy.Remove("audit"); }
        if (g == _gen) Render();
    }

    private void Set(PmDiagState s) { _s = s; Render(); }

    /// <summary>A tile's entry: show the card, fetch what it shows.</summary>
    private void Show(PmDiagCard card)
    {
        _s = _s with { Card = card };
        Render();
        if (card == PmDiagCard.Server
            && _s.ServerStatus == null && _s.ServerStats == null && _s.S("diag.server").IsEnabled)
            _ = ServerAsync();
        if (card == PmDiagCard.AuditLog && _s.Audit == null) _ = AuditAsync(more: false);
    }

    /// <summary>A problem banner's own button — never a free choice.</summary>
    private void Fix(PbxDiagFix fix)
    {
        // Go picks the only allowed destination. A result this switch does not list does nothing.
        var go = PbxDiag.Go(fix, _s.S, PbxDiag.ProblemTrunkId(_s.TrunkRows));
        switch (go)
        {
            case PbxDiagGo.Open o:
                _host.Open(o.To);
                break;
            case PbxDiagGo.Server:
                Show(PmDiagCard.Server);
                break;
            case PbxDiagGo.Browser b:
                _host.OpenAdmin(b.Path);
                break;
            case PbxDiagGo.Why w:
                _host.Why(w.Key);
                break;
        }
    }

    /// <summary>Diag owns the top only while its own page is showing.</summary>
    private void Render()
    {
        // Context, overview and clock are re-read on every render, so panes never show stale
        // values.
        _s = _s with { Ctx = _ctx(), Overview = _overview(), Now = DateTimeOffset.UtcNow };
        _list.Render(_s);
        UIElement? card = null;
        // Until the trunks are Ready no card is built, and a null card hides any card shown.
        if (_s.Load == PbxHubLoad.Ready)
        {
            switch (_s.Card)
            {
                case PmDiagCard.Chain: _chain.Render(_s); card = _chain.Root; break;
                case PmDiagCard.Server: _server.Render(_s); card = _server.Root; break;
                case PmDiagCard.AuditLog: _audit.Render(_s); card = _audit.Root; break;
            }
        }
        // The card is left alone when it is already shown or another page is on top. _shown stays
        // unchanged in that case, so a later render while on top still pushes it.
        if (ReferenceEquals(card, _shown) || _host.Top()?.List != _list.Root) return;
        _shown = card;
        _host.ShowCard(card);
    }
}
