/*
 * Keeps a paged local copy of the phone's voicemail list, fetched over a phone channel and
 * published as immutable state snapshots. Start, Stop, Refresh, LoadMore and the marking calls
 * post their work onto a loop, so all state changes run there. Start opens the source and takes a
 * channel hold, Load requests pages tagged with a generation number, and OnPage drops any reply
 * whose generation has moved on. Mark sends heard or delete requests, and OnMark applies the
 * answer to the cached rows and counters. Wipeout resets cursor, revision, timer and items, and
 * bumps the generation so late replies are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Board;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// The phone's own voicemail, read page by page from the connector while the
/// session carries the needed capabilities. A loaded copy holds for an hour and
/// is then reloaded or wiped.
///
/// <para>Lease-loss clears <i>our</i> copy only — the phone keeps the hold.</para>
/// </summary>
public sealed class PaVoicemailSource
{
    /// <summary>
    /// Sent as "limit" on every voicemail.page request.
    /// </summary>
    public const int PageLimit = 20;
    /// <summary>
    /// 60 × 60,000 ms = 3,600,000 ms, one hour; ArmTtl re-arms this after each successful page.
    /// </summary>
    public const long CopyTtlMs = 60 * 60_000;

    /// <summary>
    /// Failure codes after which the copy is cleared, not just flagged with a reason; matching is
    /// ordinal, so codes must match exactly.
    /// </summary>
    private static readonly HashSet<string> Wipe = new(StringComparer.Ordinal)
    { "not_authorized", "lease_expired", "revoked", "forbidden", "policy_required", "auth_failed", "superseded" };

    private readonly IPaPhoneChannel _ch;
    private readonly IPaLoop _loop;
    private readonly Action<string> _log;

    private bool _open;
    private IDisposable? _hold;
    /// <summary>
    /// Load takes a fresh value and OnPage ignores replies carrying an older one; Wipeout also
    /// bumps it, so a page still in flight is discarded.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Continuation cursor for the next page; null when there are no more pages or after a wipe,
    /// and LoadMore does nothing while it is null.
    /// </summary>
    private string? _cursor;
    /// <summary>
    /// Revision the loaded pages came from; a continuation page with a different revision forces a
    /// reload from the head.
    /// </summary>
    private string? _rev;
    private IDisposable? _ttl;
    private PaVoicemailState _state = PaVoicemailState.Empty;

    public PaVoicemailSource(IPaPhoneChannel channel, IPaLoop? loop = null, Action<string>? log = null)
    {
        _ch = channel;
        _loop = loop ?? new PaLoop(null);
        _log = log ?? (_ => { });
        // Channel events are moved onto the loop so OnChannel never races the other state changes.
        _ch.Changed += why => _loop.Post(() => OnChannel(why));
    }

    public PaVoicemailState State => _state;
    public event Action<PaVoicemailState>? Changed;

    /// <summary>
    /// Evaluated live on each read: a session plus both capabilities are needed.
    /// </summary>
    public bool Equipped => _ch.HasSession && _ch.Has("pa-wss-v1") && _ch.Has("pa-files-v1");

    public void Start() => _loop.Post(() => { _open = true; Sync(reload: true); });
    /// <summary>
    /// The equipped flag of the wiped state reflects current capabilities, so an idle source can
    /// still show whether it could load.
    /// </summary>
    public void Stop() => _loop.Post(() => { _open = false; Release(); Wipeout("idle", Equipped); });
    public void Refresh() => _loop.Post(() => { if (_open) Sync(reload: true); });

    public void LoadMore() => _loop.Post(() =>
    {
        // Ignored while a page is loading, so this path never starts two overlapping
        // continuations.
        if (!_open || !Equipped || !_state.More || _state.Loading || _cursor is null) return;
        Load(_cursor);
    });

    public void MarkHeard(PaVoicemailItem item, Action<PaVoicemailMark, string?>? cb = null) => Mark(item, delete: false, cb);
    public void Delete(PaVoicemailItem item, Action<PaVoicemailMark, string?>? cb = null) => Mark(item, delete: true, cb);

    private void Sync(bool reload)
    {
        if (!_open) return;
        if (!Equipped)
        {
            Release();
            Wipeout(_ch.HasSession ? "not_equipped" : "no_link", equipped: false);
            return;
        }
        // ??= takes at most one hold across repeated Sync calls; Release disposes it and clears
        // the field.
        _hold ??= _ch.Hold();
        if (reload) Load(null);
    }

    private void Release()
    {
        _hold?.Dispose();
        _hold = null;
    }

    private void Load(string? cursor)
    {
        var gen = ++_gen;
        // Existing items stay visible while loading; only the flags change.
        Set(_state with { Equipped = true, Loading = true });
        var body = new JsonObject { ["limit"] = PageLimit };
        if (cursor is not null) body["cursor"] = cursor;
        _ch.Request("voicemail.page", body, outcome => _loop.Post(() => OnPage(gen, cursor, outcome)));
    }

    private void OnPage(int gen, string? cursor, PaOutcome o)
    {
        if (gen != _gen || !_open) return;
        switch (o)
        {
            case PaOutcome.Ok r:
                var page = Parse(r.Data);
                // A malformed reply keeps the current items and only records the reason.
                if (page is null) { Set(_state with { Loading = false, Reason = "bad_response" }); return; }
                // A continuation from an older generation is unusable: replace.
                if (cursor is not null && page.Rev != _rev) { Load(null); return; }
                // A head page replaces the list; a continuation is appended through Merge.
                var items = cursor is null ? page.Items : Merge(_state.Items, page.Items);
                _rev = page.Rev;
                _cursor = page.More ? page.Cursor : null;
                Set(new PaVoicemailState(true, false, items,
                    page.New, page.Old, page.Total, page.More && page.Cursor is not null, null, _loop.WallMs()));
                ArmTtl();
                return;
            // Only continuations restart here; a stale_revision on a head load falls through to
            // the generic failure case.
            case PaOutcome.Failed f when f.Code == "stale_revision" && cursor is not null:
                Load(null); // the page moved under us — restart from the head
                return;
            case PaOutcome.Failed f when Wipe.Contains(f.Code):
                Wipeout(f.Code, equipped: true);
                return;
            case PaOutcome.Failed f:
                Set(_state with { Loading = false, Reason = f.Code });
                return;
            case PaOutcome.NotSent n:
                // "legacy" and "unsupported_op" mean the connector lacks the operation; any other
                // unsent reason is treated as a missing link.
                Set(_state with { Loading = false, Reason = n.Reason is "legacy" or "unsupported_op" ? "not_equipped" : "no_link" });
                return;
            default:
                Set(_state with { Loading = false, Reason = "unavailable" });
                return;
        }
    }

    private static IReadOnlyList<PaVoicemailItem> Merge(IReadOnlyList<PaVoicemailItem> have, IReadOnlyList<PaVoicemailItem> more)
    {
        // Rows are keyed by (Mailbox, Message). Existing rows keep their order and win; seen.Add
        // also drops duplicates inside the new page. Example: have A,B and more B,C,C gives A,B,C.
        var seen = have.Select(i => (i.Mailbox, i.Message)).ToHashSet();
        var list = new List<PaVoicemailItem>(have);
        list.AddRange(more.Where(i => seen.Add((i.Mailbox, i.Message))));
        return list;
    }

    /// <summary>
    /// Returns null when mailbox, message or messageRev is missing or archive is not "pending" or
    /// "archived"; Parse then drops the row.
    /// </summary>
    internal static PaVoicemailItem? Item(JsonElement e)
    {
        if (PhoneJson.Str(e, "mailbox") is not { } mailbox) return null;
        if (PhoneJson.Str(e, "message") is not { } message) return null;
        if (PhoneJson.Str(e, "messageRev") is not { } rev) return null;
        var archive = PhoneJson.Str(e, "archive") switch
        {
            "pending" => PaVoicemailArchive.Pending,
            "archived" => PaVoicemailArchive.Archived,
            _ => (PaVoicemailArchive?)null,
        };
        if (archive is not { } a) return null;
        var local = PhoneJson.Bool(e, "local") ?? false;
        // The file is kept only for a local message.
        return new PaVoicemailItem(
            Mailbox: mailbox,
            Message: message,
            AtMs: PhoneJson.TimeMs(e, "at") ?? 0,
            DurationSec: Math.Max(0, PhoneJson.Int(e, "durationSec") ?? 0),
            Caller: PhoneJson.Str(e, "caller"),
            Heard: PhoneJson.Bool(e, "heard") ?? false,
            MessageRev: rev,
            Archive: a,
            Local: local,
            FileRef: local ? PhoneJson.Str(e, "file") : null);
    }

    private static Page? Parse(JsonObject data)
    {
        // Converts the JsonObject to a JsonElement so the PhoneJson readers can be used.
        var root = System.Text.Json.JsonSerializer.SerializeToElement(data);
        // Without an items array the whole page is rejected, which OnPage reports as bad_response.
        if (PhoneJson.Prop(root, "items") is not { ValueKind: JsonValueKind.Array }) return null;
        var items = PhoneJson.Objects(root, "items").Select(Item).OfType<PaVoicemailItem>().ToList();
        var counts = PhoneJson.Obj(root, "counts");
        return new Page(
            Rev: PhoneJson.Str(root, "rev"),
            Items: items,
            Total: PhoneJson.Int(root, "total") ?? items.Count,
            More: PhoneJson.Bool(root, "more") ?? false,
            Cursor: PhoneJson.Str(root, "cursor"),
            New: counts is { } n ? PhoneJson.Int(n, "new") ?? items.Count(i => !i.Heard) : items.Count(i => !i.Heard),
            Old: counts is { } o ? PhoneJson.Int(o, "old") ?? items.Count(i => i.Heard) : items.Count(i => i.Heard));
    }

    private void Mark(PaVoicemailItem item, bool delete, Action<PaVoicemailMark, string?>? cb)
    {
        _loop.Post(() =>
        {
            // Callback exceptions are swallowed so they cannot break the loop.
            void result(PaVoicemailMark m, string? code) { try { cb?.Invoke(m, code); } catch { } }
            if (!_open || !Equipped) { result(PaVoicemailMark.Failed, "not_equipped"); return; }
            // Already heard, not a deletion: nothing to send, and the state
            // changes only when the connector says it changed.
            if (!delete && item.Heard) { result(PaVoicemailMark.Applied, null); return; }
            var body = new JsonObject
            {
                ["mailbox"] = item.Mailbox,
                ["message"] = item.Message,
                ["heard"] = delete ? item.Heard : true,
                ["messageRev"] = item.MessageRev,
            };
            if (delete) body["deleted"] = true;
            // The item is the caller's snapshot; OnMark finds the cached row by mailbox and
            // message, not by reference.
            _ch.Request("voicemail.mark", body, o => _loop.Post(() => OnMark(item, delete, o, result)));
        });
    }

    private void OnMark(PaVoicemailItem item, bool deleted, PaOutcome o, Action<PaVoicemailMark, string?> result)
    {
        switch (o)
        {
            case PaOutcome.Ok r:
                // Reads the "result" object when present, otherwise the whole reply data.
                var res = System.Text.Json.JsonSerializer.SerializeToElement(r.Data["result"] as JsonObject ?? r.Data);
                // The row is removed if either we asked for deletion or the server reports it
                // deleted.
                Applied(item, deleted || (PhoneJson.Bool(res, "deleted") ?? false), res);
                result(PaVoicemailMark.Applied, null);
                return;
            case PaOutcome.Failed f when f.Code == "stale_revision":
                // The list is reloaded so the row picks up a current messageRev before any retry.
                if (_open) Load(null);
                result(PaVoicemailMark.Stale, f.Code);
                return;
            case PaOutcome.Failed f when f.Code == "not_found":
                // The message is gone: drop our copy.
                Remove(item);
                result(PaVoicemailMark.Gone, f.Code);
                return;
            case PaOutcome.Failed f when Wipe.Contains(f.Code):
                Wipeout(f.Code, equipped: true);
                result(PaVoicemailMark.Failed, f.Code);
                return;
            case PaOutcome.Failed f:
                result(PaVoicemailMark.Failed, f.Code);
                return;
            case PaOutcome.Unknown u:
                // The connector owns whether it applied. Re-read rather than
                // guess — the row will settle to what the server says.
                if (_open) Load(null);
                result(PaVoicemailMark.Unknown, u.Reason);
                return;
            case PaOutcome.NotSent n:
                result(PaVoicemailMark.Failed, n.Reason);
                return;
        }
    }

    private void Applied(PaVoicemailItem item, bool deleted, JsonElement r)
    {
        if (!_open) return;
        // If the row is gone, for example after a wipe or reload, the answer changes nothing.
        var cur = _state.Items.FirstOrDefault(i => i.Mailbox == item.Mailbox && i.Message == item.Message);
        if (cur is null) return;
        var heard = _state.New;
        var old = _state.Old;
        if (deleted)
        {
            // Counters follow the cached heard flag: with New 3, Old 5, Total 8, deleting an
            // unheard row gives New 2, Old 5, Total 7.
            if (cur.Heard) old--; else heard--;
            Set(_state with
            {
                Items = _state.Items.Where(i => !ReferenceEquals(i, cur)).ToList(),
                New = Math.Max(0, heard),
                Old = Math.Max(0, old),
                Total = Math.Max(0, _state.Total - 1),
            });
            return;
        }
        // Server-supplied messageRev and archive override the cached values; otherwise they are
        // kept.
        var next = cur with
        {
            Heard = true,
            MessageRev = PhoneJson.Str(r, "messageRev") ?? cur.MessageRev,
            Archive = PhoneJson.Str(r, "archive") switch { "archived" => PaVoicemailArchive.Archived, "pending" => PaVoicemailArchive.Pending, _ => cur.Archive },
        };
        // Counts move only when the row was unheard; Old only grows here, so it is not clamped.
        if (!cur.Heard) { heard--; old++; }
        Set(_state with
        {
            Items = _state.Items.Select(i => ReferenceEquals(i, cur) ? next : i).ToList(),
            New = Math.Max(0, heard),
            Old = old,
        });
    }

    private void Remove(PaVoicemailItem item)
    {
        // Same counter rules as a deletion in Applied, keyed by mailbox and message.
        var cur = _state.Items.FirstOrDefault(i => i.Mailbox == item.Mailbox && i.Message == item.Message);
        if (cur is null) return;
        Set(_state with
        {
            Items = _state.Items.Where(i => !ReferenceEquals(i, cur)).ToList(),
            New = cur.Heard ? _state.New : Math.Max(0, _state.New - 1),
            Old = cur.Heard ? Math.Max(0, _state.Old - 1) : _state.Old,
            Total = Math.Max(0, _state.Total - 1),
        });
    }

    private void ArmTtl()
    {
        // Only one expiry timer is pending at a time.
        _ttl?.Dispose();
        _ttl = _loop.Later(CopyTtlMs, () =>
        {
            _ttl = null;
            if (!_open) return;
            // Our copy's lease has run out. If we can still see the
            // user, load a fresh one; otherwise say there is nothing here.
            Wipeout("lease_expired", Equipped);
            // Wipeout has bumped the generation, so this load starts a new one.
            if (Equipped) Load(null);
        });
    }

    private void OnChannel(string why)
    {
        // The text after the prefix is the stop reason, checked against
        // PaBoardSource.RevokeReasons; the event is consumed even while closed.
        if (why.StartsWith("session:Stopped:", StringComparison.Ordinal) &&
            PaBoardSource.RevokeReasons.Contains(why["session:Stopped:".Length..]))
        {
            if (_open) { _log($"почта с АТС: копия стёрта ({why["session:Stopped:".Length..]})"); Wipeout(why["session:Stopped:".Length..], equipped: true); }
            return;
        }
        if (why == "caps" && _open)
        {
            var equipped = _state.Equipped;
            // A resync happens when capability status changed or the state still shows not
            // equipped, and it reloads from the head.
            if (Equipped != equipped || !equipped) Sync(reload: true);
        }
    }

    private void Wipeout(string? reason, bool equipped)
    {
        _gen++; // kill any page still in flight
        _ttl?.Dispose();
        _ttl = null;
        _cursor = null;
        _rev = null;
        // The cleared state has no items, zero counts, no more pages, Loading false and no load
        // time.
        Set(new PaVoicemailState(equipped, false, [], 0, 0, 0, false, reason, null));
    }

    private void Set(PaVoicemailState s)
    {
        // Record value equality: an equal snapshot raises no event.
        if (s == _state) return;
        _state = s;
        // A throwing listener is logged by exception type only and does not stop the update.
        try { Changed?.Invoke(s); } catch (Exception e) { _log($"почта с АТС: слушатель: {e.GetType().Name}"); }
    }

    /// <summary>
    /// Parsed page before it is merged into the published state.
    /// </summary>
    private sealed record Page(string? Rev, IReadOnlyList<PaVoicemailItem> Items, int Total, bool More, string? Cursor, int New, int Old);
}
