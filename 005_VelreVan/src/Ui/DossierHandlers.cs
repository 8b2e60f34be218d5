using System.Windows;

namespace VelreVan.Ui;

/// <summary>The dossier shell's live actions, grouped into one value.</summary>
/// <remarks>Held as one named value through the rebuild chain — one field
/// instead of a long parameter list, so growing the kit touches a single
/// type at every rebuild hop.</remarks>
public sealed record DossierHandlers
{
    /// <summary>
    /// Every handler is required and init-only, so leaving one out fails at compile time. A
    /// with-expression can replace a single handler and still keep the rest of the value.
    /// </summary>
    public required Action Close { get; init; }
    public required Action Answer { get; init; }
    public required Action Decline { get; init; }

    /// <summary>The decline flag's dropdown; receives the element that
    /// anchors it.</summary>
    public required Action<FrameworkElement> DeclineMenu { get; init; }

    public required Action Deflect { get; init; }
    public required Action<bool> Mute { get; init; }
    public required Action Audio { get; init; }
    public required Action End { get; init; }
    public required Action CallBack { get; init; }
    public required Action TaskCallBack { get; init; }

    /// <summary>Click on the number.</summary>
    public required Action NumberCard { get; init; }

    public required Action AllCalls { get; init; }

    /// <summary>The Contacts chip; receives the number.</summary>
    public required Action<string> Business { get; init; }

    /// <summary>Opens the call's file from an inbox/history row click.</summary>
    public required Action<string> OpenCall { get; init; }
}
