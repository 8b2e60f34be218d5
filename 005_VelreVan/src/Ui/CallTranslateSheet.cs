namespace VelreVan.Ui;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using VelreVan.CallTranslate;
using VelreVan.Strings;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Controls.Svg;

/// <summary>The call-bar translation surface. One <see cref="UserControl" /> with two pages — the
/// translate card and the language picker — so a flyout can swap between them without spawning a
/// window. It drives the hub's session for <see cref="_callId" /> and listens to the hub's changes,
/// so the buttons drive that session and the live state lands here without a poll. It never
/// creates a session and never starts a probe — the call bar owns both.</summary>
internal sealed class CallTranslateSheet : UserControl {
  /// <summary>Segoe Fluent Icons run that carries the generic translate mark.</summary>
  internal const string TranslateGlyph = "\uE774";

  private readonly CallTranslateHub _hub;
  private readonly string _callId;
  private readonly Action _close;
  private readonly StackPanel _body = new();
  private readonly TextBox _search = new() { FontSize = 16, MinHeight = 36 };
  private readonly StackPanel _list = new();
  private bool? _pickGuest; // null = card page; otherwise the leg a picker edits
  private bool _renderQueued;
  private Dictionary<string, string> _names = new();

  public CallTranslateSheet(CallTranslateHub hub, string callId, Action close) {
    _hub = hub;
    _callId = callId;
    _close = close;
    this.TestId("translate-sheet").A11yName(PhoneStrings.CtrTitle);
    _search.TestId("translate-search").A11yName(PhoneStrings.CtrSearch);
    _search.TextChanged += (_, _) => RenderList();

    Content = new ScrollViewer {
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      Content = new Border { Padding = new Thickness(16, 12, 20, 16), Child = _body }
    };
    // Subscribing on Loaded and unsubscribing on Unloaded keeps the hub from holding a detached
    // sheet alive, and pairs each attach with one detach if the sheet is shown again.
    Loaded += (_, _) => _hub.Changed += QueueRender;
    Unloaded += (_, _) => {
      _hub.Changed -= QueueRender;
      // Leaving the sheet disarms the session, so a sheet that is closed by any route does not
      // leave it armed.
      Session?.Disarm();
    };
    RenderMain();
  }

  private TranslateUi? Ui => _hub.For(_callId)?.Ui;
  private CallTranslateSession? Session => _hub.For(_callId);

  /// <summary>A display write (including an interpreter line's echo-back) re-renders the card so
  /// the explained reason, the chips and the readiness line track the session. The picker owns its
  /// own list; a tick landing mid-pick is dropped unless it closes the sheet — the next write replays the
  /// whole set. Coalesced to one render per dispatcher turn, so a burst of writes costs one render.</summary>
  private void QueueRender() {
    // While the picker is open a change only acts if it closes the sheet; returning to the
    // card calls RenderMain directly, so the card never shows stale state from a dropped tick.
    if (_renderQueued) {
      return;
    }

    _renderQueued = true;
    // The flag is cleared inside the posted callback, so every change before the dispatcher runs
    // folds into this one render; clearing it earlier would queue a second render for the same
    // burst.
    Dispatcher.BeginInvoke(() => {
      _renderQueued = false;
      // Checked again because the user may have opened the picker between the post and the
      // dispatcher turn; rendering the card then would wipe the picker's body, unless the sheet
      // is closing.
      if (_pickGuest is null || Ui?.CloseSheet == true) {
        ShowMain();
      }
    });
  }

  private void RenderMain() {
    _body.Children.Clear();
    _body.Children.Add(Kit.Text(PhoneStrings.CtrTitle, "Garvora.Text.Title"));
    // With no session for this call the card shows only the unavailable line and Done; no row or
    // button can act on a missing session.
    if (Ui is not { } u) {
      _body.Children.Add(Kit.Text(PhoneStrings.CtrUnavailable, "Garvora.Text.Body", 8).TestId("translate-state"));
      _body.Children.Add(DoneButton());
      return;
    }

    // The bar hid mid-pick: leave the sheet. Posted to the dispatcher, so the sheet Hide lands on
    // the next message pump (and a FadeOutAndHide still resolves).
    if (u.CloseSheet) {
      // Disarm runs before the close is posted, so the session is released even if the posted
      // close is delayed; the card still renders this pass beneath the closing sheet.
      Session?.Disarm();
      Dispatcher.BeginInvoke(_close);
    }

    _body.Children.Add(Kit.Caption(PhoneStrings.CtrIntro));
    var myRow = Kit.NavRow(PhoneStrings.CtrMyLang, _hub.LangName(u.MyLang),
      "translate-my-lang", () => ShowPicker(false),
      trailing: t => LanguageFlag.WithText(u.MyLang, t));
    // Both language rows lock while the session is busy, so a pick cannot land between a request
    // and its outcome.
    myRow.IsEnabled = !u.Busy;
    _body.Children.Add(myRow);
    var guestRow = Kit.NavRow(PhoneStrings.CtrGuestLang,
      u.GuestLang == "auto" ? PhoneStrings.CtrAuto : _hub.LangName(u.GuestLang),
      "translate-guest-lang", () => ShowPicker(true),
      trailing: t => LanguageFlag.WithText(u.GuestLang, t));
    guestRow.IsEnabled = !u.Busy;
    _body.Children.Add(guestRow);

    if (u.GuestLang == "auto") {
      var detect = Kit.Caption(u.Detected is { } d
        ? PhoneStrings.CtrAutoDetected(_hub.LangName(d))
        : PhoneStrings.CtrAutoWaiting, 2);
      detect.Margin = new Thickness(16, 0, 0, 4);
      _body.Children.Add(detect.TestId("translate-detected"));
    }

    _body.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });
    var pair = PhoneTranslateStates.IsActive(u.State);
    // The disclosure shows only while no pair is active; once live it would repeat what the caller
    // has already heard.
    if ((u.Status?.Disclose == true) && !pair) {
      _body.Children.Add(Kit.Caption(PhoneStrings.CtrDisclose));
    }

    if (CallTranslateLogic.Price(u.Status?.ChargePerMinuteUsd) is { } price) {
      _body.Children.Add(Kit.Caption(PhoneStrings.CtrPrice(price)));
    }

    _body.Children.Add(TranslateButton(u));
    if (StateText(u) is { } stateLine) {
      _body.Children.Add(stateLine);
    }

    if (u.SourceLabelKey is { } sourceKey) {
      var source = Kit.Caption(PhoneStrings.Table.Get(sourceKey), 0).TestId("translate-source");
      source.TextWrapping = TextWrapping.Wrap; // a long failure sentence must wrap, not clip
      _body.Children.Add(source);
    }

    _body.Children.Add(DoneButton());
  }

  private Button TranslateButton(TranslateUi u) {
    var b = u.Button;
    var label = PhoneStrings.Table.Get(PhoneTranslateButtons.LabelKey(b.Kind));
    var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    if (!PhoneTranslateButtons.Progress(b.Kind)) {
      content.Children.Add(new GarvoraIcon {
        Glyph = b.Kind == PhoneTranslateButton.TurnOff ? "\uE72C" : TranslateGlyph,
        VerticalAlignment = VerticalAlignment.Center
      });
    } else {
      content.Children.Add(new Spinner { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
    }

    content.Children.Add(new TextBlock { Text = label, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
    // Copied to a local so the click acts on the turn-on value of the render that drew this
    // button, not a later one.
    var turnOn = b.TurnOn;
    var button = Kit.Button(label, PhoneTranslateButtons.Style(b.Kind) == PhoneTranslateButtonStyle.Primary, "translate-button",
      () => Session?.SetOnAsync(turnOn));
    button.Content = content;
    (button.HorizontalAlignment, button.MinHeight) = (HorizontalAlignment.Stretch, 44);
    button.Margin = new Thickness(0, 12, 0, 4);
    button.IsEnabled = b.Enabled;
    return button;
  }

  private static TextBlock? StateText(TranslateUi u) {
    // While a pair is active an explained entry is skipped, so the arms below decide the line;
    // their order sets priority, message over stuck over switching over connecting.
    var active = PhoneTranslateStates.IsActive(u.State); // a bar error over a live pair never masks it
    (string Text, bool Error)? line = u switch {
      { Entry: TranslateEntry.Explained explained } when !active => (PhoneStrings.Table.Get(explained.LabelKey), false),
      { MessageKey: { } message } => (PhoneStrings.Table.Get(message), true),
      { Stuck: true } => (PhoneStrings.CtrStateError, true),
      { Switching: true } => (PhoneStrings.CtrSwitching, false),
      { State: PhoneTranslateState.Starting or PhoneTranslateState.Stopping } =>
        (PhoneStrings.Table.Get(PhoneTranslateStates.LabelKey(u.State)), u.State == PhoneTranslateState.Stopping),
      _ => null
    };
    if (line is not { } l) {
      return null;
    }

    var text = Kit.Caption(l.Text, 0).TestId("translate-state");
    text.TextWrapping = TextWrapping.Wrap;
    if (l.Error) {
      text.Foreground = Kit.Red;
    }

    // A connecting/switching line becomes ready/live without a click, so it announces itself.
    AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
    return text;
  }

  private Button DoneButton() {
    var done = Kit.Button(PhoneStrings.CtrDone, false, "translate-done", _close);
    done.HorizontalAlignment = HorizontalAlignment.Right;
    done.Margin = new Thickness(0, 12, 0, 0);
    return done;
  }

  private void ShowPicker(bool guest) {
    _pickGuest = guest;
    _body.Children.Clear();
    var back = Kit.TextButton($"‹ {(guest ? PhoneStrings.CtrGuestLang : PhoneStrings.CtrMyLang)}",
      "translate-picker-back", ShowMain);
    back.HorizontalAlignment = HorizontalAlignment.Left; // an HStretch back reads as an install banner
    var holder = new StackPanel();
    holder.Children.Add(back);
    holder.Children.Add(Kit.Caption(PhoneStrings.CtrSearch, 8));
    var ui = _hub.UiTag;
    // Names are built once per picker open in the current UI language, so filtering per keystroke
    // looks names up rather than recomputing labels; every listed code must have an entry or the
    // lookup throws.
    _names = CallTranslateLanguages.All.ToDictionary(l => l.Code, l => CallTranslateLogic.Label(l, ui));
    // Clearing the search fires TextChanged, which redraws the list once more; the names map is
    // filled first so that redraw finds every code.
    _search.Text = "";
    holder.Children.Add(_search);
    holder.Children.Add(_list);
    _body.Children.Add(TaskGroup.Of(holder, "translate-picker", PhoneStrings.CtrPickTitle));
    RenderList();
    // Focus is posted at Input priority so it runs after the new body is laid out; focusing at
    // once would target a box not yet in the visual tree.
    Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _search.Focus());
  }

  private void ShowMain() {
    _pickGuest = null;
    RenderMain();
  }

  private void RenderList() {
    // A search keystroke also fires on the card page; without a picker leg or a session there is
    // no list to draw.
    if (_pickGuest is not { } guest || Session is not { } session) {
      return;
    }

    _list.Children.Clear();
    var current = guest ? session.Ui.GuestLang : session.Ui.MyLang;
    var names = _names;
    var pick = CallTranslateLogic.Pick(_hub.Recent, _search.Text, l => names[l.Code]);
    // Auto is offered only for the caller's leg and only with an empty search, so a typed filter
    // never shows a row that matches no name.
    if (guest && _search.Text.Trim().Length == 0) {
      _list.Children.Add(Row(PhoneStrings.CtrAuto, current == "auto", "translate-lang-auto", "auto"));
    }

    if (pick.Recent.Count > 0) {
      _list.Children.Add(Kit.Label(PhoneStrings.CtrRecent, 12));
      foreach (var l in pick.Recent) {
        // Recent rows get a "-recent" suffix so their test ids differ from the same language's row
        // in the full list below.
        _list.Children.Add(Row(names[l.Code], l.Code == current, $"{PhoneTranslateModel.AnchorLang(l.Code)}-recent", l.Code));
      }

      _list.Children.Add(Kit.Label(PhoneStrings.CtrAllLangs, 12));
    }

    foreach (var l in pick.All) {
      _list.Children.Add(Row(names[l.Code], l.Code == current, PhoneTranslateModel.AnchorLang(l.Code), l.Code));
    }

    // The no-match line depends only on the full list being empty, so it can appear beneath
    // matching recent rows.
    if (pick.All.Count == 0) {
      _list.Children.Add(Kit.Caption(PhoneStrings.CtrNoMatch, 12));
    }
  }

  private Button Row(string title, bool selected, string testId, string code)
    => LangRow(title, selected, testId, code, () => Pick(code));

  /// <summary>One flag-led row — the translate picker and the VoIP number picker share it.</summary>
  internal static Button LangRow(string title, bool selected, string testId, string flag, Action pick) {
    var content = new DockPanel { LastChildFill = true };
    if (selected) {
      var check = Kit.Text("✓", "Garvora.Text.Section");
      check.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Accent.Brush");
      DockPanel.SetDock(check, Dock.Right);
      content.Children.Add(check);
    }

    var glyph = LanguageFlag.Of(flag);
    glyph.Margin = new Thickness(0, 0, 12, 0);
    DockPanel.SetDock(glyph, Dock.Left);
    content.Children.Add(glyph);
    content.Children.Add(Kit.Text(title));
    Button button = new() {
      Content = content, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
      HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
      Padding = new Thickness(8, 6, 8, 6), MinHeight = 44
    };
    if (selected) {
      button.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
    }

    button.TestId(testId).A11yName(title);
    // An unselected row gets an empty status so nothing extra is announced for it.
    AutomationProperties.SetItemStatus(button, selected ? "✓" : ""); // a selected row announces as checked
    button.Click += (_, _) => pick();
    return button;
  }

  private void Pick(string code) {
    if (Session is not { } session || _pickGuest is not { } guest) {
      return;
    }

    if (!guest) {
      // The pick call is not awaited; the card renders straight away and the outcome arrives later
      // through the hub's change event.
      session.PickMineAsync(code);
    } else {
      session.PickGuestAsync(code);
    }

    ShowMain();
  }
}
