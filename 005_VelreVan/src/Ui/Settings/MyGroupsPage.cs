/*
 * Lists the user's groups from the HomeData snapshot that this screen shares with the home screen.
 * Render shows either a "no groups" text or a QueuesCard, based on HomeRules.ShowQueues, and each
 * Changed event from the snapshot re-renders the page on its dispatcher. If there are no queues
 * yet, the first Render shows a loading caption and asks the shared store to refresh, so both
 * screens get the same result.
 */
using Garvora.UI.Controls;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.UiModel;

namespace VelreVan.Ui.Settings;

/// <summary>Карточка-подробность «Мои группы»: список групп из общего снимка
/// <see cref="HomeData"/>, который экран делит с Главной.</summary>
public sealed class MyGroupsPage : PhonePage
{
    /// <summary>
    /// Makes sure the first refresh is asked for only once; later renders with no queues go on to
    /// the blocks.
    /// </summary>
    private bool _asked;

    public MyGroupsPage(PhoneShell shell)
        : base(shell, PhoneScreen.MyGroups, "my_groups_screen") { }

    public override Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "refresh" ? () => HomeData.For(Shell).RefreshAsync() : null;

    protected override void Attach() => HomeData.For(Shell).Changed += OnChanged;

    protected override void Detach() => HomeData.For(Shell).Changed -= OnChanged;

    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        Body.Children.Clear();
        var queues = HomeData.For(Shell).Queues;
        if (queues is null && !_asked)
        {
            _asked = true;
            Body.Children.Add(Kit.Caption(Garvora.UI.Strings.UiStrings.Loading));
            // Первичный запрос — тоже в снимковое хранилище: экран и Главная делят один результат.
            _ = HomeData.For(Shell).RefreshAsync().ContinueWith(
                _ => Dispatcher.BeginInvoke(Render),
                TaskScheduler.Default
            );
            return;
        }
        foreach (var block in PhoneScreens.Blocks(PhoneScreen.MyGroups))
            switch (block.TestId)
            {
                case "no_groups":
                    // Both blocks test the same predicate, so at most one of them is shown.
                    if (!HomeRules.ShowQueues(queues))
                        Body.Children.Add(Kit.Text(PhoneStrings.NoGroups).TestId("no_groups"));
                    break;
                case "home.groups":
                    if (HomeRules.ShowQueues(queues))
                        Body.Children.Add(new QueuesCard(Shell, always: true));
                    break;
            }
    }
}
