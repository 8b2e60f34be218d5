/*
 * Builds the PBX block of the self-service home screen from the context held by the shell's shared
 * PbxHub. The section listens to the hub's Changed event only while it is loaded. Each Render
 * clears every child and rebuilds the block: an optional status card, a row of chips for the
 * order, manage, console and wall entries, and a setup button. Each part appears only when its
 * entry's own Visible check passes for the current context, so a missing context or no visible
 * entry leaves the section empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage;
using VelreVan.SelfServe;
using Garvora.UI.Controls;
using VelreVan.UiModel;

namespace VelreVan.Ui.SelfServe;

internal sealed class PbxHomeSection : UserControl
{
    private readonly PbxHub _hub;

    public PbxHomeSection(PhoneShell shell)
    {
        _hub = PbxHub.For(shell);
        Content = _body;
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the per-shell hub from holding
        // a detached section. The immediate Render picks up any change raised while the section
        // was unloaded.
        Loaded += (_, _) =>
        {
            _hub.Changed += Render;
            Render();
        };
        Unloaded += (_, _) => _hub.Changed -= Render;
    }

    /// <summary>
    /// The offer wins whenever it is visible. The provisioning entry needs the "owner" kind, the
    /// PbxBoard capability and its own visibility. A null context, or a context that meets neither
    /// case, returns null, which hides the order chip.
    /// </summary>
    public static PhoneSsEntry? OrderEntry(PhoneSsContext? c)
    {
        if (c == null) return null;
        if (PhoneSsEntry.OrderOffer.Visible(c)) return PhoneSsEntry.OrderOffer;
        if (c.Kind?.Id == "owner" && c.Has(PhoneSsCapability.PbxBoard) && PhoneSsEntry.OrderProvisioning.Visible(c))
            return PhoneSsEntry.OrderProvisioning;
        return null;
    }

    public static readonly IReadOnlyList<PhoneSsEntry> PbxEntries =
        [PhoneSsEntry.PbxCard, PhoneSsEntry.PbxSetup, PhoneSsEntry.PbxManage];

    public static readonly IReadOnlyList<PhoneSsEntry> BoardEntries =
        [PhoneSsEntry.PbxConsole, PhoneSsEntry.PbxWall];

    private const string ConsoleGlyph = "\uE9E9";
    private const string WallGlyph = "\uE80A";

    private readonly StackPanel _body = new();

    private void Render()
    {
        _body.Children.Clear();
        var c = _hub.Ctx;
        if (c == null) return;

        var pbx = PbxEntries.Where(e => e.Visible(c)).ToList();
        var board = BoardEntries.Where(e => e.Visible(c)).ToList();

        var order = OrderEntry(c);

        // When nothing is visible the section stays blank instead of showing an empty card.
        if (pbx.Count == 0 && board.Count == 0 && order == null) return;

        if (pbx.Contains(PhoneSsEntry.PbxCard))
        {
            var stack = new StackPanel();

            // У неактивного состояния под заголовком — подсказка с причиной.
            var pbxState = c.Pbx;
            // With no PBX state the title stands alone; otherwise the state's label is appended
            // after a middle dot.
            stack.Children.Add(Kit.Text(pbxState == null ? SsText.T("ssPbxCardTitle") : SsText.T("ssPbxCardTitle") + " · " + SsText.T(pbxState.LabelKey),
                "Garvora.Text.Section"));
            if (pbxState != null && pbxState != PhoneSsPbxState.Active) stack.Children.Add(Kit.Caption(SsText.T(pbxState.HintKey)));

            _body.Children.Add(stack.TestId(PhoneUiElements.Id(PhoneUiElement.PbxCard)));
        }

        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        if (order != null)
        {
            // Provisioning gets its own title. For the offer, the Prospect state gets a separate
            // label and every other state gets the generic offer title.
            var label = order == VelreVan.SelfServe.PhoneSsEntry.OrderProvisioning
                ? SsText.T("ssProvTitle")
                : c.Pbx == PhoneSsPbxState.Prospect ? SsText.T("ssPbxProspect") : SsText.T("ssOfferTitle");
            chips.Children.Add(Chip(label, "\uE710", "home.order",
                _hub.OpenOrder));
        }
        if (pbx.Contains(PhoneSsEntry.PbxManage))
            chips.Children.Add(Chip(SsText.T("ssManageTitle"), "\uE713", PhoneUiElements.Id(PhoneUiElement.ManageOpen),
                _hub.OpenManage));
        if (board.Contains(PhoneSsEntry.PbxConsole))
            chips.Children.Add(Chip(SsText.T("brdConsoleTitle"), ConsoleGlyph, PhoneUiElements.Id(PhoneUiElement.BoardConsoleOpen),
                _hub.OpenConsole));
        if (board.Contains(PhoneSsEntry.PbxWall))
            chips.Children.Add(Chip(SsText.T("brdWallTitle"), WallGlyph, PhoneUiElements.Id(PhoneUiElement.BoardWallOpen),
                _hub.OpenWall));
        // An empty WrapPanel is not added, so its top margin never leaves a gap.
        if (chips.Children.Count > 0) _body.Children.Add(chips);
        if (pbx.Contains(PhoneSsEntry.PbxSetup))
        {
            var cta = Kit.Button(SsText.T("ssSetupCta"), true, PhoneUiElements.Id(PhoneUiElement.ManageConnectOpen),
                () => _hub.OpenManageWeb(ManagePurpose.Connect, null));
            cta.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(cta);
        }

    }

    /// <summary>
    /// Reuses the kit button for the click action and test id, then replaces its content with an
    /// icon-and-label row. The icon colour is a resource reference to the brand brush, so it
    /// follows later changes to that resource.
    /// </summary>
    private static Button Chip(string label, string glyph, string testId, Action open)
    {
        var button = Kit.Button(label, false, testId, open);

        var icon = new GarvoraIcon { Glyph = glyph, Margin = new Thickness(0, 0, 8, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        button.Content = row;
        button.Margin = new Thickness(0, 4, 8, 0);
        return button;
    }
}
