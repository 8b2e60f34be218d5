/*
 * edits one local SIP line record kept in _line, with the text boxes, switches and segmented
 * choices acting as the working copy of its fields. Render rebuilds the whole body from that
 * state, and some callbacks (transport, TLS pin removal, preset switch) call it again. Collect
 * merges the widgets over _line with a record copy, feeding both ProviderPresets.Apply on a preset
 * switch and Save, which validates the JSON form before handing line and password to the host
 * store. The status caption reflects the engine's state for the line id, refreshed after saves and
 * whenever LinesChanged fires between Attach and Detach.
 */
using System.Globalization;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.LocalSip;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Local;

namespace VelreVan.Ui.Settings;

/// <summary>
/// add / edit a local SIP line: preset, short form, advanced options, connection check, save. the form is one screen.
/// </summary>
public sealed class SipAccountPage : PhonePage
{
    /// <summary>
    /// last known record, replaced by a preset switch, by TLS pin removal and by the store's
    /// returned value after a save; Collect copies it, so fields the form never shows (Id,
    /// PresetId, the TLS pin fields) carry through unchanged.
    /// </summary>
    private LocalLine _line;
    /// <summary>
    /// true only when the public constructor got a null line; it picks the title, hides the delete
    /// button and skips the missing-password warning.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// optional callback given the saved record; when present, a save keeps the page open instead
    /// of popping it.
    /// </summary>
    private readonly System.Action<LocalLine>? _saved;
    private readonly ComboBox _preset = new();
    /// <summary>
    /// the boxes are created once per page, so their text is the form's working state and Render
    /// places the same instances each time.
    /// </summary>
    private readonly TextBox _label = new(), _domain = new(), _user = new(), _authId = new(), _display = new(), _registrar = new(), _port = new(), _proxy = new(), _expires = new(), _stun = new(), _voicemail = new(), _echo = new(), _pickupPrefix = new(), _pickupGroup = new(), _ua = new();
    private readonly PasswordBox _password = new();
    /// <summary>
    /// plain-text twin of the password box, visible only while the show-password switch is on; Save
    /// reads whichever of the two is visible.
    /// </summary>
    private readonly TextBox _passwordShown = new() { Visibility = System.Windows.Visibility.Collapsed };
    private readonly TextBlock _error = Kit.Colored(Kit.Caption("", 0), Theming.Brand.Danger), _status = Kit.Caption("", 0);
    /// <summary>
    /// segmented-control selections, seeded from the line here and again on a preset switch, and
    /// written back by Collect.
    /// </summary>
    private string _transport, _srtp, _dtmf;
    /// <summary>
    /// switch states kept as bools; keep-alive and BLF are reduced from the line's string modes and
    /// mapped back to strings in Collect.
    /// </summary>
    private bool _register, _keepAlive, _blfPresence;
    private readonly List<string> _codecs = new();
    /// <summary>
    /// remembers whether the advanced section is expanded, so a re-render keeps it open or closed.
    /// </summary>
    private bool _advancedOpen;

    public SipAccountPage(PhoneHost host, LocalLine? line = null, System.Action<LocalLine>? saved = null)
        : this(host, line ?? new LocalLine { Id = LocalLineJson.NewId(), Domain = "", Username = "" }, line is null, saved) { }

    private SipAccountPage(PhoneHost host, LocalLine line, bool isNew, System.Action<LocalLine>? saved)
        : base(host, PhoneScreen.SipAccount, "sip_account_screen")
    {
        _line = line;
        _isNew = isNew;
        _saved = saved;
        _transport = line.Transport;
        _register = line.RegisterEnabled;
        // any keep-alive mode other than "off" shows as on; the exact mode is restored in Collect.
        _keepAlive = line.KeepAliveMode != "off";
        _blfPresence = line.BlfEvents == "dialogPresence";
        _srtp = line.Srtp;
        _dtmf = line.DtmfMode;
        // a separate list, so checkbox edits leave the line's codec array alone until Collect
        // builds a new one.
        _codecs.AddRange(line.Codecs);
    }

    protected override string PageTitle => _isNew ? PhoneStrings.SaEditTitleNew : PhoneStrings.SaEditTitle;

    protected override void Attach() => Host.Local.LinesChanged += OnLines;

    protected override void Detach() => Host.Local.LinesChanged -= OnLines;

    /// <summary>
    /// queues ShowState on the page's dispatcher, so the status caption is updated on the UI thread
    /// whichever thread raised LinesChanged.
    /// </summary>
    private void OnLines() => Dispatcher.BeginInvoke(ShowState);

    /// <summary>fill the text boxes from _line. called after a preset switch (the new provider's defaults fill the fields).</summary>
    private void Fill()
    {
        _label.Text = _line.Label; _domain.Text = _line.Domain; _user.Text = _line.Username; _authId.Text = _line.AuthUserId;
        _display.Text = _line.DisplayName; _registrar.Text = _line.Registrar;
        // port 0 means unset and shows as an empty box.
        _port.Text = _line.Port > 0 ? _line.Port.ToString(CultureInfo.InvariantCulture) : "";
        // a proxy with host h and port 5070 shows as "h:5070"; with port 0 it shows just "h"; no
        // proxy gives an empty box.
        _proxy.Text = _line.OutboundProxy is { } p ? p.Port > 0 ? $"{p.Host}:{p.Port}" : p.Host : "";
        _expires.Text = _line.ExpiresSec.ToString(CultureInfo.InvariantCulture);
        _stun.Text = _line.StunServer; _voicemail.Text = _line.VoicemailNumber; _echo.Text = _line.EchoTestNumber;
        _pickupPrefix.Text = _line.PickupPrefix; _pickupGroup.Text = _line.PickupGroupCode;
        _ua.Text = _line.UserAgentOverride;
    }

    protected override void Render()
    {
        Body.Children.Clear();

        // preset picker
        _preset.Items.Clear();
        foreach (var p in ProviderPresets.All)
            _preset.Items.Add(new ComboBoxItem { Content = p.Id == "custom" ? PhoneStrings.SaPresetCustom : p.Title, Tag = p.Id });
        // an empty PresetId selects "custom"; if no preset matches, FindIndex gives -1 and
        // Math.Max falls back to the first entry.
        _preset.SelectedIndex = Math.Max(0, ProviderPresets.All.ToList().FindIndex(p => p.Id == (_line.PresetId.Length > 0 ? _line.PresetId : "custom")));
        // the handler is removed before being added, so repeated Render calls leave exactly one
        // subscription.
        _preset.SelectionChanged -= OnPreset;
        _preset.SelectionChanged += OnPreset;
        Body.Children.Add(Kit.Label(PhoneStrings.SaPreset, 0)); _preset.TestId("sa_preset");
        Body.Children.Add(_preset);
        Body.Children.Add(Kit.Caption(PhoneStrings.SaPresetHint));

        // short form
        var form = new StackPanel().TestId("sa_short_form");
        Field(form, PhoneStrings.SaFieldLabel, _label, "sa_label", PhoneStrings.SaFieldLabelHint);
        // the selected preset's domain hint is used when it is non-empty, otherwise the generic
        // hint.
        Field(form, PhoneStrings.SaFieldDomain, _domain, "sa_domain", ProviderPresets.Find(_line.PresetId)?.DomainHint is { Length: > 0 } h ? h : PhoneStrings.SaFieldDomainHint);
        Field(form, PhoneStrings.SaFieldUsername, _user, "sa_username");
        form.Children.Add(Kit.Label(PhoneStrings.SaFieldPassword));
        var pwRow = new Grid();
        pwRow.Children.Add(_password.TestId("sa_password"));
        pwRow.Children.Add(_passwordShown);
        form.Children.Add(pwRow);
        // warns when an existing line points at a stored secret that the store can no longer read.
        if (!_isNew && _line.SecretRef is not null && Host.Local.Store.Secrets.Read(_line) is null)
            form.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.SaNeedPasswordHint(_line.Title)), "Garvora.Brand.Warning.Brush"));
        form.Children.Add(Kit.Switch(PhoneStrings.SaFieldShowPassword, null, _passwordShown.Visibility == System.Windows.Visibility.Visible, "sa_show_password", on =>
        {
            // copies the password into the box about to become visible, so toggling never loses
            // what was typed.
            if (on) _passwordShown.Text = _password.Password; else _password.Password = _passwordShown.Text;
            _passwordShown.Visibility = on ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _password.Visibility = on ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }));

        form.Children.Add(Kit.Label(PhoneStrings.SaFieldTransport));
        form.Children.Add(Kit.Segmented(["udp", "tcp", "tls"], _transport,
            t => t switch { "udp" => PhoneStrings.SaTransportUdp, "tls" => PhoneStrings.SaTransportTls, _ => PhoneStrings.SaTransportTcp },
            t => { _transport = t; Render(); }, "sa-transport", t => "sa_transport_" + t));
        if (_transport == "udp") form.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.SaTransportUdpWarn), "Garvora.Brand.Warning.Brush"));
        Body.Children.Add(form);

        // tls pin (shown only for tls)
        if (_transport == "tls")
        {
            var tls = new StackPanel().TestId("sa_tls_trust");
            tls.Children.Add(Kit.Caption(PhoneStrings.SaFieldTlsVerify, 8));
            if (_line.TlsPinSha256 is { } pin)
            {
                // shows only the first 16 characters of the pinned fingerprint, followed by an
                // ellipsis.
                tls.Children.Add(Kit.Caption(PhoneStrings.SaTlsTrustFingerprint(pin[..16] + "…")));
                tls.Children.Add(Kit.TextButton(PhoneStrings.SaActRemove, "sa_tls_pin_remove", () =>
                {
                    // clears the pin and its confirmation time together; the change lives only in
                    // _line until a save.
                    _line = _line with { TlsPinSha256 = null, TlsPinConfirmedAt = null };
                    Render();
                }));
            }
            Body.Children.Add(tls);
        }

        // advanced, collapsible
        Body.Children.Add(Kit.Disclosure(PhoneStrings.SaAdvanced, "sa_advanced", Advanced, _advancedOpen, open => _advancedOpen = open));

        Body.Children.Add(_error);
        var row = new WrapPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        // "check" saves enabled and stays on the page; the next button saves enabled and leaves
        // unless a callback is set; the last saves the line disabled.
        row.Children.Add(Kit.Button(PhoneStrings.SaCheckRegister, testId: "sa_check", onClick: () => Save(true, true)).With(b => b.Margin = new System.Windows.Thickness(0, 0, 8, 8)));
        row.Children.Add(Kit.Button(PhoneStrings.SaSaveConnect, primary: true, testId: "sa_save", onClick: () => Save(true)).With(b => b.Margin = new System.Windows.Thickness(0, 0, 8, 8)));
        row.Children.Add(Kit.Button(PhoneStrings.SaSaveOffline, testId: "sa_save_offline", onClick: () => Save(enable: false)).With(b => b.Margin = new System.Windows.Thickness(0, 0, 8, 8)));
        Body.Children.Add(row);
        Body.Children.Add(_status.TestId("sa_status"));
        // shows the engine's current status right away instead of waiting for the next
        // LinesChanged.
        ShowState();

        if (!_isNew)
        {
            // only after the irreversible-action dialog confirms is the line deleted through the
            // host and the page popped.
            var del = Kit.TextButton(PhoneStrings.SaDeleteLine, "sa_delete", async () => { if (await GarvoraDialogs.ConfirmIrreversibleAsync(this, PhoneStrings.SaDeleteLine, PhoneStrings.SaDeleteLineConfirm(_line.Title), PhoneStrings.SaDeleteLine)) { Host.Local.DeleteLine(_line.Id); Stack?.Pop(this); } });
            del.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            Body.Children.Add(del.With(b => b.Margin = new System.Windows.Thickness(0, 16, 0, 0)));
        }
        Body.Children.Add(Kit.Caption(PhoneStrings.SaLinesLocalNote, 12));
    }

    private System.Windows.UIElement Advanced()
    {
        var p = new StackPanel();
        Field(p, PhoneStrings.SaFieldAuthId, _authId, "sa_auth_id", PhoneStrings.SaFieldAuthIdHint);
        Field(p, PhoneStrings.SaFieldDisplayName, _display, "sa_display_name");
        Field(p, PhoneStrings.SaFieldRegistrar, _registrar, "sa_registrar", PhoneStrings.SaFieldRegistrarHint);
        Field(p, PhoneStrings.SaFieldPort, _port, "sa_port", PhoneStrings.SaFieldPortHint);
        Field(p, PhoneStrings.SaFieldOutboundProxy, _proxy, "sa_proxy");
        p.Children.Add(Kit.Switch(PhoneStrings.SaFieldRegister, _register ? null : PhoneStrings.SaFieldRegisterOffHint, _register, "sa_register", on => _register = on));
        Field(p, PhoneStrings.SaFieldExpires, _expires, "sa_expires");
        p.Children.Add(Kit.Switch(PhoneStrings.SaFieldKeepAlive, null, _keepAlive, "sa_keepalive", on => _keepAlive = on));
        Field(p, PhoneStrings.SaFieldStun, _stun, "sa_stun", PhoneStrings.SaFieldStunHint);
        p.Children.Add(Kit.Label(PhoneStrings.SaFieldCodecs));
        var codecs = new WrapPanel().TestId("sa_codecs");
        // only these four codecs are offered; a codec checked after others is appended, so
        // unchecking and rechecking PCMU moves it to the end of the saved order.
        foreach (var c in new[] { "opus", "PCMU", "PCMA", "G722" })
        {
            var cb = new CheckBox { Content = c, IsChecked = _codecs.Contains(c), Margin = new System.Windows.Thickness(0, 0, 12, 4) }.TestId("sa_codec_" + c);
            // the Contains guard keeps a repeated Checked event from adding a codec twice.
            cb.Checked += (_, _) => { if (!_codecs.Contains(c)) _codecs.Add(c); };
            cb.Unchecked += (_, _) => _codecs.Remove(c);
            codecs.Children.Add(cb);
        }
        p.Children.Add(codecs);
        p.Children.Add(Kit.Label(PhoneStrings.SaFieldSrtp));
        // SRTP and DTMF choices only update the field, with no re-render.
        p.Children.Add(Kit.Segmented(["off", "sdes", "sdesMandatory"], _srtp,
            s => s switch { "sdes" => PhoneStrings.SaSrtpSdes, "sdesMandatory" => PhoneStrings.SaSrtpMandatory, _ => PhoneStrings.SaSrtpOff },
            s => _srtp = s, "sa-srtp", s => "sa_srtp_" + s));
        p.Children.Add(Kit.Label(PhoneStrings.SaFieldDtmf));
        p.Children.Add(Kit.Segmented(["rfc4733", "sipInfo", "inband"], _dtmf,
            d => d switch { "sipInfo" => PhoneStrings.SaDtmfInfo, "inband" => PhoneStrings.SaDtmfInband, _ => PhoneStrings.SaDtmfRfc },
            d => _dtmf = d, "sa-dtmf", d => "sa_dtmf_" + d));
        Field(p, PhoneStrings.SaFieldVoicemail, _voicemail, "sa_voicemail");
        Field(p, PhoneStrings.SaFieldEchoTest, _echo, "sa_echo");
        Field(p, PhoneStrings.SaFieldPickupPrefix, _pickupPrefix, "sa_pickup_prefix", PhoneStrings.SaFieldPickupPrefixHint);
        Field(p, PhoneStrings.SaFieldGroupPickup, _pickupGroup, "sa_pickup_group");
        p.Children.Add(Kit.Switch(PhoneStrings.SaFieldBlfPresence, null, _blfPresence, "sa_blf_presence", on => _blfPresence = on));
        Field(p, PhoneStrings.SaFieldUserAgent, _ua, "sa_user_agent");
        return p;
    }

    /// <summary>
    /// also sets the box's automation name to its label, so assistive tools announce the field; the
    /// hint caption is optional.
    /// </summary>
    private static void Field(StackPanel into, string label, TextBox box, string testId, string? hint = null)
    {
        into.Children.Add(Kit.Label(label));
        box.TestId(testId);
        AutomationProperties.SetName(box, label);
        into.Children.Add(box);
        if (hint is not null) into.Children.Add(Kit.Caption(hint));
    }

    private void OnPreset(object sender, SelectionChangedEventArgs e)
    {
        // returns early when nothing is selected, the id names no preset, or the preset is already
        // the line's, so a selection that changes nothing does not reapply defaults.
        if (_preset.SelectedItem is not ComboBoxItem { Tag: string id } || ProviderPresets.Find(id) is not { } p || p.Id == _line.PresetId)
            return;
        // Collect runs first, so values typed so far go into Apply together with the preset.
        _line = ProviderPresets.Apply(Collect(), p);
        _transport = _line.Transport;
        _register = _line.RegisterEnabled;
        _keepAlive = _line.KeepAliveMode != "off";
        _blfPresence = _line.BlfEvents == "dialogPresence";
        _srtp = _line.Srtp;
        _dtmf = _line.DtmfMode;
        _codecs.Clear(); _codecs.AddRange(_line.Codecs);
        Fill();
        // Render clears and refills this combo's items, so it is deferred until the current
        // SelectionChanged has finished.
        Dispatcher.BeginInvoke(Render);
    }

    private LocalLine Collect()
    {
        // an empty proxy box gives ("", 0), which Collect turns into no outbound proxy.
        var (host, port) = _proxy.Text.Trim() is { Length: > 0 } px ? LocalLines.SplitHostPort(px) : ("", 0);
        // port parsing allows digits only: "5060" gives 5060, empty gives 0, and text such as
        // "50a", "-1" or a number too big for int gives -1, keeping bad input distinct from unset;
        // expires falls back to 600 on any unparsable text; keep-alive turned on keeps the line's
        // mode unless it was "off", which becomes "auto"; no checked codecs saves PCMU and PCMA;
        // pickup mode moves from "off" to "prefix" once either pickup field has text.
        return _line with
        {
            Label = _label.Text.Trim(),
            Domain = _domain.Text.Trim(), Username = _user.Text.Trim(), AuthUserId = _authId.Text.Trim(), DisplayName = _display.Text.Trim(),
            Registrar = _registrar.Text.Trim(),
            Port = int.TryParse(_port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pn) ? pn : _port.Text.Trim().Length == 0 ? 0 : -1,
            OutboundProxy = host.Length > 0 ? new LocalOutboundProxy(host, port) : null,
            Transport = _transport, RegisterEnabled = _register,
            ExpiresSec = int.TryParse(_expires.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var en) ? en : 600,
            KeepAliveMode = _keepAlive ? _line.KeepAliveMode == "off" ? "auto" : _line.KeepAliveMode : "off",
            StunServer = _stun.Text.Trim(),
            Codecs = _codecs.Count > 0 ? _codecs.ToArray() : ["PCMU", "PCMA"],
            Srtp = _srtp, DtmfMode = _dtmf,
            VoicemailNumber = _voicemail.Text.Trim(), EchoTestNumber = _echo.Text.Trim(),
            PickupPrefix = _pickupPrefix.Text.Trim(), PickupGroupCode = _pickupGroup.Text.Trim(),
            PickupMode = _line.PickupMode == "off" && (_pickupPrefix.Text.Trim().Length > 0 || _pickupGroup.Text.Trim().Length > 0) ? "prefix" : _line.PickupMode,
            BlfEvents = _blfPresence ? "dialogPresence" : "dialog",
            UserAgentOverride = _ua.Text.Trim(),
        };
    }

    /// <summary>save through the host store (validate, save, secret). the password goes to the host's secret store. stay / enable per the buttons.</summary>
    private void Save(bool enable, bool stay = false)
    {
        // the pressed button decides Enabled on the copy that gets validated and stored.
        var line = Collect() with { Enabled = enable };
        // field validation before handing over
        var check = LocalLineSchema.Check(LocalLineJson.ToJson(line));
        if (!check.Valid) { _error.Text = ErrorText(check.Errors[0]); return; }
        // an empty password is passed as null.
        var password = _passwordShown.Visibility == System.Windows.Visibility.Visible ? _passwordShown.Text : _password.Password;
        // a line-format error is shown through its code; any other failure except out-of-memory is
        // reported as a secret-store error.
        try { _line = Host.Local.Store.Save(line, password.Length > 0 ? password : null); }
        catch (Garvora.Voip.Local.LocalLineFormatException e) { _error.Text = ErrorText(e.Code); return; }
        catch (Exception e) when (e is not OutOfMemoryException) { _error.Text = PhoneStrings.SaErrSecretStore; return; }
        // after a successful store both password boxes are emptied, so the secret does not stay in
        // the form.
        _error.Text = "";
        _password.Password = "";
        _passwordShown.Text = "";
        var wasNew = _isNew;
        _saved?.Invoke(_line);
        // with stay or a callback the page remains and only the status refreshes; otherwise it
        // pops itself.
        if (stay || _saved is not null) ShowState();
        else Stack?.Pop(this);
        if (wasNew && stay) RefreshTitle();
    }

    private void ShowState()
    {
        // with no engine or no state for this line id, the status caption keeps its previous text.
        if (Host.Engine?.LocalLineState(_line.Id) is not { } st) return;
        // Registered shows the success text, Failed or Disabled wrap the state text in the failure
        // message, and any other state shows the state text alone.
        _status.Text = st.Status switch
        {
            LocalLineStatus.Registered => PhoneStrings.SaCheckOk,
            LocalLineStatus.Failed or LocalLineStatus.Disabled => PhoneStrings.SaCheckFail(SipLineText.State(st)),
            _ => SipLineText.State(st),
        };
    }

    /// <summary>
    /// codes ending in a field path map to localized text, for example one ending "$.port" gives
    /// SaErrPort; any other code is shown as it is.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        _ when code.EndsWith("$.domain", StringComparison.Ordinal) => PhoneStrings.SaErrDomain,
        _ when code.EndsWith("$.username", StringComparison.Ordinal) => PhoneStrings.SaErrUsername,
        _ when code.EndsWith("$.port", StringComparison.Ordinal) => PhoneStrings.SaErrPort,
        _ => code,
    };
}
