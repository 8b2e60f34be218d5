using System.Globalization;
using System.Runtime.CompilerServices;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Device;
using VelreVan.Ui.Ring;
using static VelreVan.Calls.IncomingCaller;

namespace VelreVan.Ui;

/// <summary>
/// Who is calling — the name we SHOW, the card the cloud knows about the
/// number, and the words the surfaces use to show it.
///
/// The ring, the call banner and the caller picture all read the same cards
/// and the same names through this one hub, loaded off the CALLER's number.
/// </summary>
public sealed class IncomingCallerHub
{
    // One hub per shell: every surface asks for the same card and shares one
    // question.
    private static readonly ConditionalWeakTable<PhoneShell, IncomingCallerHub> All = new();

    /// <summary>
    /// The hub lives as long as its shell does; the table does not keep the shell alive.
    /// </summary>
    public static IncomingCallerHub Of(PhoneShell shell) => All.GetValue(shell, s => new IncomingCallerHub(s));

    /// <summary>A card arrived for this number, or a fresher one did. Repaint
    /// what is on screen.</summary>
    public event Action<string>? CardArrived;

    // How long a fetched card is reused before it is fetched again. Tied to
    // the account we fetched it under (see ScopeKey) — a switch must not show
    // another account's card.
    private static readonly TimeSpan Life = TimeSpan.FromSeconds(60);

    private readonly PhoneShell _shell;
    /// <summary>
    /// Keys are the number exactly as given, compared ordinally, so differently formatted forms of
    /// one number are cached apart.
    /// </summary>
    private readonly Dictionary<string, Entry> _cards = new(StringComparer.Ordinal);

    // The early ref last asked of the PBX per number, with the account it was
    // asked under. Stored before the ask, so the same ref is not asked again.
    private readonly Dictionary<string, (string Ref, string Scope)> _early = new(StringComparer.Ordinal);

    private IncomingCallerHub(PhoneShell shell) => _shell = shell;

    /// <summary>The account the cards are fetched under, or "" when none yet.
    /// A cached card only counts for the account it was fetched under.</summary>
    private string ScopeKey => _shell.Host.Connector.Account is { } a ? $"{a.OwnerId}/{a.LocationId}" : "";

    /// <summary>
    /// The caller's card for <paramref name="number"/>, fetched off its
    /// number. Fires <see cref="CardArrived"/> when it lands, for whatever
    /// needed it. <paramref name="callId"/> is the call the row belongs to,
    /// used to ask the PBX for its early card too.
    /// </summary>
    public Task<PhoneCallerCard?> CardFor(string number, string? callId = null)
    {
        // An internal number is not served, and the number never leaves the
        // device to ask.
        if (!IncomingCaller.External(number))
            return Task.FromResult<PhoneCallerCard?>(null);

        // The early ask runs even when the cloud card is served from the cache.
        if (callId is not null)
            Early(number, callId);

        var scope = ScopeKey;
        // A cached task is reused only when it was asked under the current account, less than 60
        // seconds ago, and has not faulted; otherwise it is replaced by a new fetch.
        if (_cards.TryGetValue(number, out var e) && e.Scope == scope && DateTimeOffset.UtcNow - e.At < Life && !e.Task.IsFaulted)
            return e.Task;

        var t = LoadAsync(number);
        // Stored before the fetch finishes, so every surface asking within the window shares this
        // one task. The 60 seconds count from the ask, not from when the card lands.
        _cards[number] = new Entry(t, DateTimeOffset.UtcNow, scope);
        return t;
    }

    /// <summary>
    /// Seeds a card already in hand, so a ring opens with it on the first
    /// paint.
    /// </summary>
    internal void Seed(string number, PhoneCallerCard card)
        => _cards[number] = new Entry(Task.FromResult<PhoneCallerCard?>(card), DateTimeOffset.UtcNow, ScopeKey);

    /// <summary>The card already in hand, without asking — so a painted row can
    /// show its name on the first frame while an ask is still running.</summary>
    public PhoneCallerCard? Peek(string number)
        => number is not null && _cards.TryGetValue(number, out var e) && e.Scope == ScopeKey ? e.Done : null;

    private async Task<PhoneCallerCard?> LoadAsync(string number)
    {
        PhoneCallerCard? card;
        try { card = await _shell.Data.CallerCardAsync(number); }
        catch (Exception e) when (e is not OutOfMemoryException) { card = null; }
        // Fires even when the fetch failed and the card is null, so surfaces waiting on the ask
        // still repaint.
        CardArrived?.Invoke(number);
        return card;
    }

    /// <summary>
    /// Asks the PBX for the early card of <paramref name="number"/>'s call,
    /// keyed by the call's own SIP Call-ID. Best-effort: each ref is asked
    /// once per account, and <see cref="CardArrived"/> fires when a card
    /// comes back.
    /// </summary>
    public void Early(string number, string callId)
    {
        // Nothing is asked without an engine or a SIP Call-ID for the call.
        if (!IncomingCaller.External(number)
            || _shell.Host.Engine?.EarlySipCallIdOf(callId) is not { } sip) return;
        var want = PaCallerReply.EarlyRef(sip);
        var scope = ScopeKey;
        if (_early.TryGetValue(number, out var seen) && seen.Ref == want && seen.Scope == scope)
            return;
        // Recorded before the ask, so a failed or slow ask for the same ref and account is never
        // repeated.
        _early[number] = (want, scope);
        _ = LoadEarlyAsync(number, sip);
    }

    private async Task LoadEarlyAsync(string number, string sip)
    {
        PaCallerCard? card;
        try
        {
            card = await _shell.Host.PaData.CallerEarlyAsync(sip);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { card = null; }
        // Unlike the cloud card, only a returned card triggers a repaint.
        if (card is not null) CardArrived?.Invoke(number);
    }

    /// <summary>The PBX's early card for <paramref name="number"/>, straight
    /// from its cache — no I/O, for the merge's paint.</summary>
    private Api.PaCallerCard? EarlyPeek(string number)
        => _early.TryGetValue(number, out var e) && e.Scope == ScopeKey
            ? _shell.Host.PaData.PeekCaller(e.Ref) : null;

    /// <summary>The name we SHOW for a call, picked from the number's cards,
    /// the number's card merged with the PBX's early card, the contacts and
    /// the signaling. <paramref name="signaling"/> null asks with no
    /// signaling name. Sync, so a paint needs no awaits.</summary>
    public CallerNamePick Pick(string number, string? signaling)
    {
        var contacts = ContactsHub.Of(_shell);
        return IncomingCaller.PickName(
            number, signaling, NumberCardHub.Of(_shell).Names,
            PaCallerEarly.Merge(Peek(number), EarlyPeek(number),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            contacts.Mine, contacts.Book.Items);
    }

    /// <summary>The record with its name resolved. A resolved name the pick
    /// only confirms from the signaling or the number comes back
    /// untouched.</summary>
    public PhoneCallView Apply(PhoneCallView call)
    {
        // An already resolved name is not passed as the signaling name, so the pick cannot echo it
        // back as its own source.
        var p = Pick(call.Number, call.NameResolved ? null : call.Name);
        // A name from the contacts, the book or the CRM counts as resolved.
        var resolved = p.Name is not null && p.Source is not ("signaling" or "number");
        // A resolved name is kept when the pick only offers the signaling or the number. Otherwise
        // a new record is built only when the name or its resolved flag changed, and the same
        // instance comes back when nothing did.
        return call.NameResolved && p.Source is "signaling" or "number" && call.Name is not null ? call
            : p.Name != call.Name || resolved != call.NameResolved
                ? call with { Name = p.Name, NameResolved = resolved }
                : call;
    }

    /// <summary>The words every caller presenter shows, with the terms key
    /// that decides when the words must change.</summary>
    public (PhoneTexts Texts, string Key) Words()
        => (CallsHub.Texts, CallsHub.Of(_shell).TermsKey);

    /// <summary>The caller picture's lines: the picked name, its provenance
    /// for an external number, the caller kind, the number note, the phrased
    /// headline, the chips, whether the card has arrived, and the number's
    /// origin.</summary>
    public CallerLines Lines(PhoneCallView call, string? signaling)
    {
        var (t, key) = Words();
        var card = Peek(call.Number);
        var p = Pick(call.Number, signaling);
        var external = IncomingCaller.External(call.Number);
        var kind = IncomingCaller.CallerKind(card?.Counterparty, t);
        var note = IncomingCaller.NumberNote(card);
        var reason = IncomingCaller.Headline(card?.Headline, t, key, DeviceTimeZone.IanaId(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var chips = IncomingCaller.Chips(card?.Chips, t, key);
        var loaded = card is not null;
        var origin = Origin(call, p.Source)?.Text;
        // Provenance is only phrased for an external number; internal ones get none.
        return new CallerLines(p, external ? IncomingCaller.NameSource(p.Source, t, key) : null,
            kind, note, reason, chips, loaded, origin);
    }

    /// <summary>The caller's origin, when the number says something about it.
    /// The region and carrier names read through the current terms.</summary>
    public NumberOriginResult? Origin(PhoneCallView call, string? source)
    {
        var t = CallsHub.Texts;
        return CallerExtras.NumberOrigin(call.Number, call.LineNumber, source, false,
            t, iso => CallerExtras.CountryName(iso, t.Language));
    }

    /// <summary>The stated purpose of the dialed internal line, when the
    /// account spelled one per line. Nothing for an outgoing call or one that
    /// already has a local line.</summary>
    public string? GreetingHint(PhoneCallView call)
    {
        // An outgoing call, or one already on a local line, gets no greeting hint.
        if (call.Outgoing || call.LocalLineId is not null) return null;
        var hints = RingHub.Current?.Board.LineHints
                    ?? _shell.Data.CloudDirectory?.LineHints;
        return CallerExtras.GreetingHint(hints, call.LineId, null);
    }

    /// <summary>The culture the phrasing is spelled in — the terms' language,
    /// falling back to the desktop's when it is unknown.</summary>
    public static CultureInfo UiCulture()
    {
        // A language the platform does not know falls back to the desktop's UI culture.
        try { return CultureInfo.GetCultureInfo(CallsHub.Texts.Language); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentUICulture; }
    }

    private sealed record Entry(Task<PhoneCallerCard?> Task, DateTimeOffset At, string Scope)
    {
        /// <summary>
        /// A fetch still running or faulted peeks as null, so a paint never blocks on it.
        /// </summary>
        public PhoneCallerCard? Done => Task.IsCompletedSuccessfully ? Task.Result : null;
    }
}

/// <summary>One call's caller lines — the picked name, its provenance, the
/// caller kind, the number note, the phrased headline, the chips, whether the
/// card has arrived yet, and the number's origin. Built by
/// <see cref="IncomingCallerHub.Lines"/>.</summary>
public sealed record CallerLines(
    CallerNamePick Name,
    string? NameSource,
    string? Kind,
    string? Note,
    string? Reason,
    IReadOnlyList<string> Chips,
    bool Loaded,
    string? Origin = null);
