using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Contacts;
using VelreVan.Device;
using VelreVan.NumberCard;
using VelreVan.Offline;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// One source of truth for the names and cards this device knows for a number. States
/// read it, an edit writes it and broadcasts. Nothing else keeps its own copy.
///
/// Nothing crosses accounts: the keys carry owner and location.
/// </summary>
internal sealed class NumberCardHub
{
    private readonly PhoneShell _shell;

    /// <summary>
    /// Cards this user has looked at, kept in memory. Bounded; the oldest goes first.
    /// </summary>
    private const int CopiesMax = 50;

    /// <summary>Raised when the names a state renders with may have changed.</summary>
    public event Action NamesChanged;

    /// <summary>A number's saved caller changed; raised with that number.</summary>
    public event Action<string> CallerChanged;

    /// <summary>A queued action was delivered or rejected.</summary>
    public event Action<PendingAction> QueueSettled;

    private NumberNameMemo _projected;

    private NumberNameMemo _projectedFrom;

    // Names learned from the server, per owner and location.
    private readonly Dictionary<string, NumberNameMemo> _names = new(StringComparer.Ordinal);

    // Cards looked at, keyed the same way as the names.
    private readonly Dictionary<string, NumberCardCopy> _copies = new(StringComparer.Ordinal);

    // First in, first out, so the cap is on what is remembered rather than rekeyed.
    private readonly Queue<string> _copyOrder = new();

    /// <summary>
    /// One hub per shell; the weak table lets the hub be collected along with its shell.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, NumberCardHub> All = new();

    private NumberCardHub(PhoneShell shell)
    {
        _shell = shell;
        PhoneActions actions = shell.Host.Actions;

        // Queue events arrive off the dispatcher; they are handled on it.
        actions.Queue.Changed += () => shell.Dispatcher.BeginInvoke(OnQueueChanged);

        // Any save of a caller raises a change for its number.
        actions.CallerSaved += (a, _) => shell.Dispatcher.BeginInvoke(() =>
        {
            string phone = PhoneOf(a);
            if (phone is not null) RaiseCallerChanged(phone);
        });
        actions.PhonebookSaved += (phone, loc, r) => shell.Dispatcher.BeginInvoke(() =>
        {
            // Only saves for the signed-in account's location apply here.
            if (_shell.Host.Connector.Account?.LocationId == loc) Saved(phone, r);
        });

        // A delivered or rejected row settles it.
        actions.Queue.Delivered += a => shell.Dispatcher.BeginInvoke(() => QueueSettled?.Invoke(a));
        actions.Queue.RejectedRow += a => shell.Dispatcher.BeginInvoke(() => QueueSettled?.Invoke(a));

        // Runs once at construction so _pendingKey starts from the current queue; the first real
        // Changed event then only fires when something differs. No handlers are attached yet, so
        // the invoke here is a no-op.
        OnQueueChanged();
    }

    /// <summary>The number a queued write goes to, or null.</summary>
    public static string PhoneOf(PendingAction a) => QueuedWrite.Of(a)?.Phone;

    // The names a queued save would give a number count until the server says otherwise.
    // Only a change in those pending names is raised: a queue refresh that brought
    // nothing new stays silent.
    private string _pendingKey = "";

    private void OnQueueChanged()
    {
        string loc = _shell.Host.Connector.Account?.LocationId;
        IReadOnlyList<PendingName> names = loc is null ? [] : _shell.Host.Actions.PendingNames(loc);
        // The key covers action id, number and name, so a queue refresh that reorders, adds or
        // renames anything counts as a change, and one that returns the same rows does not.
        string key = string.Join("|", names.Select(p => p.ActionId + ":" + p.Phone + ":" + p.Name));
        if (key == _pendingKey) return;
        _pendingKey = key;
        // Dropping the projection makes the next Names read re-fold the queued names; NamesChanged
        // then tells states to read it.
        _projected = null;
        NamesChanged?.Invoke();
    }

    public static NumberCardHub Of(PhoneShell shell) => All.GetValue(shell, s => new NumberCardHub(s));

    public static void Attach()
    {
        // The call detail view opens cards with true, while Open passes false.
        CallDetailView.OpenNumberCard = (shell, number, name, line) => shell.OpenNumberCard(number, name, line, true);
        CallDetailView.OpenAllCalls = CallsPages.AllCalls;
    }

    /// <summary>
    /// Owner and location of the signed-in account. Null while signed out, and every
    /// read and write treats that as nothing to do rather than an error.
    /// </summary>
    private string ScopeKey
    {
        get
        {
            PhoneDeviceAccount account = _shell.Host.Connector.Account;
            // The owner and location pair is the same scope for names and copies, joined as
            // "owner|location".
            return account is null ? null : account.OwnerId + "|" + account.LocationId;
        }
    }

    /// <summary>This user's learned names.</summary>
    private NumberNameMemo Learnt =>
        ScopeKey is { } scope && _names.TryGetValue(scope, out NumberNameMemo m) ? m : NumberNameMemo.Empty;

    /// <summary>
    /// The names a state renders with: what this device has learned, over what the user
    /// has queued but the server has not yet heard. Built at most once per change of
    /// either, because every state reads it on each update.
    /// </summary>
    public NumberNameMemo Names
    {
        get
        {
            NumberNameMemo learnt = Learnt;
            // The cached projection is reused only while the learned memo is the very instance it
            // was built from; a change in queued names clears _projected instead, so either source
            // forces a rebuild.
            if (_projected is not null && ReferenceEquals(_projectedFrom, learnt)) return _projected;

            string loc = _shell.Host.Connector.Account?.LocationId;
            IReadOnlyList<PendingName> due = loc is null ? [] : _shell.Host.Actions.PendingNames(loc);
            _projectedFrom = learnt;
            // Queued names are layered over the learned ones, so a save the server has not
            // answered still shows.
            return _projected = learnt.With(due.Select(p => (p.Phone, p.Name)));
        }
    }

    /// <summary>What a call to this number says: the saved name, or its own.</summary>
    public string CallName(string number, string signalName) =>
        NumberTitle.CallName(number, signalName, Names);

    /// <summary>
    /// Changes this user's learned names and tells whoever is looking. Nothing happens
    /// while signed out or when the names did not change.
    /// </summary>
    private void SetNames(NumberNameMemo m)
    {
        string scope = ScopeKey;
        // An unchanged memo comes back as the same instance, so identity is enough to skip a
        // redundant NamesChanged.
        if (scope is null || ReferenceEquals(m, Learnt)) return;
        _names[scope] = m;
        NamesChanged?.Invoke();
    }

    public void Learned(string number, PhoneNumberCard card, long at)
    {
        SetNames(Learnt.Learn(number, card));

        string key = CopyKey(number);
        if (key is null) return;
        // Only a key not already held is queued, so replacing a card keeps its original place.
        // With CopiesMax at 50, learning a 51st distinct number evicts the first one learned, even
        // if it was refreshed since.
        if (!_copies.ContainsKey(key)) _copyOrder.Enqueue(key);
        _copies[key] = new NumberCardCopy(card, at);
        while (_copyOrder.Count > CopiesMax) _copies.Remove(_copyOrder.Dequeue());
    }

    // The server's answer for a save: patches the held card and the learned names.
    public void Saved(string number, PhoneNumberSaveResult r)
    {
        string key = CopyKey(number);
        if (key is not null && _copies.TryGetValue(key, out NumberCardCopy copy))
            _copies[key] = copy with { Card = copy.Card with { Book = r.Book, ShownName = r.ShownName } };
        SetNames(Learnt.Learn(number, r));
    }

    public void LearnedRaw(string number, string raw)
    {
        string key = DiskKey(number);
        if (key is not null) _shell.Host.Cache.Put(key, raw);
    }

    public void Forget(string number)
    {
        string key = CopyKey(number);
        if (key is not null) _copies.Remove(key);

        // The disk key is built separately from the memory key, so both stores are cleared even
        // though their key formats differ.
        string disk = DiskKey(number);
        if (disk is not null) _shell.Host.Cache.Forget(disk);
    }

    /// <summary>The card held in memory, else on disk, else null.</summary>
    public NumberCardCopy Copy(string number)
    {
        string key = CopyKey(number);
        if (key is not null && _copies.TryGetValue(key, out NumberCardCopy copy)) return copy;

        string disk = DiskKey(number);
        // A disk hit is returned but not put back in memory, so it takes no slot in the copy
        // order.
        if (disk is not null && _shell.Host.Cache.Peek(disk, PhoneJson.NumberCard) is { } hit)
            return new NumberCardCopy(hit.Item1, hit.Item2);

        return null;
    }

    /// <summary>Tells listeners that a number's caller changed.</summary>
    public void RaiseCallerChanged(string number) => CallerChanged?.Invoke(number);

    // Null when signed out or when the number has no key.
    private string CopyKey(string number)
    {
        string scope = ScopeKey;
        string id = NumberNameMemo.Key(number);
        return scope is null || id is null ? null : scope + "|" + id;
    }

    /// <summary>
    /// The cache key for a number's card; null when signed out or when the number has no key.
    /// </summary>
    private string DiskKey(string number)
    {
        PhoneDeviceAccount account = _shell.Host.Connector.Account;
        string id = NumberNameMemo.Key(number);
        return account is null || id is null
            ? null
            : PhoneCache.NumberCardKey(account.OwnerId, account.LocationId, id);
    }

    /// <summary>Open the fuller view of a number.</summary>
    public static void Open(PhoneShell shell, string number, string name = null, string line = null)
    {
        string external = SaveContactLogic.ExternalNumber(number);
        if (external is null) return;

        // A name that only spells the number is dropped rather than shown as a
        // caption over the digits it already is.
        shell.OpenNumberCard(external, SaveContactLogic.LooksLikeNumber(name ?? "") ? null : name, line, false);
    }

    /// <summary>
    /// The call-row menu's line for a number's card. Null when there is no external
    /// number to open or nobody is signed in.
    /// </summary>
    public static MenuItem MenuItem(PhoneShell shell, string number, string name, string line = null)
    {
        string phone = SaveContactLogic.ExternalNumber(number);
        // A signed-out shell gets no menu line, since every read of a card would come back empty.
        if (phone is null || shell.Host.Connector.Account is null) return null;

        MenuItem item = new MenuItem { Header = PhoneStrings.BrdNumOpen }
            .TestId("row_action_number_card");
        // The number passed on is already external; Open derives it again from that.
        item.Click += (_, _) => Open(shell, phone, name, line);
        return item;
    }
}
