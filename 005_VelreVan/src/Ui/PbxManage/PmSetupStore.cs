namespace VelreVan.Ui.PbxManage;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelreVan.Api;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;

/// <summary>
/// The setup wizard's model: the two resources that power it
/// (<c>/pbx/wizard/setup</c> and <c>/pbx/wizard/steps</c>), the
/// raw route canon the inbound step writes through, and every
/// save verb.
/// </summary>
/// <remarks>
/// Every mutation keys its busy flag so a double-submit is
/// refused, never queued.
/// </remarks>
internal sealed class PmSetupStore
{
    readonly PbxHub _hub;
    readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    readonly Func<PbxOverview> _overview;
    readonly Func<PhoneSsContext> _ctx;
    int _gen;

    /// <summary>Form keys the busy set shares.</summary>
    public const string KeyPatch = "patch", KeyOwner = "owner", KeyInbound = "inbound", KeyHours = "hours", KeyVoicemail = "voicemail";

    public PmSetupStore(PbxHub hub, Func<PhoneSsContext> ctx, Func<PbxOverview> overview)
    {
        _hub = hub;
        _ctx = ctx;
        _overview = overview;
    }

    /// <summary>The current session context.</summary>
    public PhoneSsContext Ctx => _ctx();

    /// <summary>The PBX overview.</summary>
    public PbxOverview Overview => _overview();

    /// <summary>Current load state.</summary>
    public PbxHubLoad Load { get; private set; }

    /// <summary><c>/pbx/wizard/setup</c>.</summary>
    public PbxWizSetup? Setup { get; private set; }

    /// <summary><c>/pbx/wizard/steps</c>.</summary>
    public PbxWizSteps? Steps { get; private set; }

    /// <summary>Raw route canon; the inbound save writes through it.</summary>
    public PbxRouteCanon? Canon { get; private set; }

    /// <summary>The owner extension the last create returned.</summary>
    public string? OwnerExtension { get; private set; }

    /// <summary>Bumps when a card's draft must be rebuilt from fresh
    /// data (conflict refresh, revocation).</summary>
    public int FormEpoch { get; private set; }

    /// <summary>True when <paramref name="key"/> has a round in flight.</summary>
    public bool IsBusy(string key) => _busy.Contains(key);

    /// <summary>
    /// True when the caller owns the account; falls back to the
    /// session's capabilities until the steps are loaded.
    /// </summary>
    public bool IsOwner => Steps?.IsOwner ?? (Ctx != null && PbxCaps.From(Ctx).Order);

    /// <summary>Raised when the store's state changes.</summary>
    public event Action? Changed;

    /// <summary>Inline message keys (saved, errors, ...).</summary>
    public event Action<string>? Message;

    /// <summary>
    /// Access was revoked (sign-in needed). The screen throws its
    /// drafts away and rebuilds from
    /// <see cref="Load"/>/<see cref="FormEpoch"/>.
    /// </summary>
    public event Action? Revoked;

    /// <summary>The host's PBX management API.</summary>
    PbxManageApi Api => _hub.Host.PbxManage;

    /// <summary>The workspace's scope.</summary>
    PbxScope? Scope()
    {
        string? l = _hub?.LocationId;
        return l == null ? null : PbxHubModel.Scope(_hub.OwnerId, l, _hub.Host.Sub);
    }

    /// <summary>
    /// Seeds the store with preloaded resources for the first paint.
    /// </summary>
    internal void Seed(PbxWizSetup setup, PbxWizSteps? steps, PbxRouteCanon canon)
    {
        Setup = setup;
        Steps = steps;
        Canon = canon;
        Load = PbxHubLoad.Ready;
        Changed?.Invoke();
    }

    /// <summary>The live state of a step card (its gate, re-read every
    /// paint, then the busy lock on top).</summary>
    public PbxElementState State(PbxWizStep step, string? busyKey = null)
    {
        PbxElementState state = PbxWizard.StepState(step, PbxHubModel.State(step.Right, Ctx, Overview), Steps);
        // The busy lock only overrides an enabled state, so a card already gated off keeps its own
        // reason.
        return state.IsEnabled && busyKey != null && _busy.Contains(busyKey)
            ? PbxElementState.Off("pmWhyBusy")
            : state;
    }

    /// <summary>The live admission of <paramref name="right"/>.</summary>
    public PbxElementState StateOf(string right) => PbxHubModel.State(right, Ctx, Overview);

    /// <summary>Drops the resources and returns to loading.</summary>
    public void Wipe()
    {
        // Bumping the generation discards every in-flight result. Changed is not raised here.
        _gen++;
        Setup = null;
        Steps = null;
        Canon = null;
        OwnerExtension = null;
        Load = PbxHubLoad.Loading;
    }

    /// <summary>(Re)loads both wizard resources.</summary>
    public async Task ReloadAsync()
    {
        PbxScope? scope = Scope();
        if (scope == null)
        {
            return;
        }
        // Starting a full reload bumps the generation, so any older reload, poll or mutating round
        // that finishes afterwards drops its result instead of overwriting this one.
        int gen = ++_gen;
        try
        {
            Task<PbxWizSetup> s = PbxWizardApi.WizardSetupAsync(Api, scope);
            Task<PbxWizSteps> st = PbxWizardApi.WizardStepsAsync(Api, scope);
            // Both resources are fetched concurrently, and neither is applied unless both succeed,
            // so Setup and Steps always come from the same round.
            await Task.WhenAll(s, st);
            if (gen != _gen)
            {
                return;
            }
            Setup = s.Result;
            Steps = st.Result;
            Load = PbxHubLoad.Ready;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen != _gen)
            {
                return;
            }
            Fail(e, wholeScreen: true);
            Changed?.Invoke();
            return;
        }

        // The canon is fetched after the wizard is already Ready. A failure here, other than a
        // sign-in loss, only clears Canon, which makes SaveInboundAsync return false until a later
        // reload succeeds.
        try
        {
            PbxCanon status = await Api.StatusAsync(scope);
            if (gen != _gen)
            {
                return;
            }
            Canon = PbxRouteCanon.Parse(status.Raw);
        }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm)
        {
            if (gen == _gen) Revoke();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen == _gen)
            {
                Canon = null;
            }
        }
        if (gen == _gen)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Re-reads only the wizard setup (progress poll): the cards'
    /// forms are untouched.
    /// </summary>
    public async Task ReloadProgressAsync()
    {
        PbxScope? scope = Scope();
        if (scope == null)
        {
            return;
        }
        // The poll reads the generation without bumping it. A full reload or wipe started
        // meanwhile supersedes it, but a poll never cancels one.
        int gen = _gen;
        try
        {
            PbxWizSetup s = await PbxWizardApi.WizardSetupAsync(Api, scope);
            if (gen != _gen)
            {
                return;
            }
            Setup = s;
            Changed?.Invoke();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed poll keeps the last setup.
        }
    }

    /// <summary>
    /// Bounded advance (<c>latest_step</c> only, never backward).
    /// True without a round when the step and refs are already there.
    /// </summary>
    public async Task<bool> AdvanceAsync(PbxWizStep target, IReadOnlyDictionary<string, string>? refs = null)
    {
        PbxWizSetup? setup = Setup;
        PbxScope? scope = Scope();
        // Later keeps the wizard from moving backward. If Setup is null, the target is used here,
        // but the method still returns false below.
        PbxWizStep step = setup is null ? target : PbxWizard.Later(setup.Step, target);
        if (setup is null || scope is null)
        {
            return false;
        }
        // With null refs, the null-conditional yields null, which is not false, so only the step
        // is compared. Example: step equal and refs null means true with no request.
        if (step == setup.Step
            && refs?.All(r => setup.DraftRefs.TryGetValue(r.Key, out string? v) && v == r.Value) != false)
        {
            return true; // already there; nothing to refresh
        }
        return await RunAsync(KeyPatch, async () =>
        {
            System.Text.Json.JsonElement body = await PbxWizardApi.WizardAdvanceAsync(
                Api, scope, setup.Revision, step, refs);
            // If a reload replaced Setup during the round, the response is merged onto the newer
            // Setup rather than the captured one.
            Setup = (Setup ?? setup).Merged(body, refs);
        });
    }

    /// <summary>
    /// Creates the owner's extension, then reloads the wizard.
    /// </summary>
    public async Task<bool> CreateOwnerExtensionAsync()
    {
        PbxWizSetup? setup = Setup;
        PbxScope? scope = Scope();
        if (setup is null || scope is null)
        {
            return false;
        }
        bool ok = await RunAsync(KeyOwner, async () =>
        {
            System.Text.Json.JsonElement done = await PbxWizardApi.WizardOwnerExtensionAsync(
                Api, scope, setup.Revision);
            // If the response carries no extension, the one from an earlier create is kept.
            OwnerExtension = PbxWizard.OwnerExtensionOf(done) ?? OwnerExtension;
        });
        if (ok)
        {
            await ReloadAsync();
        }
        return ok;
    }

    /// <summary>
    /// Saves the line's main route (the backend's canon contract —
    /// the raw line entry round-tripped with its own rev pinned).
    /// </summary>
    public async Task<bool> SaveInboundAsync(PbxSimpleRoute route, string lineId, string? ruleName)
    {
        PbxRouteCanon? canon = Canon;
        PbxScope? scope = Scope();
        if (canon is null || scope is null)
        {
            return false;
        }
        System.Text.Json.Nodes.JsonArray? items = PbxWizard.InboundUpsert(canon, lineId, route, ruleName);
        if (items is null)
        {
            Say("pmErrInvalidField");
            return false;
        }
        if (!await RunAsync(KeyInbound, async () =>
        {
            // The canon's own revision is sent with the write. A conflict surfaces as an
            // exception, which RunAsync turns into a refresh.
            await PbxRulesApi.SaveRuleAsync(Api, "routing.set", scope,
                new System.Text.Json.Nodes.JsonObject { ["upsert"] = items }, canon.Rev);
        }))
        {
            return false;
        }
        // The advance outcome is not checked. Once the route save succeeds, the method reports
        // true either way.
        await AdvanceAsync(PbxWizard.NextFor(PbxWizStep.Inbound, IsOwner),
            PbxWizard.InboundRefs(canon, lineId, route));
        await ReloadAsync();
        return true;
    }

    /// <summary>
    /// Saves the service-hours step, optionally advancing the wizard.
    /// </summary>
    public async Task<bool> SaveHoursAsync(PbxWizHoursDraft d, bool advance)
    {
        // Until the steps are loaded, validation assumes at most 4 windows.
        string? error = PbxWizard.HoursError(d, Steps?.Hours.MaxWindows ?? 4);
        if (error != null)
        {
            Say(error);
            return false;
        }
        // Without a config revision there is nothing to pin the write to, so the save is refused
        // as gone instead of being sent unversioned.
        if (Steps?.ConfigRevision is not long rev || Scope() is not PbxScope scope)
        {
            Say("pmErrGone");
            return false;
        }
        return await WriteStepAsync(KeyHours, () => PbxWizardApi.WizardHoursAsync(
            Api, scope, PbxWizard.HoursBody(d, advance, advance ? Setup?.Revision : null, rev)));
    }

    /// <summary>
    /// Saves the voicemail step, optionally advancing the wizard.
    /// </summary>
    public async Task<bool> SaveVoicemailAsync(PbxWizVmDraft d, bool advance)
    {
        if (Steps?.ConfigRevision is not long rev || Scope() is not PbxScope scope)
        {
            Say("pmErrGone");
            return false;
        }
        return await WriteStepAsync(KeyVoicemail, () => PbxWizardApi.WizardVoicemailAsync(
            Api, scope, PbxWizard.VoicemailBody(d, advance, advance ? Setup?.Revision : null, rev)));
    }

    async Task<bool> WriteStepAsync(string key, Func<Task<System.Text.Json.JsonElement>> write)
    {
        bool ok = await RunAsync(key, async () =>
        {
            System.Text.Json.JsonElement body = await write();
            if (Setup is PbxWizSetup setup)
            {
                Setup = setup.Merged(body, null);
            }
        });
        if (ok)
        {
            Say("pmSaved");
            await ReloadAsync();
        }
        return ok;
    }

    /// <summary>
    /// Runs one busy-keyed mutating round with the uniform
    /// failure handling (conflict reload, revocation, busy
    /// release). True when the round completed and the store was
    /// not wiped meanwhile.
    /// </summary>
    async Task<bool> RunAsync(string key, Func<Task> body)
    {
        // Add returns false when the key is already held, so a second submit is refused, never
        // queued.
        if (!_busy.Add(key))
        {
            return false;
        }
        // Raised before the await so cards repaint with the busy lock in place.
        Changed?.Invoke();
        int gen = _gen;
        try
        {
            await body();
            // A reload or wipe during the round makes it report false even though the server
            // accepted the write.
            return gen == _gen;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failure from a superseded generation is swallowed silently.
            if (gen != _gen) return false;
            Fail(e, wholeScreen: false);
            // After a revocation there is no reload, because sign-in is needed first. Otherwise,
            // for errors that call for fresh data, FormEpoch is bumped so drafts rebuild from the
            // reloaded state.
            if (Load != PbxHubLoad.Revoked && PbxWizard.Reloads(e))
            {
                FormEpoch++;
                await ReloadAsync();
            }
            return false;
        }
        finally
        {
            // The release in finally also runs on cancellation, so a key can never stay locked.
            _busy.Remove(key);
            Changed?.Invoke();
        }
    }

    void Fail(Exception error, bool wholeScreen)
    {
        if (error is not PbxManageException manage)
        {
            if (wholeScreen)
            {
                Load = PbxHubLoad.Unavailable;
            }
            else
            {
                Say("pmErrGeneric");
            }
            return;
        }
        if (manage.Action == PbxErrorAction.CloseForm)
        {
            Revoke();
            return;
        }
        // Offline, 5xx, or a failure during the first load blanks the whole screen. Any other
        // error on a refresh keeps the shown data and raises a message.
        if (wholeScreen && (manage.Offline || manage.Status >= 500 || Load == PbxHubLoad.Loading))
        {
            Load = PbxHubLoad.Unavailable;
            return;
        }
        Say(PbxWizard.FailureKey(manage));
    }

    void Revoke()
    {
        // Revoke leaves the generation alone and clears the resources. The FormEpoch bump tells
        // cards to drop their drafts.
        Load = PbxHubLoad.Revoked;
        Setup = null;
        Steps = null;
        Canon = null;
        FormEpoch++;
        Revoked?.Invoke();
    }

    /// <summary>Raises a card's inline message.</summary>
    public void Say(string key) => Message?.Invoke(key);
}
