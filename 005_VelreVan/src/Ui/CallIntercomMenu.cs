using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>В звонке — подключить ресепшн. Меню, а не кнопка на ленте: в звонке и так двенадцать ключей, а сервис звонит считанные разы за смену.</summary>
internal sealed class CallIntercomMenu : ICallIntercomHost {
  /// <summary>
  /// One menu per shell; the weak table lets the menu go with its shell instead of keeping it
  /// alive.
  /// </summary>
  private static readonly ConditionalWeakTable<PhoneShell, CallIntercomMenu> All = [];

  private readonly PhoneShell _shell;
  private readonly TextBlock _dialogText = new() { TextWrapping = TextWrapping.Wrap };

  /* «Ждать связи…» живёт в этом же окне до двух минут и больше ничем себя не показывает.
   * Без подвижного индикатора читается как зависший экран — а сервис ждёт по этой строке, что всё в порядке. */
  private readonly ProgressBar _dialogBusy = new() { IsIndeterminate = true, Height = 4, Margin = new(0, 0, 0, 12) };

  private CallIntercomHub? _hub;
  private IntercomHub? _hubOf;
  private PhoneEngine? _engine;
  private FrameworkElement? _anchor;

  private GarvoraDialog? _dialog;
  private bool _dialogWaiting;
  private DispatcherTimer? _autoClose;

  public static CallIntercomMenu Of(PhoneShell shell) => All.GetValue(shell, static s => new CallIntercomMenu(s));

  private CallIntercomMenu(PhoneShell shell) {
    _shell = shell;
    _dialogText.TestId("call-intercom-dialog-text");
  }

  private PhoneHost Host => _shell.Host;

  /* Порт берётся из Host так же, как /talk и диктофон: в подключённом окне Intercom уже разворачивается из UiSettings. */
  private CallIntercomHub? Hub {
    get {
      var was = Host.Intercom;
      if(was is null) return null;
      // The hub is rebuilt only when Host.Intercom becomes a different instance. The old hub is
      // disposed first, so its Changed no longer reaches Render.
      if(_hub is not null && ReferenceEquals(_hubOf, was)) return _hub;
      _hub?.Dispose();
      _hubOf = was;
      _hub = new(Host.Api, was.PlaceAsync, was, Host.Talk, this, log: m => Host.Log.Info("icom", m));
      // Changed is re-posted to the shell dispatcher, because Render touches WPF elements.
      _hub.Changed += () => _ = _shell.Dispatcher.BeginInvoke(Render);
      return _hub;
    }
  }

  /// <summary>Активная линия ведёт связь.</summary>
  public void Follow(PhoneCallView c, FrameworkElement anchor) {
    _anchor = anchor;
    var e = Host.Engine;
    // Moves the handler to a new engine and drops it from the old one, so Changed never reaches
    // OnEngine twice.
    if(e is not null && !ReferenceEquals(e, _engine)) {
      if(_engine is not null) _engine.Changed -= OnEngine;
      _engine = e;
      e.Changed += OnEngine;
    }
    Hub?.Follow(c);
  }

  /// <summary>Разговор кончился мимо сервиса — без этого диалог «Слышу вас» остаётся поверх пустой строки.</summary>
  private void OnEngine() => _ = _shell.Dispatcher.BeginInvoke(() => {
    var u = _hub?.Ui; if(u is null) return;
    var e = Host.Engine;
    // The call is gone or no longer active, so the hub ends it. `_hub` cannot be null here because
    // `u` came from it.
    if(e is null || !e.Calls.Any(x => x.Id == u.CallId && x.IsActive)) _hub!.Ended(u.CallId);
  });

  /// <summary>Строчка в меню звонка. Пустого прогона для линии, на которую не встать, — нет.</summary>
  public MenuItem? MenuItem(PhoneCallView c) {
    // No item for an inactive call, or when the hub has nothing for this call.
    if(!c.IsActive || Hub?.For(c.Id) is not { } ui) return null;
    var body = new StackPanel();
    var head = new TextBlock { Text = PhoneStrings.CtrIcCallMenu };
    body.Children.Add(head);
    var sub = CallIntercomLogic.Subtitle(ui, PhoneStrings.Table.Get, n => PhoneStrings.CtrIcCallTalk(n));
    if(sub is not null) {
      var state = Kit.Caption(sub, 0);
      state.TextWrapping = TextWrapping.Wrap;
      state.MaxWidth = 320;
      body.Children.Add(state.TestId("call-intercom-state"));
    }
    var item = new MenuItem { Header = body }.TestId(PhoneUiElements.Id(PhoneUiElement.CallIntercom))
      .A11yName(sub is null ? PhoneStrings.CtrIcCallMenu : $"{PhoneStrings.CtrIcCallMenu}. {sub}");
    /* Недоступный пункт виден, но приглушён — прятать его нельзя, это первое, что пользователь прощупывает на линии сервиса. */
    if(!ui.Enabled) {
      head.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
      item.Opacity = 0.6;
    }
    item.Click += (_, _) => _hub?.Press();
    return item;
  }

  /* ---- экран ---- */

  private void Render() {
    var ui = _hub?.Ui;
    var text = ui is { Dialog: true } ? CallIntercomLogic.DialogText(ui, PhoneStrings.Table.Get, PhoneStrings.CtrIcCallTalkWaiting) : null;
    // Any state without dialog text closes the open dialog.
    if(ui is null || text is null) { CloseDialog(); return; }

    var waiting = ui.Waiting;
    /* Сменилась роль диктора на ресепшне — окно открылось вторым в «жду» и его нужно переоткрыть в «слышу вас». */
    if(_dialog is not null && _dialogWaiting != waiting) CloseDialog();
    // The text and busy bar are shared elements, so an open dialog updates in place.
    _dialogText.Text = text;
    _dialogBusy.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
    if(_dialog is null) _ = ShowDialogAsync(waiting);
    if(ui.Phase == CallIntercomPhase.Failed) AutoClose();
  }

  /// <summary>«Не открылось» исчезает само: строку пользователь видел, а висеть до его клика — значит ждать у экрана звонка, когда он занят.</summary>
  private void AutoClose() {
    // Render runs again on every change while Failed; a running timer is not restarted.
    if(_autoClose is { IsEnabled: true }) return;
    // Three hangup delays, e.g. a 2 s delay gives 6 s.
    _autoClose ??= new() { Interval = CallIntercomLogic.HangupDelay * 3 };
    // Remove before add keeps exactly one handler across restarts.
    _autoClose.Tick -= OnAutoClose;
    _autoClose.Tick += OnAutoClose;
    _autoClose.Start();
  }
  private void OnAutoClose(object? sender, EventArgs e) {
    _autoClose?.Stop();
    _hub?.Dismiss();
  }

  /// <summary>Только в «ждёт» — диктор на ресепшне отвечает секунда, и пересматривать минуту попусту значит проиграть гонку. Учли ближе к концу — ничего: в «слышит вас» нет кнопки, которая примет второй ответ.</summary>
  private async Task ShowDialogAsync(bool waiting) {
    // The menu anchor unloads once the menu closes; the shell then owns the dialog.
    if(_anchor is not { IsLoaded: true } owner) owner = _shell;
    // An element can have only one logical parent. Adding it while it still sits in the previous
    // dialog's stack throws.
    if(_dialogText.Parent is Panel p1) p1.Children.Remove(_dialogText);
    if(_dialogBusy.Parent is Panel p2) p2.Children.Remove(_dialogBusy);
    var stack = new StackPanel { MaxWidth = 420 };
    stack.Children.Add(_dialogBusy);
    stack.Children.Add(_dialogText);
    var d = new GarvoraDialog {
      Title = PhoneStrings.CtrIcTitle, Content = stack,
      PrimaryText = waiting ? PhoneStrings.CtrIcCancel : PhoneStrings.CtrDone,
      PrimaryTestId = waiting ? "call-intercom-cancel" : "call-intercom-done", ShowSecondary = false,
    }.TestId("call-intercom-dialog");
    // Set before awaiting so Render and CloseDialog see the open dialog.
    _dialog = d; _dialogWaiting = waiting;
    // A failed show is logged and then handled like a user close.
    try { await GarvoraDialogs.ShowAsync(owner, d); } catch(InvalidOperationException ex) {
      Host.Log.Warn("icom", "интерком из звонка: окно — " + ex.Message);
    }
    // CloseDialog or a newer dialog replaced this one, so the close was not the user's and the hub
    // is left alone.
    if(!ReferenceEquals(_dialog, d)) return;
    _dialog = null;
    // User close: cancel while still waiting, otherwise dismiss.
    if(waiting && _hub?.Ui is { Waiting: true }) _hub.Cancel(); else _hub?.Dismiss();
  }

  private void CloseDialog() {
    _autoClose?.Stop();
    var d = _dialog;
    if(d is null) return;
    // Cleared before RequestClose so the awaiting ShowDialogAsync skips Cancel/Dismiss.
    _dialog = null;
    d.RequestClose(false);
  }

  /* ---- ICallIntercomHost ---- */

  string ICallIntercomHost.DeviceLabel => Environment.MachineName;

  /// <summary>
  /// Host callbacks only post work to the dispatcher; it runs after the caller returns.
  /// </summary>
  void ICallIntercomHost.Hangup(string callId) =>
    _ = _shell.Dispatcher.BeginInvoke(() => { Host.Engine?.Hangup(callId); });

  void ICallIntercomHost.ShowStand() =>
    _ = _shell.Dispatcher.BeginInvoke(() => { IntercomKioskWindow.OpenFromCall(_shell); });

  void ICallIntercomHost.ShowStaff(string standDeviceId) =>
    _ = _shell.Dispatcher.BeginInvoke(() => {
      Front();
      IntercomStaffPage.Open(_shell, standDeviceId, false);
    });

  void ICallIntercomHost.ShowTalk(TalkSession session) =>
    _ = _shell.Dispatcher.BeginInvoke(() => {
      Front();
      TalkScreenPage.Open(_shell, session);
    });

  private void Front() {
    // Nothing is raised when the shell is not in a PhoneWindow.
    if(Window.GetWindow(_shell) is PhoneWindow w) w.BringToFront();
  }
}
