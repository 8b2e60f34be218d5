using System.Collections.Immutable;

namespace VelreVan.MyPlan;

/// <summary>
/// One of the user's personal actions and whether the card shows it.
/// </summary>
/// <param name="Id">The action's id on the server.</param>
/// <param name="Kind">The `kind` the action runs on a line.</param>
/// <param name="Enabled">Whether the card shows the action.</param>
public sealed record MyPlanConnection(string Id, string Kind, bool Enabled)
{
    /// <summary>The connection for a server one.</summary>
    public static MyPlanConnection Of(Api.PhoneMyConnection c) => new(c.Id, c.Kind, c.Enabled);
}

/// <summary>
/// The plan's server half, read only on screen.
/// </summary>
public sealed record MyPlanServer(Api.PhonePlan? Personal = null, Api.PhonePlan? Direct = null);

/// <summary>
/// One grid — a line's cells and answer masks. A change is a new record.
/// </summary>
/// <param name="Slots">The grid's cell count.</param>
/// <param name="Masks">The answer masks.</param>
public sealed record MyPlanGrid(int Slots, IReadOnlyDictionary<string, string> Masks);

/// <summary>
/// The plan being edited — a fresh immutable value on every change, nothing
/// sent to the server until Save.
/// </summary>
/// <param name="SlotSec">The length of one cell, in seconds.</param>
/// <param name="MaxSlots">The grid width cap.</param>
/// <param name="Connections">The user's personal actions.</param>
/// <param name="Server">The plan the server holds, what the screen shows behind the draft.</param>
/// <param name="Personal">The personal grid.</param>
/// <param name="Direct">The direct grid.</param>
/// <param name="DirectFollows">Whether the direct grid follows the personal one.</param>
public sealed record MyPlanDraft(
    int SlotSec,
    int MaxSlots,
    IReadOnlyList<MyPlanConnection> Connections,
    MyPlanServer Server,
    MyPlanGrid Personal,
    MyPlanGrid Direct,
    bool DirectFollows)
{
    /// <summary>One side's grid.</summary>
    public MyPlanGrid Of(MyPlanSide side) => side == MyPlanSide.Direct ? Direct : Personal;

    /// <summary>The draft with one side's grid replaced.</summary>
    internal MyPlanDraft With(MyPlanSide side, MyPlanGrid grid) =>
        side == MyPlanSide.Direct ? this with { Direct = grid } : this with { Personal = grid };
}

/// <summary>
/// The result of one edit — the new state, whether anything changed, and
/// whether the controller refused it.
/// </summary>
/// <param name="Draft">The draft after the edit, as given when nothing changed.</param>
/// <param name="Changed">Whether a gesture applied.</param>
/// <param name="Denied">Whether the controller refused the edit.</param>
public sealed record MyPlanEdit(MyPlanDraft Draft, bool Changed, bool Denied);

/// <summary>
/// The draft's variants — how many there are and the live one.
/// </summary>
/// <param name="Count">How many the main panel holds.</param>
/// <param name="NowUnknown">Whether the line sits on a custom set.</param>
/// <param name="NowId">The live (or being created) variant's id.</param>
/// <param name="NowName">The live variant's name (or the chosen one's).</param>
/// <param name="NowIndex">The live variant's index, or -1 off any variant.</param>
public sealed record MyPlanVariantsInfo(
    int Count,
    bool NowUnknown,
    string? NowId = null,
    string? NowName = null,
    int NowIndex = -1);
