/*
 * Places a view-personalization panel into a slot on the phone's view page and keeps it in step
 * with the host's view settings and PhoneViewSync. The constructor adds the panel, subscribes to
 * ViewChanged and Settled, renders, and starts a sync. Dispose undoes these steps. The panel's
 * callbacks route user actions back to the host or the sync. Static helpers keep one
 * PersonalizationStore per host, decide whether the feature is on, and clear a person's keys at
 * sign-out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Localization;
using Garvora.Core.Support;
using Garvora.UiPersonalization;
using Garvora.UiPersonalization.Wpf;

namespace VelreVan.Ui;

/// <summary>
/// Связывает <see cref="Garvora.UiPersonalization"/> панель со страницей вида телефона: кладёт её в слот
/// и ведёт синхронизацию вида.
/// </summary>
internal sealed class UiPersonalizationAdapter : IDisposable
{
    /// <summary>Переменная среды, при которой панель включается без сохранённого флага.</summary>
    public const string EnvFlag = "GARVORA_UI_HARNESS_VIEW";

    /// <summary>Переменная среды, при которой к панели цепляется вид синхронизации.</summary>
    public const string EnvSyncFlag = "GARVORA_UI_HARNESS_VIEW_SYNC";

    private readonly PhoneHost _host;
    private readonly Panel _slot;
    private readonly PhoneViewSync _sync;
    private readonly ViewPersonalizationPanel _panel;
    /// <summary>
    /// Holds the opt-in in memory when no identity key exists, so it lasts only as long as this
    /// adapter.
    /// </summary>
    private bool _anonOptIn;
    private bool _disposed;

    private UiPersonalizationAdapter(PhoneHost host, Panel slot, PhoneViewSync sync)
    {
        _host = host;
        _slot = slot;
        _sync = sync;
        var strings = PersonalizationStrings.ForLanguage(GarvoraLanguage.Current);
        _panel = new ViewPersonalizationPanel(strings, Reset, SetOptIn, CanFix, Fix);
        _slot.Children.Add(_panel);
        _host.ViewChanged += OnChanged;
        _sync.Settled += OnChanged;
        Render();
        _sync.SyncNow(activation: false);
    }

    /// <summary>Файл предпочтений телефона.</summary>
    private static string StorePath(PhoneHost host)
        => Path.Combine(host.Layout.Root, "ui-personalization.json");

    /// <summary>Хранилище телефона — одно на хост.</summary>
    internal static PersonalizationStore StoreOf(PhoneHost host)
        => Stores.GetValue(host, h => new PersonalizationStore(StorePath(h)));

    /// <summary>Включён ли вид телефона: по флагу среды — всегда, иначе — только по сохранённому флагу в уже
    /// существующем хранилище.</summary>
    public static bool Enabled(PhoneHost host, out PersonalizationStore? store)
    {
        store = null;
        // Only the exact value "1" counts. Any other value falls through to the saved flag.
        if (Environment.GetEnvironmentVariable(EnvFlag) == "1")
        {
            store = StoreOf(host);
            return true;
        }
        // Checking the file first avoids creating and caching a store when none has been saved.
        if (!File.Exists(StorePath(host))) return false;
        store = StoreOf(host);
        return store.Flag("view");
    }

    /// <summary>Выход: забывает всё, что настроил человек.</summary>
    public static void ForgetPerson(PhoneHost host, string sub)
    {
        if (!File.Exists(StorePath(host))) return;
        // Only this person's keys under the brand domain and the "native-sip-phone" name are
        // removed. A log line is written only when at least one key was cleared.
        var cleared = StoreOf(host).ForgetActor(host.Auth.Sessions.Brand.Domain, sub, "native-sip-phone");
        if (cleared > 0) host.Log.Info("uip", $"выход: забыто ключей личного вида — {cleared}");
    }

    /// <summary>Вешается на страницу вида телефона.</summary>
    /// <remarks>Возвращает <c>null</c>, когда панели нечего делать (страница другая / синхронизации нет).
    /// Возвращаемый объект тот, кто страницу покидает, обязан убрать.</remarks>
    public static IDisposable? Attach(PhonePage page, PhoneHost host, Panel slot)
    {
        // Null means the page is not the view screen or no sync exists for the host.
        if (page.Screen != PhoneScreen.View) return null;
        var sync = PhoneViewSync.For(host);
        if (sync is null) return null;
        return new UiPersonalizationAdapter(host, slot, sync);
    }

    private void OnChanged()
    {
        if (_disposed) return;
        // Render is queued on the panel's dispatcher. The _disposed check is repeated inside
        // Render because a queued call can run after Dispose.
        _panel.Dispatcher.BeginInvoke(Render);
    }

    private void Render()
    {
        if (_disposed) return;
        var prefs = _host.View;
        var (menuShown, state) = _sync.Evaluate(_anonOptIn);
        // Готовый канал с известной проблемой показывается как заблокированный.
        if (state is SyncGate.State.Ready && _sync.LastProblem is { } channelProblem)
            state = new SyncGate.State.Blocked(channelProblem);
        // The last argument is true only when the sync does not report a shared device.
        _panel.Render(new ViewPanelModel(PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(prefs.Preset)), prefs.IsCustomized, menuShown, state, !_sync.SharedDevice()));
    }

    private void Reset() => _host.SetView(_host.View.ResetToPreset());

    private void SetOptIn(bool on)
    {
        // With an identity key the choice is saved in the store. Otherwise it stays in the
        // in-memory field.
        var key = _sync.IdentityKey();
        if (key is not null) _sync.Store.SetOptIn(key, on);
        else _anonOptIn = on;
        Render();
        // A sync starts only when turning the opt-in on.
        if (on) _sync.SyncNow(activation: false);
    }

    /// <summary>Что панель умеет чинить сама.</summary>
    private bool CanFix(ProblemFix fix)
        => fix is ProblemFix.CheckCertificate or ProblemFix.Retry
           || (fix is ProblemFix.SignIn && !_host.SignedIn && _host.RequestSignIn is not null);

    private void Fix(ProblemFix fix)
    {
        // Sign-in returns before Render and does not redraw the panel itself.
        if (fix is ProblemFix.SignIn && _host.RequestSignIn is { } signIn)
        {
            signIn();
            return;
        }
        if (fix is ProblemFix.CheckCertificate)
        {
            // The shell opens the Store's downloads page. If it fails to start, a warning is
            // logged and the panel still redraws.
            try { Process.Start(new ProcessStartInfo("ms-windows-store://downloadsandupdates") { UseShellExecute = true }); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                _host.Log.Warn("uip", $"магазин не открылся: {e.Message}");
            }
        }
        Render();
        if (fix is ProblemFix.Retry) _sync.SyncNow(activation: false);
    }

    /// <summary>
    /// A weak table lets a host's store be collected along with the host.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneHost, PersonalizationStore> Stores = new();

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _host.ViewChanged -= OnChanged;
        _sync.Settled -= OnChanged;
        _slot.Children.Remove(_panel);
    }
}
