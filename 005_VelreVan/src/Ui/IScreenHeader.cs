using VelreVan.UiModel;

namespace VelreVan.Ui;

/// <summary>
/// A tab screen that fills the shell's header: which screen it is (its header actions come from
/// PhoneScreens.Header) and what each action runs, null where the screen leaves a button out.
/// </summary>
public interface IScreenHeader
{
    PhoneScreen Screen { get; }

    Action? HeaderAction(PhoneScreenAction a);
}
