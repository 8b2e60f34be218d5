/*
 * Loads the PBX feature rules for the current location, renders the rule list and the selected
 * card's editor pane, and writes edits back. Page starts a load, and LoadAsync reads the status
 * plus five rule families in parallel (and the people list for writers). It merges them into one
 * PbxRulesData record carrying the highest revision seen, then renders the list and the card. The
 * panes call back through shared action objects, and SaveAsync posts each body with the current
 * revision, then reloads. A generation counter drops the results of any load overtaken by a later
 * load or a Wipe, and a CloseForm error revokes the whole section.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using VelreVan.Api;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>The feature rules section of the management desk: a
/// two-pane browser over the seven rule kinds. The hub keeps the reads ONLY;
/// writes run through this class, which passes the revision it last saw.</summary>
internal sealed class PmRulesSection
{
    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext?> _ctx;
    private readonly Func<PbxOverview?> _overview;
    private readonly PmRulesHost _host;
    private readonly RulesScreenPane _list;
    private readonly RuleTranslateScreenPane _translate;
    private readonly RuleIntercomScreenPane _intercom;
    private readonly RuleRecordingScreenPane _recording;
    private readonly RulePresenceScreenPane _presence;
    private readonly RuleConnectionScreenPane _connection;
    private readonly RuleSecurityScreenPane _security;
    private readonly RuleHoursScreenPane _hours;
    private PbxRulesData _data = new PbxRulesData(null, false, null, null, false, null, false, null, null, null, null, false, null, null);
    private PbxHubLoad _load;
    private JsonElement? _canon;
    private PbxRuleCard? _selected;
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Bumped by every load and by Wipe; a load whose captured value no longer matches discards its
    /// results.
    /// </summary>
    private int _gen;

    public PmRulesSection(PbxHub hub, Func<PhoneSsContext?> ctx, Func<PbxOverview?> overview, PmRulesHost host)
    {
        _hub = hub;
        _ctx = ctx;
        _overview = overview;
        _host = host;
        _list = new RulesScreenPane(new PmRulesListActions(
            card => Select(card), host.Why, () => _ = LoadAsync()));
        // One action set is shared by all seven card panes; save and reload tasks are discarded,
        // so their outcome surfaces only through re-rendering.
        var actions = new PmRuleActions(host.Why,
            () => host.OpenAdmin("/telephony"),
            sub => OpenPerson(sub),
            (card, bodies) => _ = SaveAsync(card, bodies),
            key => LocalError(key));
        _translate = new RuleTranslateScreenPane(actions);
        _intercom = new RuleIntercomScreenPane(actions);
        _recording = new RuleRecordingScreenPane(actions);
        _presence = new RulePresenceScreenPane(actions);
        _connection = new RuleConnectionScreenPane(actions);
        _security = new RuleSecurityScreenPane(actions);
        var store = new PmSetupStore(hub, ctx, overview);
        // The hours pane's store can report revocation too, which ends in the same Revoke as a
        // CloseForm error from a load or save.
        store.Revoked += Revoke;
        _hours = new RuleHoursScreenPane(actions, store, host.Toast);
    }

    /// <summary>The desk page. Cards open in the shell's shared overlay
    /// (right pane on wide, overlay on narrow) — the list owns the page surface.</summary>
    public PmDeskPage Page(PbxRuleCard? card = null)
    {
        _selected = card;
        _error = null;
        RenderList();
        var page = new PmDeskPage(SsText.T("pmRulesTitle"), _list.Root);
        // The list renders first from whatever data is held, possibly empty, and refreshes when
        // this load completes.
        _ = LoadAsync();
        return page;
    }

    /// <summary>Session end: the loaded data, the canonical snapshot and the
    /// hours pane's state go.</summary>
    public void Wipe()
    {
        // Any load still in flight now sees a different generation and drops its results.
        _gen++;
        _data = new PbxRulesData(null, false, null, null, false, null, false, null, null, null, null, false, null, null);
        _canon = null;
        _hours.Wipe();
    }

    private PbxManageApi Api => _hub.Host.PbxManage;

    private PbxScope? Scope()
    {
        var loc = _hub.LocationId;
        return loc is null ? null : PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub);
    }

    // ---------- reads (total empty state + per-family failures) ----------

    private async Task LoadAsync(bool keepDraft = false)
    {
        // With no location selected, nothing is fetched and the current state stays as it is.
        if (Scope() is not { } scope)
        {
            return;
        }
        var gen = ++_gen;
        bool admin = _ctx()?.Has(PhoneSsCapability.Write) == true;
        var canonT = Try(() => Api.StatusAsync(scope));
        var trT = Try(() => PbxRulesApi.CallTranslateAsync(Api, scope));
        var recT = Try(() => PbxRulesApi.RecordButtonAsync(Api, scope));
        var prT = Try(() => PbxRulesApi.PresencePolicyAsync(Api, scope));
        var aaT = Try(() => PbxRulesApi.AaWatchAsync(Api, scope));
        var conT = Try(() => PbxRulesApi.ConnectionPolicyAsync(Api, scope));
        // The people list is fetched only for users with Write capability; otherwise an
        // already-completed null pair keeps the WhenAll call uniform.
        var pplT = admin ? Try(() => Api.PeopleAsync(scope)) : Task.FromResult(((IReadOnlyList<PbxPerson>?)null, (Exception?)null));
        await Task.WhenAll(canonT, trT, recT, prT, aaT, conT, pplT);
        // Example: if two loads start, they take generations 1 and 2; when the first finishes
        // later, it sees 2 and returns without touching state.
        if (gen != _gen)
        {
            return;
        }
        // The people result is left out, so its failure can neither revoke the section nor make it
        // unavailable.
        Exception?[] all = { canonT.Result.Item2, trT.Result.Item2, recT.Result.Item2,
            prT.Result.Item2, aaT.Result.Item2, conT.Result.Item2 };
        if (all.Any(e => e is PbxManageException { Action: PbxErrorAction.CloseForm }))
        {
            Revoke();
            return;
        }
        // Only when all six reads fail is the section unavailable; a single success yields Ready
        // with per-family failure flags.
        if (all.All(e => e is not null))
        {
            _load = PbxHubLoad.Unavailable;
            RenderList();
            _host.ShowCard(null);
            return;
        }
        _canon = canonT.Result.Item1?.Raw;
        // The section revision is the highest among status and four rule reads; the connection
        // read is not included, null entries are skipped, and all-null gives null.
        var revs = new[] { canonT.Result.Item1?.Rev, trT.Result.Item1?.Rev, recT.Result.Item1?.Rev,
            prT.Result.Item1?.Rev, aaT.Result.Item1?.Rev };
        // Recording, security and operators are derived from the status snapshot, so one flag
        // (status failed) marks all three.
        _data = new PbxRulesData(
            trT.Result.Item1, trT.Result.Item2 is not null,
            canonT.Result.Item1 is { } c ? PbxRulesModel.Recording(c.Raw) : null,
            recT.Result.Item1, recT.Result.Item2 is not null,
            prT.Result.Item1, prT.Result.Item2 is not null,
            aaT.Result.Item1,
            conT.Result.Item1,
            canonT.Result.Item1 is { } cn ? PbxRulesModel.Security(cn.Raw) : null,
            canonT.Result.Item1 is { } co ? PbxRulesModel.Operators(co.Raw) : null,
            canonT.Result.Item1 is null,
            pplT.Result.Item1,
            revs.Max());
        _load = PbxHubLoad.Ready;
        RenderList();
        RenderCard(keepDraft);
    }

    /// <summary>
    /// Turning an exception into a value keeps one failed read from faulting WhenAll; cancellation
    /// still propagates.
    /// </summary>
    private static async Task<(T?, Exception?)> Try<T>(Func<Task<T>> f) where T : class
    {
        try
        {
            return (await f(), null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return (null, e);
        }
    }

    // ---------- render ----------

    private void RenderList() =>
        _list.Render(new PmRulesListView(_load, _ctx(), _overview(), _data, _selected));

    private void Select(PbxRuleCard card)
    {
        _selected = card;
        _error = null;                           // no draft survives switching cards
        RenderList();
        RenderCard(false);
    }

    private void RenderCard(bool keepDraft)
    {
        // No card is shown until a load has reached Ready, even if a card is selected.
        if (_selected is not { } card || _load != PbxHubLoad.Ready)
        {
            _host.ShowCard(null);
            return;
        }
        var view = new PmRuleView(_ctx(), _overview(), _data, _busy, _error, keepDraft);
        switch (card)
        {
            case PbxRuleCard.Translate:
                _translate.Render(view);
                _host.ShowCard(_translate.Root);
                break;
            case PbxRuleCard.Intercom:
                _intercom.Render(view);
                _host.ShowCard(_intercom.Root);
                break;
            case PbxRuleCard.Recording:
                _recording.Render(view);
                _host.ShowCard(_recording.Root);
                break;
            case PbxRuleCard.Presence:
                _presence.Render(view);
                _host.ShowCard(_presence.Root);
                break;
            case PbxRuleCard.Connection:
                _connection.Render(view);
                _host.ShowCard(_connection.Root);
                break;
            case PbxRuleCard.Security:
                _security.Render(view);
                _host.ShowCard(_security.Root);
                break;
            // Hours, and any card value not matched above, fall through to the hours pane.
            default:
                _hours.Render(view);
                _host.ShowCard(_hours.Root);
                break;
        }
    }

    /// <summary>
    /// A pane-side validation failure: the error key is shown and the draft is kept, with no server
    /// call.
    /// </summary>
    private void LocalError(string key)
    {
        _error = key;
        RenderCard(true);
    }

    private void OpenPerson(string sub)
    {
        // Without a canonical snapshot, the staff view opens with a null operator.
        var op = _canon is { } c ? PbxRulesModel.OperatorOfPerson(c, sub) : null;
        _host.Open(new PbxOpen(PbxTarget.Staff, op));
    }

    // ---------- explicit save (un-deferred envelope) ----------

    private async Task SaveAsync(PbxRuleCard card, IReadOnlyList<(string Path, JsonObject Body)> bodies)
    {
        // The busy flag makes a second save during a running one a no-op.
        if (_busy || Scope() is not { } scope)
        {
            return;
        }
        // Nothing changed: the saved toast shows without a server call or reload.
        if (bodies.Count == 0)
        {
            _error = null;
            _host.Toast(SsText.T("pmSaved"));
            return;
        }
        _busy = true;
        _error = null;
        RenderCard(true);
        bool keep = false;
        try
        {
            foreach (var (path, body) in bodies)
            {
                // Each body is sent with the current revision, and a response revision raises it
                // only if higher. Example: at Rev 7, a reply of 8 makes the next body go with 8,
                // while a reply of 6 is ignored.
                if (PbxRulesModel.RevOf(await PbxRulesApi.SaveRuleAsync(Api, path, scope, body, _data.Rev)) is { } r
                    && (_data.Rev is null || r > _data.Rev))
                {
                    _data = _data with { Rev = r };
                }
            }
            _host.Toast(SsText.T("pmSaved"));
        }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm)
        {
            // On revocation there is no reload; the section is torn down instead.
            _busy = false;
            Revoke();
            return;
        }
        catch (PbxManageException e)
        {
            // Bodies written before the failing one stay saved; keep makes the reload preserve the
            // user's draft beside the error.
            _error = PbxRulesModel.FailureKey(e);
            keep = true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = "pmErrGeneric";
            keep = true;
        }
        // The reload also runs after success, with keep false, so the panes show the server's
        // state.
        _busy = false;
        await LoadAsync(keep);
    }

    private void Revoke()
    {
        _load = PbxHubLoad.Revoked;
        _data = new PbxRulesData(null, false, null, null, false, null, false, null, null, null, null, false, null, null);
        _canon = null;
        RenderList();
        _host.ShowCard(null);
        _host.Revoked();
    }
}
