/*
 * Builds one phone-directory row for a colleague, group or the user's own entry as a four-column
 * grid: a status strip, name and status text, a call button and a "more" button. The whole grid is
 * wrapped in a clickable button. Build resolves the favourite flag and the menu, then lays out the
 * row. One ContextMenu instance is shared by the "more" button, a click on the row and
 * right-click, so all three show the same items. MenuFor picks its items from whether the entry is
 * the user's own, whether talk is possible and whether a subscriber is set. PresenceText feeds
 * both the visible status caption and the row's accessible name.
 */
using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Core.Support;
using ControlsPrimitives = System.Windows.Controls.Primitives;

namespace VelreVan.Ui;

/// <summary>Строка коллеги/группы: карточка с сайдстрипом, кнопкой звонка, «…» и контекстным меню. Клик по строке
/// открывает меню действий.</summary>
internal static class ColleagueRow
{
    /// <summary>Строка телефонной книги. <c>menu</c> — готовое меню (иначе строится <see cref="MenuFor"/>);
    /// <c>compact</c> — компактный режим (без «в разговоре с …»).</summary>
    public static UIElement Build(PhoneShell shell, PhoneDirectoryEntry e, bool compact = false,
        bool? favorite = null, ContextMenu? menu = null)
    {
        PhoneUiPrefs p = shell.View;
        // InCall is nullable and is compared with true, so null counts as not in a call. Live
        // drives the red strip, the bold name and the "in call since" suffix.
        bool live = e.InCall == true || e.Presence == "talking";
        // An explicit favorite argument wins. Otherwise the extension is looked up in the
        // favourites of the current Sub, and with no Sub the row is not a favourite.
        bool isFavorite = favorite ?? (shell.Host.Sub is { } fs && shell.Host.Prefs.Favorites(fs).Contains(e.Extension));
        // A caller-supplied menu is reused as given, so its items are not rebuilt per row.
        ContextMenu m = menu ?? MenuFor(shell, e);
        Grid g = new() { MinHeight = 64 };
        // Column layout: 0 is a 4 px strip, 1 takes the remaining width, 2 holds the call button
        // and 3 the "more" button. The strip has no SetColumn, so it stays in column 0.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });   // garvora-ok(in)
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // When the row is not live the strip is transparent rather than removed, so the text keeps
        // the same offset on every row.
        Border strip = new() { Background = live ? Kit.Red : System.Windows.Media.Brushes.Transparent, CornerRadius = new CornerRadius(2) };   // garvora-ok(in)
        g.Children.Add(strip);
        StackPanel mid = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 8, 0, 8) };          // garvora-ok(in)
        StackPanel title = new() { Orientation = Orientation.Horizontal };
        if (isFavorite)
        {
            GarvoraIcon star = new() { Glyph = "\uE735", Margin = new Thickness(0, 0, 4, 0), FontSize = 14 };   // garvora-ok(in)
            star.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            title.Children.Add(star);
        }
        TextBlock t = Kit.Text(e.Name, "Garvora.Text.Title");
        // Trimming with no wrap keeps a long name on one line, so the row does not grow past its
        // 64 px minimum.
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.TextWrapping = TextWrapping.NoWrap;
        if (live)
        {
            t.FontWeight = System.Windows.FontWeights.Bold;
        }
        title.Children.Add(t);
        mid.Children.Add(title);
        // The caption always shows the extension; the user's own entry gets the "you" mark
        // appended.
        mid.Children.Add(Kit.Caption(e.Me ? PhoneStrings.InternalNumber(e.Extension) + " · " + PhoneStrings.YouMark : PhoneStrings.InternalNumber(e.Extension)));
        // The user's own entry gets no presence dot or status line, and no call button.
        if (!e.Me)
        {
            string st = PresenceText(e);
            // «в разговоре с hh:mm» — не в компактном режиме; время приходит с сервера, показ в локали устройства.
            if (!compact && p.Visible(PhoneUiElement.ContactsColleagueSince, true, true) && e.Since is { } since && live
                && System.DateTimeOffset.TryParse(since, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out System.DateTimeOffset sinceAt))
            {
                // The suffix is added only when the row is not compact, the element is visible,
                // Since is set, the entry is live and the parse succeeds; otherwise the status is
                // left plain. A Since without an offset is read as UTC, so 09:15 shows as 12:15 on
                // a device at UTC+3, in the culture's short-time format.
                st += " · " + PhoneStrings.PresenceInCallSince(sinceAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture));
            }
            StackPanel statusRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            statusRow.Children.Add(Kit.PresenceDot(e.Presence));
            statusRow.Children.Add(Kit.Caption(st));
            mid.Children.Add(statusRow);
        }
        Grid.SetColumn(mid, 1);
        g.Children.Add(mid);
        if (!e.Me)
        {
            // The automation id embeds the extension, giving one distinct call button per row.
            Button call = PhoneChips.RoundCall(PhoneStrings.Call, "call_" + e.Extension,
                () => shell.Dial(e.Extension, e.Name), 48);
            Grid.SetColumn(call, 2);
            g.Children.Add(call);
        }
        Button more = MoreButton(m);
        Grid.SetColumn(more, 3);
        g.Children.Add(more);
        if (e.Me)
        {
            g.TestId(PhoneUiElements.Id(PhoneUiElement.HomeIdentity));
        }
        // The accessible name repeats what the row shows, e.g. the name, a comma and the presence
        // text.
        string rowName = e.Me ? e.Name + ", " + PhoneStrings.YouMark : e.Name + ", " + PresenceText(e);
        // A click on the row opens the same menu, placed below the whole grid.
        Button? clickable = CallsView.Clickable(g, "colleague_" + e.Extension, rowName, () => Open(m, g));
        // Assigning ContextMenu also makes right-click open the shared menu.
        clickable!.ContextMenu = m;
        return clickable;
    }

    /// <summary>Кнопка «Ещё» (⋯) в строке. Ключ стиля — <c>Garvora.Style.IconButton</c>.</summary>
    public static Button MoreButton(ContextMenu menu)
    {
        Button more = new()
        {
            Content = new GarvoraIcon { Concept = "more" },   // garvora-ok(in) — меню в коде
            ToolTip = PhoneStrings.More, VerticalAlignment = VerticalAlignment.Center   // garvora-ok(in)
        };
        // A resource reference rather than a fixed style lets the button follow later changes to
        // that resource.
        more.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        more.TestId(PhoneUiElements.Id(PhoneUiElement.ContactsRowMenu));
        // The content is only an icon, so screen readers get the name from here.
        AutomationProperties.SetName(more, PhoneStrings.More);
        more.Click += (_, _) => Open(menu, more);
        return more;
    }

    /// <summary>Открывает меню под элементом <paramref name="at"/> («…» или клик по строке).</summary>
    public static void Open(ContextMenu menu, UIElement at)
    {
        // The placement target is set on every call because one menu may be opened from either the
        // row or the "more" button.
        menu.PlacementTarget = at;
        menu.Placement = ControlsPrimitives.PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>Контекстное меню строки: звонок, разговор (если доступен), избранное, копирование номера и
    /// напоминания.</summary>
    public static ContextMenu MenuFor(PhoneShell shell, PhoneDirectoryEntry e)
    {
        ContextMenu m = new();
        // With no Sub there is no favourites list, so the favourite item is left out.
        string? sub = shell.Host.Sub;
        if (!e.Me)
        {
            MenuItem call = new() { Header = PhoneStrings.Call };
            call.Click += (_, _) => shell.Dial(e.Extension, e.Name);
            m.Items.Add(call);
            // The talk item appears only when a talk service exists and accepts this extension.
            if (shell.Host.Talk is { } talk && talk.CanTalkTo(e.Extension))
            {
                MenuItem talkItem = new() { Header = PhoneStrings.CtrTkCall };
                talkItem.TestId("talk-action");
                talkItem.Click += (_, _) => TalkUi.Start(shell, e.Extension);
                m.Items.Add(talkItem);
            }
        }
        if (sub is not null && !e.Me)
        {
            // The header is fixed when the menu is built, so it reflects the favourite state at
            // that moment.
            bool fav = shell.Host.Prefs.Favorites(sub).Contains(e.Extension);
            MenuItem favItem = new() { Header = fav ? PhoneStrings.FavRemove : PhoneStrings.FavAdd };
            favItem.Click += (_, _) =>
            {
                ColleagueOrderUi.Toggle(shell.Host, e.Extension);
                // The directory refresh is started without awaiting it, so the click handler
                // returns at once.
                _ = shell.Data.RefreshDirectoryAsync();
            };
            m.Items.Add(favItem);
        }
        // Copying the number is offered for every entry, including the user's own.
        MenuItem copy = new() { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => ContactsView.Copy(shell, e.Extension);
        m.Items.Add(copy);
        if (!e.Me)
        {
            RemindLaterUi.AddMenuItems(shell, m, e);
        }
        return m;
    }

    /// <summary>Текст присутствия для строки.</summary>
    public static string PresenceText(PhoneDirectoryEntry e)
    {
        // Kind is checked before presence, so groups, rooms and bots never show a call state.
        if (e.Kind == "group" || e.Kind == "room")
        {
            return PhoneStrings.PresenceGroup;
        }
        if (e.Kind == "bot")
        {
            return PhoneStrings.PresenceAssistant;
        }
        return e.Presence switch
        {
            "free" => PhoneStrings.PresenceAvailable,
            "ringing" => e.Direction == "out" ? PhoneStrings.PresenceDialing : PhoneStrings.PresenceRinging,
            "talking" => PhoneStrings.PresenceInCall,
            "paused" => PhoneStrings.PresenceAway,
            "dnd" => PhoneStrings.Dnd,
            "offline" => PhoneStrings.PresenceOffline,
            _ => PhoneStrings.PresenceUnknown
        };
    }

}
