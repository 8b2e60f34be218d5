namespace VelreVan.Ui.SelfServe;

using VelreVan.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

/// <summary>
/// Секция «АТС» на главной: карточка АТС · Подключить/Оформить · Управление ·
/// Консоль · Стена. Каждая запись — только когда её вход виден в контексте.
/// <para>Доступ к контексту и окнам — через <see cref="PbxHub.For"/>: один хаб
/// на оболочку.</para>
/// </summary>
internal sealed class PbxHomeSection : System.Windows.Controls.UserControl
{
    /// <summary>Иконка консоли (мониторинг).</summary>
    private const string ConsoleGlyph = "\uE9E9";
    /// <summary>Иконка стены.</summary>
    private const string WallGlyph = "\uE80A";

    /// <summary>Порядок входов АТС: карточка, подключение, управление.</summary>
    public static readonly IReadOnlyList<PhoneSsEntry> PbxEntries =
    [
        PhoneSsEntry.PbxCard,
        PhoneSsEntry.PbxSetup,
        PhoneSsEntry.PbxManage,
    ];

    /// <summary>Порядок входов «Табло»: мониторинг, потом стена.</summary>
    public static readonly IReadOnlyList<PhoneSsEntry> BoardEntries =
    [
        PhoneSsEntry.PbxConsole,
        PhoneSsEntry.PbxWall,
    ];

    private readonly PbxHub _hub;
    private readonly System.Windows.Controls.StackPanel _body = new();

    public PbxHomeSection(PhoneShell shell)
    {
        // Every section of the same shell gets the same hub.
        _hub = PbxHub.For(shell);
        Content = _body;

        // Подписка — только пока секция смонтирована.
        Loaded += (_, __) =>
        {
            // Rendered on mount as well, because the hub may already hold a context loaded before
            // this section appeared. Unloaded removes the handler, so a remount adds it only once.
            _hub.Changed += Render;
            Render();
        };
        Unloaded += (_, __) => _hub.Changed -= Render;
    }

    /// <summary>Какую запись оформления показать: оффер, если он виден; иначе
    /// владельцу с самообслуживанием — оформление подключения; иначе ничего.</summary>
    public static PhoneSsEntry? OrderEntry(PhoneSsContext? c)
    {
        if (c is null) return null;
        // An offer wins over provisioning. Provisioning needs kind "owner", the SelfServe
        // capability and its own visibility.
        if (PhoneSsEntry.OrderOffer.Visible(c)) return PhoneSsEntry.OrderOffer;
        if (c.Kind?.Id == "owner"
            && c.Has(PhoneSsCapability.Self)
            && PhoneSsEntry.OrderProvisioning.Visible(c))
            return PhoneSsEntry.OrderProvisioning;
        return null;
    }

    private void Render()
    {
        // Each Changed rebuilds the section from scratch, so nothing from a previous context
        // survives.
        _body.Children.Clear();
        var c = _hub.Ctx;
        if (c is null) return; // контекст не загружен — секция ждёт
        var pbx = PbxEntries.Where(e => e.Visible(c)).ToList();
        var boards = BoardEntries.Where(e => e.Visible(c)).ToList();
        var offer = OrderEntry(c);

        // When nothing is visible, the section stays empty, without even the card.
        if (pbx.Count == 0 && boards.Count == 0 && offer is null) return;

        // Карточка АТС: заголовок с состоянием и подсказка, если АТС не активна.
        if (pbx.Contains(PhoneSsEntry.PbxCard))
        {
            var card = new System.Windows.Controls.StackPanel();
            var pbxState = c.Pbx;
            card.Children.Add(Kit.Text(
                pbxState is null
                    ? SsText.T("ssPbxCardTitle")
                    : $"{SsText.T("ssPbxCardTitle")} · {SsText.T(pbxState.LabelKey)}",
                "Garvora.Text.Section"));
            // The hint appears only for a known state other than Active.
            if (pbxState is not null && pbxState != PhoneSsPbxState.Active)
                card.Children.Add(Kit.Caption(SsText.T(pbxState.HintKey)));
            _body.Children.Add(card.TestId(PhoneUiElements.Id(PhoneUiElement.PbxCard)));
        }

        var chips = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };

        // Оформление: подпись зависит от записи и от состояния АТС.
        if (offer is { } ent)
        {
            // Provisioning always gets its own title. An offer reads as the prospect label while
            // the PBX state is Prospect.
            var label = ent == PhoneSsEntry.OrderProvisioning
                ? SsText.T("ssProvTitle")
                : c.Pbx == PhoneSsPbxState.Prospect
                    ? SsText.T("ssPbxProspect")
                    : SsText.T("ssOfferTitle");
            chips.Children.Add(Chip(label, "\uE710", "home.order", _hub.OpenOrder));
        }

        if (pbx.Contains(PhoneSsEntry.PbxManage))
            chips.Children.Add(Chip(SsText.T("ssManageTitle"), "\uE713", PhoneUiElements.Id(PhoneUiElement.PbxManage), _hub.OpenManage));

        if (boards.Contains(PhoneSsEntry.PbxConsole))
            chips.Children.Add(Chip(SsText.T("brdConsoleTitle"), ConsoleGlyph, PhoneUiElements.Id(PhoneUiElement.PbxConsole), _hub.OpenConsole));
        if (boards.Contains(PhoneSsEntry.PbxWall))
            chips.Children.Add(Chip(SsText.T("brdWallTitle"), WallGlyph, PhoneUiElements.Id(PhoneUiElement.PbxWall), _hub.OpenWall));

        // An empty chip row is not added, so its top margin leaves no gap.
        if (chips.Children.Count > 0)
            _body.Children.Add(chips);

        // Подключение номеров — отдельной основной кнопкой под чипами.
        if (pbx.Contains(PhoneSsEntry.PbxSetup))
        {
            // This goes through OpenManageWeb, so depending on the route it may open the native
            // manage window rather than the web one.
            var gob = Kit.Button(SsText.T("ssSetupCta"), primary: true,
                testId: PhoneUiElements.Id(PhoneUiElement.PbxSetup),
                onClick: () => _hub.OpenManageWeb(VelreVan.Manage.ManagePurpose.Setup, null));
            gob.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            _body.Children.Add(gob);
        }
    }

    private static System.Windows.Controls.Button Chip(string label, string glyph, string testId, System.Action open)
    {
        // Значок слева от подписи, цвет значка — кисть бренда.
        var button = Kit.Button(label, primary: false, testId: testId, onClick: open);
        var icon = new GarvoraIcon { Glyph = glyph, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        // This is a resource reference, so the icon colour follows a later change of the brand
        // brush.
        icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(icon);
        row.Children.Add(new System.Windows.Controls.TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // The label given to Kit.Button is replaced by this icon row.
        button.Content = row;
        button.Margin = new System.Windows.Thickness(0, 4, 8, 0);
        return button;
    }
}
