using VelreVan.Api;

namespace VelreVan.MyPlan;

/// <summary>
/// What a wish asks of the server.
/// A null part means "this plan / nothing changes".
/// With <see cref="SendDirect"/> true and DirectPlan null, it is "inherit the main plan",
/// and the server takes that for one that has none. So "turn inheritance off" is just
/// SendDirect with DirectPlan set.
/// </summary>
public sealed record MyPlanRequest(
    PhonePlan? PersonalPlan = null,
    bool SendDirect = false,
    PhonePlan? DirectPlan = null)
{
    /// <summary>Nothing to send.</summary>
    public bool IsEmpty => PersonalPlan is null && !SendDirect;
}

/// <summary>
/// The working copy of «My plan». Validation, toggles and the wish on the wire. Pure.
/// </summary>
public static class MyPlanEditor
{
    /// <summary>Seconds per column unless the account says otherwise.</summary>
    public const int SlotSec = 5;

    /// <summary>The column cap the client starts from. The account's
    /// `plan_limits` is what matters; this is the max before that arrives.</summary>
    public const int MaxSlots = 24;

    /// <summary>Columns of a plan the server has not saved yet.</summary>
    public const int DefaultSlots = 6; // 6 * 5 = 30 s

    /// <summary>Account connections are always on. The rest pay.</summary>
    public static bool IsPaid(MyPlanConnection c) => c.Kind != "account";

    private static string Ones(int n) => new('1', Math.Max(0, n));
    private static string Zeros(int n) => new('0', Math.Max(0, n));

    /// <summary>
    /// Normalise to exactly <paramref name="slots"/> digits: anything but 0 or 1 becomes 0,
    /// a short mask is padded with zeros and anything past the end is dropped.
    /// </summary>
    private static string Fit(string? mask, int slots)
    {
        // Any character other than 0 or 1 becomes 0, so a mask from the server cannot carry other
        // symbols into the grid.
        var s = new string((mask ?? "").Select(c => c is '0' or '1' ? c : '0').ToArray());
        if (s.Length < slots) return s + Zeros(slots - s.Length);
        return s[..slots];
    }

    private static Dictionary<string, string> MasksOf(
        PhonePlan plan, IReadOnlyList<MyPlanConnection> connections) =>
        connections.ToDictionary(
            c => c.Id,
            c => Fit(plan.Rows.FirstOrDefault(r => r.ConnectionId == c.Id)?.Mask, plan.Slots));

    /// <summary>
    /// The column count is held between 1 and max; 0 or a negative value becomes 1.
    /// </summary>
    private static int ClampSlots(int n, int max) => Math.Min(Math.Max(1, n), max);

    /// <summary>
    /// Start editing. A plan the server has not saved yet is all ones at 6 columns:
    /// what accepts everything. The direct block follows the main one unless the
    /// server holds a plan of its own for it.
    /// </summary>
    public static MyPlanDraft Draft(
        IReadOnlyList<MyPlanConnection> connections,
        MyPlanServer server,
        int? slotSec = null,
        int? maxSlots = null)
    {
        var sec = slotSec ?? SlotSec;
        var max = maxSlots ?? MaxSlots;

        // A saved plan with more columns than the account allows is cut down to max: the masks
        // are fitted again to the clamped count, so they match the grid's column count.
        MyPlanGrid personal = server.Personal is { } p
            ? new MyPlanGrid(ClampSlots(p.Slots, max), MasksOf(p, connections)
                .ToDictionary(kv => kv.Key, kv => Fit(kv.Value, ClampSlots(p.Slots, max))))
            : new MyPlanGrid(DefaultSlots,
                connections.ToDictionary(c => c.Id, _ => Ones(DefaultSlots)));

        MyPlanGrid direct = server.Direct is { } d
            ? new MyPlanGrid(ClampSlots(d.Slots, max), MasksOf(d, connections)
                .ToDictionary(kv => kv.Key, kv => Fit(kv.Value, ClampSlots(d.Slots, max))))
            : new MyPlanGrid(
                personal.Slots,
                new Dictionary<string, string>(personal.Masks));

        // Following starts on only when the server has no direct plan of its own.
        return new MyPlanDraft(sec, max, connections, server, personal, direct,
            DirectFollows: server.Direct is null);
    }

    /// <summary>Start editing from the server's connections document, this connection first.</summary>
    public static MyPlanDraft Draft(PhoneMyConnections c, string? thisConnectionId = null) => Draft(
        c.List
            .OrderBy(x => x.Id == thisConnectionId ? 0 : 1)
            .Select(MyPlanConnection.Of).ToList(),
        new MyPlanServer(c.PersonalPlan, c.DirectPlan),
        c.PlanLimits?.SlotSec,
        c.PlanLimits?.MaxSlots);

    /// <summary>What the server itself allows this side and slot.</summary>
    private static bool ServerBit(PhonePlan? plan, string connectionId, int k)
    {
        // With no server plan on this side every column counts as allowed.
        if (plan is null) return true;
        var mask = plan.Rows.FirstOrDefault(r => r.ConnectionId == connectionId)?.Mask ?? "";
        // A server mask shorter than the column index counts as not allowed there, so columns
        // added past the saved width start refused for paid lines.
        return k < mask.Length && mask[k] == '1';
    }

    /// <summary>
    /// The server plan this side is still compared to. A direct block with a plan of its
    /// own is judged against that; the inherited one is judged against the main plan, or the
    /// line could never get back to exactly what the server holds once inheritance ends.
    /// </summary>
    private static PhonePlan? BaseOf(MyPlanServer server, MyPlanSide side) =>
        side == MyPlanSide.Direct ? server.Direct ?? server.Personal : server.Personal;

    /// <summary>
    /// Can this cell go to 1? Account connections are always allowed.
    /// The direct block is first compared to its own plan. The inherited one answers to
    /// the main plan, so it can go back to yes.
    /// </summary>
    public static bool CellAllowed(MyPlanDraft d, MyPlanSide side, string connectionId, int k)
    {
        var c = d.Connections.FirstOrDefault(x => x.Id == connectionId);
        if (c is null) return false;
        if (k < 0 || k >= d.Of(side).Slots) return false;
        if (!IsPaid(c)) return true;
        return ServerBit(BaseOf(d.Server, side), connectionId, k);
    }

    /// <summary>The grid to show: the direct block before following ends is the main one.</summary>
    public static MyPlanGrid View(MyPlanDraft d, MyPlanSide side) =>
        side == MyPlanSide.Direct && d.DirectFollows ? d.Personal : d.Of(side);

    /// <summary>
    /// Flip one cell. Off is always taken. On may be refused when the server plan
    /// doesn't allow the cell. A refused toggle is left unchanged and Refused says so.
    /// The direct block with no plan of its own starts out on the main one. The first
    /// edit on it makes it its own.
    /// </summary>
    public static MyPlanEdit SetCell(
        MyPlanDraft d, MyPlanSide side, string connectionId, int k, bool on)
    {
        // The first edit on a following direct block copies the main grid into its own; the masks
        // dictionary is copied so later edits never write through to the main plan.
        var dd = side == MyPlanSide.Direct && d.DirectFollows
            ? d with
            {
                DirectFollows = false,
                Direct = new MyPlanGrid(d.Personal.Slots, new Dictionary<string, string>(d.Personal.Masks)),
            }
            : d;

        var grid = dd.Of(side);
        // An unknown connection or a column outside the grid returns the untouched draft, neither
        // changed nor refused.
        if (!grid.Masks.TryGetValue(connectionId, out var m) || k < 0 || k >= grid.Slots)
            return new MyPlanEdit(d, false, false);

        if (on && !CellAllowed(dd, side, connectionId, k))
            return new MyPlanEdit(d, Changed: false, Denied: true);

        // Setting a cell to the value it already has reports no change and returns the original
        // draft, so a no-op on a following direct block does not end following.
        if ((m[k] == '1') == on) return new MyPlanEdit(d, false, false);

        var next = m[..k] + (on ? '1' : '0') + m[(k + 1)..];
        var masks = new Dictionary<string, string>(grid.Masks) { [connectionId] = next };
        return new MyPlanEdit(dd.With(side, grid with { Masks = masks }), true, false);
    }

    /// <summary>
    /// Toggle and say so; reads the shown cell before flipping it.
    /// </summary>
    public static MyPlanEdit Toggle(
        MyPlanDraft d, MyPlanSide side, string connectionId, int k)
    {
        var m = View(d, side).Masks.GetValueOrDefault(connectionId);
        // A missing mask or a column out of range asks for on; SetCell then rejects the
        // out-of-range case.
        return SetCell(d, side, connectionId, k, m is null || k < 0 || k >= m.Length || m[k] != '1');
    }

    /// <summary>
    /// Change how many columns a side has. The masks are cut or padded with
    /// zeros in place. While the direct block follows the main one, the main
    /// one is changed.
    /// </summary>
    public static MyPlanDraft SetSlots(MyPlanDraft d, MyPlanSide side, int slots)
    {
        var n = ClampSlots(slots, d.MaxSlots);
        // Redirecting to the main side keeps the following direct block in step, since it shows
        // the main grid.
        var s = side == MyPlanSide.Direct && d.DirectFollows ? MyPlanSide.Personal : side;
        var grid = d.Of(s);
        // Fit keeps existing bits in place: going from 6 to 8 columns appends "00", going to 4
        // drops the last two.
        var masks = grid.Masks.ToDictionary(kv => kv.Key, kv => Fit(kv.Value, n));
        return d.With(s, new MyPlanGrid(n, masks));
    }

    /// <summary>
    /// What a variant picker would show for this plan — or null when the plan has no
    /// enabled variants. With no active variant the whole-network view is on; otherwise
    /// the active variant's id, name and index are given — or none when it is not found.
    /// </summary>
    public static MyPlanVariantsInfo? VariantsInfo(MyPlanServer server, MyPlanSide side)
    {
        var plan = BaseOf(server, side);
        if (plan is null) return null;

        var enabled = plan.Variants.Count(v => v.Enabled);
        if (enabled == 0) return null;

        var active = plan.ActiveVariantId;
        if (active is null) return new MyPlanVariantsInfo(enabled, true, null, null, -1);

        var index = plan.Variants.ToList().FindIndex(v => v.Id == active);
        // An empty active id and an id not among the variants both give the picker no selection,
        // the same as a missing variant.
        return active.Length == 0 || index < 0
            ? new MyPlanVariantsInfo(enabled, false, null, null, -1)
            : new MyPlanVariantsInfo(enabled, false, active, plan.Variants[index].Name, index);
    }

    /// <summary>
    /// True when the server's direct plan has variants; following the main plan
    /// is refused then.
    /// </summary>
    public static bool DirectLocked(MyPlanDraft d) =>
        d.Server.Direct?.Variants is { Count: > 0 };

    /// <summary>
    /// «This plan follows my plan». Switching back to following throws away what the
    /// line used to have of its own; ending it starts from a copy of the main plan.
    /// Following is refused while the network has variants; see <see cref="DirectLocked"/>.
    /// </summary>
    public static MyPlanDraft SetDirectFollows(MyPlanDraft d, bool follows)
    {
        if (follows == d.DirectFollows) return d;
        // Following is refused while the server's direct plan has variants, and the draft comes
        // back unchanged.
        if (follows && DirectLocked(d)) return d;
        return follows
            ? d with { DirectFollows = true }
            : d with
            {
                DirectFollows = false,
                Direct = new MyPlanGrid(d.Personal.Slots, new Dictionary<string, string>(d.Personal.Masks)),
            };
    }

    /// <summary>
    /// What is wrong with a side, for the notice above its grid.
    /// </summary>
    public static IReadOnlyList<(MyPlanSide Side, MyPlanProblem Problem)> Problems(MyPlanDraft d)
    {
        var list = new List<(MyPlanSide, MyPlanProblem)>();
        foreach (var s in new[] { MyPlanSide.Personal, MyPlanSide.Direct })
        {
            var g = View(d, s);
            // A following direct block shares the main grid, whose emptiness is already reported
            // under the main side, so it is not reported twice.
            if (s == MyPlanSide.Personal || !d.DirectFollows)
            {
                var any = d.Connections.Where(c => c.Enabled).Any(c =>
                    g.Masks.GetValueOrDefault(c.Id, "").Contains('1'));
                if (!any) list.Add((s, MyPlanProblem.Empty));
            }

            // A paid line reaches a column the server plan doesn't.
            // Account connections pass anywhere.
            var basePlan = BaseOf(d.Server, s);
            // The paid check runs for a following direct block as well, measured against the
            // direct base, which can differ from the main plan.
            var paid = d.Connections.Where(IsPaid).Any(c =>
                g.Masks.GetValueOrDefault(c.Id, "")
                    .Select((bit, k) => bit == '1' && !ServerBit(basePlan, c.Id, k))
                    .Any(x => x));
            if (paid) list.Add((s, MyPlanProblem.Paid));
        }
        return list;
    }

    /// <summary>
    /// A side as a PhonePlan: one row per connection in connection order,
    /// rows with no column on left out.
    /// </summary>
    public static PhonePlan PlanOf(MyPlanDraft d, MyPlanSide side)
    {
        var g = View(d, side);
        return new PhonePlan(
            d.SlotSec,
            g.Slots,
            d.Connections
                .Select(c => new PhonePlanRow(c.Id, g.Masks.GetValueOrDefault(c.Id) ?? Zeros(g.Slots)))
                // Drop all-empty rows
                .Where(r => r.Mask.Contains('1'))
                .ToList());
    }

    /// <summary>Whether two plans have the same columns and the same non-empty rows.</summary>
    private static bool SamePlan(PhonePlan? a, PhonePlan b)
    {
        if (a is null) return false;
        if (a.Slots != b.Slots) return false;
        // Rows are compared as sorted "id:mask" strings without empty ones, so row order and
        // all-zero rows never make two plans differ.
        string Rows(PhonePlan p) => string.Join("|",
            p.Rows.Where(r => r.Mask.Contains('1'))
                .Select(r => $"{r.ConnectionId}:{r.Mask}")
                .Order(StringComparer.Ordinal));
        return Rows(a) == Rows(b);
    }

    /// <summary>Implicit all-ones plan at 6 columns (server has no saved plan yet).</summary>
    private static PhonePlan ImplicitAllOf(MyPlanDraft d) =>
        new(d.SlotSec, DefaultSlots,
            d.Connections.Select(c => new PhonePlanRow(c.Id, Ones(DefaultSlots))).ToList());

    /// <summary>
    /// The request the current state implies now. What the line asks for is rebuilt from the masks,
    /// not the way it was set: a column-count change that got switched straight back books nothing.
    /// A side that matches what the server holds sends nothing.
    /// </summary>
    public static MyPlanRequest Request(MyPlanDraft d)
    {
        var personal = PlanOf(d, MyPlanSide.Personal);
        // With nothing saved the server acts as if the plan were all ones at 6 columns, so a draft
        // that still equals that default sends no main plan.
        var equalsServer = SamePlan(d.Server.Personal ?? ImplicitAllOf(d), personal);

        var r = new MyPlanRequest(equalsServer ? null : personal);

        // A following direct block shows the main grid, so its own masks are ignored here and only
        // the inherit flag can be sent.
        if (d.DirectFollows)
        {
            // Declare "inherit the main plan" only when there is still a
            // persisted own plan to be replaced; else inheritance is
            // already the server's truth.
            if (d.Server.Direct is not null) r = r with { SendDirect = true, DirectPlan = null };
        }
        else
        {
            var direct = PlanOf(d, MyPlanSide.Direct);
            // SamePlan is false when the server holds no direct plan, so a direct block that
            // stopped following always sends its own plan.
            if (!SamePlan(d.Server.Direct, direct))
                r = r with { SendDirect = true, DirectPlan = direct };
        }

        return r;
    }

    /// <summary>Any difference from the document the server last spoke.</summary>
    public static bool Dirty(MyPlanDraft d) => !Request(d).IsEmpty;

    /// <summary>
    /// A mask as runs of ON seconds, <c>(fromSec,untilSec)</c>.
    /// </summary>
    public static IReadOnlyList<(int From, int Until)> Runs(string mask, int slotSec = SlotSec)
    {
        var runs = new List<(int, int)>();
        int start = -1;
        // Looping one step past the end closes a run that lasts to the last column, e.g. "0110" at
        // 5 s gives (5,15) and "11" gives (0,10).
        for (var i = 0; i <= mask.Length; i++)
        {
            var on = i < mask.Length && mask[i] == '1';
            if (on && start < 0) start = i;
            if (!on && start >= 0)
            {
                runs.Add((start * slotSec, i * slotSec));
                start = -1;
            }
        }
        return runs;
    }
}
