/*
 * Builds the trunk editor's controls from a PbxTrunkForm and reads them back into a new
 * PbxTrunkForm through Form. The Text and Choice helpers register every input in _all. The
 * constructor then wires those inputs to the changed callback, and SetEnabled walks the same list
 * to enable or grey them. Three places drive visibility: Layout ties the login box to the REGISTER
 * switch, Expand opens Advanced and, when the host is known, the host box with it, and SetError
 * reopens whatever holds the failing field.
 */
namespace VelreVan.Ui.PbxManage;

using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>The modal's field block: Name, Host and Login up front, the REGISTER switch,
/// and an Advanced expander holding the rest — port, transport, proxy, from domain, from user,
/// auth user, SRTP and max calls. Login only shows while REGISTER is on.</summary>
internal sealed class PmTrunkFields
{
    readonly TextBox _name, _host, _login, _port, _proxy, _fromDomain, _fromUser, _authUser, _maxCalls;
    readonly ComboBox _transport, _srtp;
    readonly CheckBox _register;
    readonly StackPanel _advanced = new() { Visibility = Visibility.Collapsed };
    readonly StackPanel _loginBox = new(), _hostBox = new();
    readonly Button _advToggle;
    readonly bool _hostKnown;
    /// <summary>
    /// Filled by Text, Choice and the constructor; an input must be added before the wiring loop
    /// below to get a change handler.
    /// </summary>
    readonly List<Control> _all = [];

    /// <param name="hostKnown">True when the host is already known: its box collapses
    /// and opens together with Advanced.</param>
    public PmTrunkFields(PbxTrunkForm form, bool hostKnown, Action changed)
    {
        _hostKnown = hostKnown;

        Root = new StackPanel();
        _name = Text(form.Name, "pm_trunk_f_name", SsText.T("pmFieldName"), 120);
        _host = Text(form.Host, "pm_trunk_f_host", SsText.T("pmFieldServer"), 253);
        _login = Text(form.Username, "pm_trunk_f_login", SsText.T("pmFieldLogin"), 128);
        _port = Text(form.Port, "pm_trunk_f_port", SsText.T("pmFieldPort"), 5);
        _proxy = Text(form.OutboundProxy, "pm_trunk_f_proxy", SsText.T("pmFieldProxy"), 253);
        _fromDomain = Text(form.FromDomain, "pm_trunk_f_from_domain", SsText.T("pmTrkFFromDomain"), 253);
        _fromUser = Text(form.FromUser, "pm_trunk_f_from_user", SsText.T("pmTrkFFromUser"), 128);
        _authUser = Text(form.AuthUsername, "pm_trunk_f_auth_user", SsText.T("pmTrkFAuthUser"), 128);
        _maxCalls = Text(form.MaxCalls, "pm_trunk_f_max_calls", SsText.T("pmTrkFMaxCalls"), 4);
        _transport = Choice(PbxTrunkForm.Transports, form.Transport, "pm_trunk_f_transport", SsText.T("pmTrkFTransport"));
        _srtp = Choice(PbxTrunkForm.SrtpModes, form.Srtp, "pm_trunk_f_srtp", SsText.T("pmTrkFSrtp"));
        _register = Kit.Switch(SsText.T("pmTrkFRegister"), null, form.Register, "pm_trunk_f_register",
            _ => { Layout(); changed(); });
        _all.Add(_register);
        // The switch already reports changes through its own callback, so only text boxes and
        // combo boxes are hooked here.
        foreach (var control in _all.Where(c => c is not CheckBox))
        {
            if (control is TextBox tb) tb.TextChanged += (_, _) => changed();
            if (control is ComboBox cb) cb.SelectionChanged += (_, _) => changed();
        }

        Labelled(Root, SsText.T("pmFieldName"), _name);
        Labelled(_hostBox, SsText.T("pmFieldServer"), _host);
        Root.Children.Add(_hostBox);
        Labelled(_loginBox, SsText.T("pmFieldLogin"), _login);
        Root.Children.Add(_loginBox);
        _register.Margin = new Thickness(0, 10, 0, 0);
        Root.Children.Add(_register);

        _advToggle = Kit.TextButton(SsText.T("pmAdvanced"), "pm_trunk_f_advanced",
            () => Expand(_advanced.Visibility != Visibility.Visible));
        _advToggle.HorizontalAlignment = HorizontalAlignment.Left;
        Root.Children.Add(_advToggle);

        Labelled(_advanced, SsText.T("pmFieldPort"), _port);
        Labelled(_advanced, SsText.T("pmTrkFTransport"), _transport);
        Labelled(_advanced, SsText.T("pmFieldProxy"), _proxy);
        Labelled(_advanced, SsText.T("pmTrkFFromDomain"), _fromDomain);
        Labelled(_advanced, SsText.T("pmTrkFFromUser"), _fromUser);
        Labelled(_advanced, SsText.T("pmTrkFAuthUser"), _authUser);
        Labelled(_advanced, SsText.T("pmTrkFSrtp"), _srtp);
        Labelled(_advanced, SsText.T("pmTrkFMaxCalls"), _maxCalls);
        Root.Children.Add(_advanced);

        // Collapsed before Layout, so a known host starts hidden until Advanced is opened or
        // SetError names host.
        if (hostKnown) _hostBox.Visibility = Visibility.Collapsed;
        Layout();
    }

    public StackPanel Root { get; }

    /// <summary>
    /// Null text becomes an empty string and a missing selection falls back to udp or off, so none
    /// of these values is ever null.
    /// </summary>
    public PbxTrunkForm Form => new(
        _name.Text ?? "",
        _host.Text ?? "",
        _port.Text ?? "",
        Sel(_transport) ?? "udp",
        _login.Text ?? "",
        _register.IsChecked ?? false,
        _authUser.Text ?? "",
        _proxy.Text ?? "",
        _fromDomain.Text ?? "",
        _fromUser.Text ?? "",
        Sel(_srtp) ?? "off",
        _maxCalls.Text ?? "");

    public bool Register => _register.IsChecked ?? false;

    public void SetEnabled(bool on, PbxElementState? why = null)
    {
        foreach (var control in _all)
        {
            control.IsEnabled = on;
            // Greying with a reason happens only when disabling and a state is given; re-enabling
            // only sets IsEnabled.
            if (!on && why is { } w) PmKit.Grey(control, w);
        }
        // Advanced stays clickable even while the fields are disabled, so the section can still be
        // opened and closed.
        _advToggle.IsEnabled = true;
    }

    public void SetError(string? field)
    {
        // Only the six fields in Map can be marked, and each loses its mark unless its name equals
        // field, so null clears them all.
        foreach (var (name, control) in Map()) PmKit.Mark(control, name == field);
        // An error in a field listed in PbxTrunkForm.AdvancedFields opens the section so the
        // failing control can be seen.
        if (field is not null && PbxTrunkForm.AdvancedFields.Contains(field)) Expand(true);
        // A known host is hidden outside Advanced, so an error on host reveals its box even while
        // Advanced stays closed.
        if (field == "host" && _hostKnown) _hostBox.Visibility = Visibility.Visible;
    }

    IEnumerable<(string Field, Control Control)> Map() => new (string, Control)[]
    {
        ("name", _name), ("host", _host), ("username", _login), ("port", _port),
        ("transport", _transport), ("maxCalls", _maxCalls),
    };

    void Layout()
    {
        _loginBox.Visibility = Register ? Visibility.Visible : Visibility.Collapsed;
    }

    void Expand(bool open)
    {
        _advanced.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // When the host is known, its box opens and closes with Advanced; otherwise the host box
        // is left as it is.
        if (_hostKnown) _hostBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Reports the open state to UI Automation, since the toggle is a plain text button with no
        // expanded state of its own.
        AutomationProperties.SetItemStatus(_advToggle, open ? "expanded" : "collapsed");
    }

    static void Labelled(Panel p, string label, Control c)
    {
        p.Children.Add(PmKit.FieldLabel(label));
        p.Children.Add(c);
    }

    TextBox Text(string value, string testId, string name, int max)
    {
        var box = PmKit.Field(value, testId, max);
        AutomationProperties.SetName(box, name);
        _all.Add(box);
        return box;
    }

    ComboBox Choice(IReadOnlyList<string> options, string value, string testId, string name)
    {
        var box = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }.TestId(testId);
        AutomationProperties.SetName(box, name);
        foreach (var o in options) box.Items.Add(new ComboBoxItem { Content = o.ToUpperInvariant(), Tag = o }.TestId(testId + "_" + o));
        // The match is on Tag, the raw option, while Content shows it uppercased; a value that
        // matches no option selects the first item.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == value) ?? box.Items[0];
        _all.Add(box);
        return box;
    }

    /// <summary>
    /// Returns the raw option from Tag, or null when nothing is selected, which Form replaces with
    /// a default.
    /// </summary>
    static string? Sel(ComboBox cb) => (cb.SelectedItem as ComboBoxItem)?.Tag as string;
}
