using VelreVan.Api;
using VelreVan.Contacts;

namespace VelreVan.Transfer;

/// <summary>
/// The pure part of the transfer favourites: what the picker lists, how a
/// typed number becomes a row, and the small replacements the screen needs
/// around the call action.
/// </summary>
public static class TransferFavoritesLogic
{
    /// <summary>The longest caption a row is saved with.</summary>
    public const int LabelMax = 60;

    /// <summary>
    /// Counted without the leading plus: "+49 170 1234567" gives 12 digits, inside 8 to 15.
    /// </summary>
    private const int MinDigits = 8;
    private const int MaxDigits = 15;

    /// <summary>Disabled rows leave the list.</summary>
    public static IReadOnlyList<TransferFavorite> Shown(
        IEnumerable<TransferFavorite> items, string query)
    {
        // An all-blank query trims to empty and shows every enabled row.
        var q = query.Trim();
        return items
            .Where(f => !f.Disabled)
            .Where(f => q.Length == 0
                || f.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || f.Name?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true
                || f.Target.Contains(q, StringComparison.Ordinal)) // dialling digits too
            .ToList();
    }

    /// <summary>Already a row, so the picker can say so instead of adding a twin.</summary>
    public static bool Contains(IEnumerable<TransferFavorite> items, string kind, string target) =>
        items.Any(f => f.Kind == kind && f.Target == target);

    /// <summary>Moves the row with <paramref name="key"/> to the place of <paramref name="toKey"/>.</summary>
    public static IReadOnlyList<TransferFavorite> MoveTo(
        IReadOnlyList<TransferFavorite> items, string key, string toKey)
    {
        var keys = items.Select(f => f.Key).ToList();
        // IndexOf returns -1 for a key not in the list; what ColleagueOrder.Move does with that is
        // its own rule.
        return Arrange(items, ColleagueOrder.Move(keys, keys.IndexOf(key), keys.IndexOf(toKey)));
    }

    public static IReadOnlyList<TransferFavorite> MoveBy(
        IReadOnlyList<TransferFavorite> items, string key, int delta) =>
        Arrange(items, ColleagueOrder.MoveBy(items.Select(f => f.Key).ToList(), key, delta));

    public static IReadOnlyList<TransferFavorite> Remove(
        IReadOnlyList<TransferFavorite> items, string key) =>
        items.Where(f => f.Key != key).ToList();

    /// <summary>Rows follow the key order.</summary>
    private static IReadOnlyList<TransferFavorite> Arrange(
        IReadOnlyList<TransferFavorite> items, IReadOnlyList<string> keys)
    {
        // ToDictionary throws on a duplicate key, so rows must have distinct keys; an unknown key
        // in the order throws in the lookup below.
        var byKey = items.ToDictionary(f => f.Key, StringComparer.Ordinal);
        return keys.Select(k => byKey[k]).ToList();
    }

    /// <summary>
    /// What the server stores for a number: an optional leading plus, digits
    /// only, so the line the plan shows is the line that is dialled.
    /// </summary>
    public static string CleanNumber(string raw)
    {
        var t = raw.Trim();
        // Spaces, dashes and brackets are dropped: " +49 (170) 12-34 " becomes "+4917012 34"
        // without the space, "+491701234".
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        // Only a plus at the very start survives; one in the middle is dropped with the other
        // non-digits.
        return t.StartsWith('+') ? "+" + digits : digits;
    }

    /// <summary>Saveable: a dialable number and a caption that is not blank.</summary>
    public static bool ExternalReady(string number, string label)
    {
        var digits = CleanNumber(number).TrimStart('+').Length;
        if (digits < MinDigits || digits > MaxDigits) return false;
        // The caption is checked trimmed, so surrounding spaces count toward neither the blank
        // test nor the 60 limit.
        var l = label.Trim().Length;
        return l > 0 && l <= LabelMax;
    }

    /// <summary>
    /// The message key for a refused save. A code this build does not know is
    /// the generic one, so a new server code degrades to "try again" instead
    /// of a wrong sentence.
    /// </summary>
    public static string ErrorKey(PhoneApiException e) => e.Code switch
    {
        "bad_number"          => "XfErrBadNumber",
        "bad_target"          => "XfErrBadTarget",
        "self_target"         => "XfErrSelf",
        "too_many"            => "XfMaxReached",
        "external_not_allowed" => "XfErrExternal",
        _                     => "XfErrSave",
    };
}

/// <summary>
/// The transfer favourites over the api: one GET, one PUT of the whole list.
/// </summary>
public sealed class ApiTransferFavoritesBackend(PhoneApi api, string ownerId, string locationId)
    : ITransferFavoritesBackend
{
    public Task<TransferFavoritesList> GetAsync(CancellationToken ct) =>
        api.MyTransferFavoritesAsync(ownerId, locationId, ct);

    public Task<TransferFavoritesList> SaveAsync(IReadOnlyList<TransferFavorite> items, CancellationToken ct) =>
        api.SetMyTransferFavoritesAsync(ownerId, locationId, items, ct);
}

/// <summary>
/// The rows, cache-first: what the previous run left is there at once, the
/// server then corrects it. The newest network answer is what is shown, and
/// a save sends the whole list again, so the last staged list always wins.
/// </summary>
public sealed class TransferFavoritesRepo
{
    private readonly ITransferFavoritesBackend _api;
    private readonly Action<string> _writeCache;
    private readonly SemaphoreSlim _queue = new(1, 1);

    /// <summary>
    /// What the server answered last. The shown list below may ride a newer,
    /// still unsaved, staging; a save that then fails falls back to this, so
    /// a rejection is never false advertising.
    /// </summary>
    private TransferFavoritesList? _server;

    public TransferFavoritesRepo(ITransferFavoritesBackend api, string? cached, Action<string> writeCache)
    {
        _api = api;
        _writeCache = writeCache;
        _server = List = TransferJson.Decode(cached);
    }

    public TransferFavoritesList? List { get; private set; }

    /// <summary>True once the server answered with a 404.</summary>
    public bool Hidden { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Fetch and store. A 404 is a verdict, not a transient fault, so the
    /// rows are dropped locally rather than shown stale.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _queue.WaitAsync(ct);
        try { Accept(await _api.GetAsync(ct)); }
        catch (PhoneApiException e) { Refused(e); }
        finally { _queue.Release(); }
    }

    /// <summary>
    /// Write the whole list and take the server's copy back. Returns the
    /// refusal for the editor to explain, or null on success. On a refusal the
    /// last good list comes back too: the save was rejected, so the row the
    /// editor had moved or disabled is not at the workplace.
    /// </summary>
    public async Task<PhoneApiException?> SaveAsync(IReadOnlyList<TransferFavorite> items, CancellationToken ct = default)
    {
        // The staged rows show at once, before the queue is entered, so the screen follows the
        // edit even while a refresh is still running.
        if (List is { } l) { List = l with { Items = items }; Changed?.Invoke(); }
        // One request at a time: a save waits for a refresh in flight, and its answer is applied
        // last.
        await _queue.WaitAsync(ct);
        try { Accept(await _api.SaveAsync(items, ct)); return null; }
        catch (PhoneApiException e)
        {
            Refused(e);
            // Falls back to the last server answer, or to null when a 404 in Refused has just
            // cleared it.
            List = _server; // a rejected save writes nothing at the workplace
            Changed?.Invoke();
            return e;
        }
        finally { _queue.Release(); }
    }

    /// <summary>New rows win: a save landing while a refresh was in flight.</summary>
    private void Accept(TransferFavoritesList got)
    {
        // Both the server copy and the shown list take the answer, so a later refusal falls back
        // to this one.
        _server = List = got;
        // Any good answer lifts an earlier 404 verdict.
        Hidden = false;
        _writeCache(TransferJson.Encode(got));
        Changed?.Invoke();
    }

    /// <summary>Only a 404 changes what is shown; anything else is a transient fault.</summary>
    private void Refused(PhoneApiException e)
    {
        // Other statuses keep the current rows and cache; the error only reaches the caller
        // through SaveAsync.
        if (e.Status != 404) return;
        Hidden = true;
        _server = List = null;
        // The cache writer receives null here despite its non-null type, so it must accept null as
        // clearing the cache.
        _writeCache(null!);
        Changed?.Invoke();
    }
}

/// <summary>
/// Remembering the coach's "Call &amp; translate" language as the server
/// answered it.
/// </summary>
public static class TranslateLangSettings
{
    /// <summary>
    /// Only languages this client knows are stored: the effective one as the
    /// own language, the saved choice pushed onto the recent list.
    /// </summary>
    public static void Remember(VelreVan.CallTranslate.ITranslateMemory memory, MyTranslateLang answer)
    {
        // A code ByCode does not resolve is skipped, leaving the stored language as it was.
        var eff = CallTranslate.CallTranslateLanguages.ByCode(answer.Effective)?.Code;
        if (eff is not null) memory.MyLang = eff;
        var chosen = CallTranslate.CallTranslateLanguages.ByCode(answer.Lang)?.Code;
        if (chosen is not null) memory.Recent = CallTranslate.CallTranslateLogic.PushRecent(memory.Recent, chosen);
    }
}
