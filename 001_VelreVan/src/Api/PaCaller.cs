using System.Collections.Concurrent;

namespace VelreVan.Api;

using System.Text.Json.Nodes;
using Garvora.Voip;

public sealed record PaCallerReply(string CallRef, string Status, string? Src = null, string? Name = null, string? Company = null,
    string? Label = null, string? Crm = null, long? VerifiedAtMs = null, long? ValidUntilMs = null, string? Rev = null, string? Reason = null)
{
    public const string Known = "known";
    public const string Ambiguous = "ambiguous";
    public const string Unknown = "unknown";
    public const string NoNumber = "no_number";
    public const string Unavailable = "unavailable";
    private static readonly HashSet<string> Statuses = new() { Known, Ambiguous, Unknown, NoNumber, Unavailable };
    /// <summary>
    /// Only an unavailable reply whose reason is rights or deleted counts as revoking.
    /// </summary>
    public bool Revokes => Status == Unavailable && Reason is "rights" or "deleted";

    /// <summary>The lookup key of an early (pre-callRef) caller ask, made from the SIP Call-ID so it
    /// never collides with a real callRef.</summary>
    public static string EarlyRef(string sipCallId) => "early:" + sipCallId;

    public static PaCallerReply? Parse(JsonObject o)
    {
        var callRef = PaWire.Str(o, "callRef");
        if (string.IsNullOrEmpty(callRef)) return null;
        var status = PaWire.Str(o, "status");
        return new PaCallerReply(callRef,
            status != null && Statuses.Contains(status) ? status : Unavailable,
            PaWire.Str(o, "src"), PaWire.Str(o, "name"), PaWire.Str(o, "company"), PaWire.Str(o, "label"), PaWire.Str(o, "crm"),
            PaTime.Ms(PaWire.Str(o, "verifiedAt")), PaTime.Ms(PaWire.Str(o, "validUntil")),
            o["rev"] is JsonValue rev ? PaWire.Str(rev) ?? rev.ToJsonString() : null, PaWire.Str(o, "reason"));
    }
}

/// <summary>The CRM caller card built from a known lookup reply.</summary>
public sealed record PaCallerCard(string? Name, string? Company, string? Label, string? CrmId, string Src, long AtMs, long ValidUntilMs)
{
    public bool Minimal => Src == "crm" && CrmId == null;

    public static PaCallerCard? Of(PaCallerReply r, long nowMs, long validUntilMs) =>
        r.Status != PaCallerReply.Known || string.IsNullOrWhiteSpace(r.Name) ? null
            : new PaCallerCard(r.Name, r.Company, r.Label, r.Crm, r.Src!, r.VerifiedAtMs ?? nowMs, validUntilMs);
}

/// <summary>Bounded phone-local sidecar (the 64-entry CallerIdCache contract).</summary>
public sealed class PaCallerCache(int max = 64)
{
    private sealed record Item(PaCallerCard Card, string AuthzRev, long ValidUntilMs, long Seq);
    private readonly Lock _lock = new();
    private readonly Dictionary<(string Account, string CallRef), Item> _items = new();
    /// <summary>Per-account generation (bumped by <see cref="Purge(string)"/>) plus a global one (bumped by <see cref="Purge()"/>).</summary>
    private readonly Dictionary<string, long> _gen = new(StringComparer.Ordinal);
    private long _seq;
    private long _all;

    /// <summary>A write token for the account's CURRENT generation+epoch (0-based composite; each component moves only forward).</summary>
    public long Stamp(string account)
    {
        using var _g = _lock.EnterScope();
        // Composite token: the global purge count times one million plus the account's generation,
        // e.g. two global purges and three account purges give 2000003. Either purge changes it,
        // so a stamp taken before a purge stops matching.
        return _all * 1_000_000 + _gen.GetValueOrDefault(account);
    }

    public (bool hit, PaCallerCard? card) Get(string account, string callRef, string authzRev, long nowMs)
    {
        using var _g = _lock.EnterScope();
        if (!_items.TryGetValue((account, callRef), out var it)) return (false, null);
        // A changed authorization revision or a passed expiry removes the entry on read, so each
        // stale card is returned at most never and cleaned once.
        if (it.AuthzRev != authzRev || nowMs >= it.ValidUntilMs) { _items.Remove((account, callRef)); return (false, null); }
        return (true, it.Card);
    }

    /// <summary>Store unless <paramref name="stamp"/> no longer matches the account's current generation (signout/account-switch race). Evicts the oldest entry at the cap.</summary>
    public bool Put(string account, string callRef, PaCallerCard card, string authzRev, long validUntilMs, long stamp)
    {
        using var _g = _lock.EnterScope();
        // A lookup that began before a sign-out or account switch carries a stale stamp and is
        // dropped here, so a purged account cannot be refilled by late replies.
        if (stamp != _all * 1_000_000 + _gen.GetValueOrDefault(account)) return false;
        _items[(account, callRef)] = new Item(card, authzRev, validUntilMs, ++_seq);
        while (_items.Count > max) _items.Remove(_items.MinBy(kv => kv.Value.Seq).Key);
        return true;
    }

    /// <summary>Drop the account's captures AND invalidate its in-flight Puts.</summary>
    public void Purge(string account)
    {
        using var _g = _lock.EnterScope();
        foreach (var k in _items.Keys.Where(k => k.Account == account).ToList()) _items.Remove(k);
        // The generation is bumped even when the account has no entries, so in-flight Puts are
        // still invalidated.
        _gen[account] = _gen.GetValueOrDefault(account) + 1;
    }

    /// <summary>Drop every account's captures and invalidate all in-flight Puts.</summary>
    public void Purge()
    {
        using var _g = _lock.EnterScope();
        _items.Clear();
        _all++;
    }

    /// <summary>Drops expired entries.</summary>
    public void Sweep(long nowMs)
    {
        using var _g = _lock.EnterScope();
        foreach (var k in _items.Where(kv => nowMs >= kv.Value.ValidUntilMs).Select(kv => kv.Key).ToList()) _items.Remove(k);
    }

    public int Count { get { using var _g = _lock.EnterScope(); return _items.Count; } }
}
