using System.Windows;
using System.Windows.Controls;
using VelreVan.LocalSip;

namespace VelreVan.Ui;

/// <summary>Options for a <see cref="BlfView"/> board: embedding, filter scope, custom rows and menus, and the
/// empty state. Null = the default board. Records support <c>with</c>, so <c>with { GarvoraRow = …, Trailing = … }</c> just works.</summary>
public sealed record BlfBoardOptions
{
    /// <summary>No top bar — the board is the whole panel.</summary>
    public bool Embedded
    {
        get; init;
    }
    /// <summary>The scope of the board's kind chips.</summary>
    public string? KindsId
    {
        get; init;
    }
    /// <summary>Per-board persistence key of a kind toggle.</summary>
    public System.Func<LampFilter, string>? FilterId
    {
        get; init;
    }
    /// <summary>The row filter.</summary>
    public System.Func<string>? Query
    {
        get; init;
    }
    /// <summary>
    /// Each option is a function, so it is evaluated on each call rather than fixed when the record
    /// is built. An unset one is null.
    /// </summary>
    public System.Func<LampFilter, bool>? FilterShown
    {
        get; init;
    }
    public System.Func<IEnumerable<UIElement>>? Trailing
    {
        get; init;
    }
    /// <summary>
    /// The custom row and its menu both get the row's action list, so they can offer the same
    /// actions.
    /// </summary>
    public System.Func<LampRow, IReadOnlyList<SipMode.RowAction>, FrameworkElement>? GarvoraRow
    {
        get; init;
    }
    public System.Func<LampRow, IReadOnlyList<SipMode.RowAction>, ContextMenu>? GarvoraMenu
    {
        get; init;
    }
    public System.Func<string, bool, UIElement>? Empty
    {
        get; init;
    }
}
