/*
 * Builds the full-screen editor for one inbound route from a PmRoutesState, and every Render call
 * discards the whole tree and builds it again. Render shows the title, any error, the shadow
 * warning and the source trunk, then decides whether the route is complex. Complex routes list
 * their own rules read-only with a web-edit button, while simple routes end with a Save row. The
 * Who, Wait and After helpers add controls to one form panel and report each change through Set,
 * which passes the new draft to the actions object and renders again with it. The forward-number
 * box instead updates the stored state without a rebuild.
 */
using VelreVan.Manage.Pbx;
using VelreVan.Ui;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Create-or-edit one INBOUND route, full screen.
/// Branches by <see cref="PbxRouteShape"/>: complex routes list their rules and send the
/// user to the web editor; simple routes get the plain-words form with Save.
/// The staff/group picker is a combo.
/// </summary>
internal sealed class RouteInboundScreenPane {
    // The AFTER-HOURS forward box — rebuilding on every keystroke would cost typing focus,
    // so typing writes the draft without a rebuild, and Render() restores focus when a
    // rebuild happens while the user is typing there.
    private TextBox? _forward;
    public const string HeaderBack = "\uE72B";
    /// <summary>
    /// Set once in the constructor; receives draft changes, saves, navigation and web-edit
    /// requests.
    /// </summary>
    private PmRouteActions _actions;

    public RouteInboundScreenPane(PmRouteActions a) {
        _actions = a;
        Root = new IdStack {
            Margin = new(16, 8, 16, 16)
        }.TestId("pm_route_inbound");
    }

    public StackPanel Root { get; }

    /// <summary>
    /// The last state this pane rendered, also updated in place by typing in the forward box; Set
    /// and Cur read it so handlers built during an older render still see the newest draft.
    /// </summary>
    private PmRoutesState? _s;

    public void Render(PmRoutesState s) {
        _s = s;
        // Read before the children are cleared, because the old box is about to be discarded;
        // After() gives focus to the new box when this is true.
        var wasTyping = _forward?.IsKeyboardFocusWithin ?? false;
        Root.Children.Clear();
        _forward = null;
        var c = s.Canon;
        // No canon, no line id, or an id that no longer resolves to a line: only the "gone"
        // message is shown and no form is built.
        if (c is null || s.LineId is not { } id || c.Line(id) is not { } line) {
            Root.Children.Add(Kit.Text(SsText.T("pmErrGone"), "Garvora.Text.Body", 0).TestId("pm_route_gone"));
            return;
        }
        Root.Children.Add(PmKit.Title(line.Title));
        if (s.Error is { } e) {
            Root.Children.Add(PmKit.Error(SsText.T(e), "pm_route_error"));
            if (s.ErrorWeb) {
                Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_error_web", _actions.EditWeb));
            }
        }
        if (s.Shadow is { } sh) {
            Root.Children.Add(Kit.Colored(Kit.Caption(SsText.F("pmRtShadowed", ("name", sh)), 6), "Garvora.Brand.Warning.Brush").TestId("pm_route_shadowed"));
            Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_shadowed_web", _actions.EditWeb));
        }
        var source = new IdStack { Margin = new(0, 8, 0, 0) }.TestId("pm_route_source");
        if (line.TrunkId is { } tid) {
            var name = c.Trunk(tid)?.Name ?? tid;
            source.Children.Add(Kit.NavRow(SsText.F("pmRtFromTrunk", ("name", name)), null, "pm_route_source_trunk", () => _actions.Open(new(PbxTarget.Trunks, tid, null)), null));
        }
        if (!line.Enabled) {
            source.Children.Add(Kit.Colored(Kit.Caption(SsText.T(""), 2), "Garvora.Brand.Warning.Brush"));
        }
        Root.Children.Add(source);
        // Complex routes switch an enabled edit state off with a reason, so the simple form stays
        // visible but greyed; a state that is already off keeps its own reason.
        var complex = PbxRoutes.Shape(c, id) is PbxRouteShape.Complex;
        var edit = s.S("route.simpleEdit", "save");
        if (edit.IsEnabled && complex) {
            edit = PbxElementState.Off("pmWhyComplexRule");
        }
        var form = new IdStack { Margin = new(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRouteSimpleEdit));
        if (complex) {
            foreach (var rule in PbxRoutes.OwnRules(c, id)) {
                form.Children.Add(Kit.Card(RoutesScreenPane.RuleBody(rule, s, c, _actions, false), 6)); // showing, not blocking
            }
            form.Children.Add(Kit.Button(SsText.T("pmEditWeb"), false, "pm_route_edit_web", _actions.EditWeb));
        }
        // Without a draft, the form shows the default simple route rather than the line's saved
        // values.
        var d = s.Draft ?? PbxSimpleRoute.Default;
        Who(form, c, d, edit);
        // Voicemail has no DIALING time to cap — the ring window would be written but never applied
        if (d.Who is not PbxRouteWho.Voicemail) {
            Wait(form, d, edit);
        }
        After(form, s, d, edit, focusForward: wasTyping);
        // Only simple routes get Save; complex ones were given the web-edit button above instead.
        if (!complex) {
            Save(form, s, d, edit);
        }
        Root.Children.Add(form);
    }

    /// <summary>
    /// Records the draft with the actions first, then rebuilds from the last state with that draft;
    /// before any render has happened, it only records the draft.
    /// </summary>
    private void Set(PbxSimpleRoute d) {
        _actions.Draft(d);
        if (_s is { } old) {
            Render(old with { Draft = d });
        }
    }

    /// <summary>
    /// Prefers the draft stored in _s over the one captured when a handler was built, so a handler
    /// from an earlier render changes the latest values, such as a typed forward number, instead of
    /// overwriting them with stale ones.
    /// </summary>
    private PbxSimpleRoute Cur(PbxSimpleRoute d) => _s?.Draft ?? d;

    private void Who(StackPanel form, PbxRouteCanon c, PbxSimpleRoute d, PbxElementState edit) {
        form.Children.Add(Kit.Label(SsText.T(""), 4));
        // Any who other than Staff, Group or All maps to the "voicemail" segment.
        var kind = d.Who switch {
            PbxRouteWho.Staff => "staff",
            PbxRouteWho.Group => "group",
            PbxRouteWho.All => "all",
            _ => "voicemail"
        };
        var seg = Kit.Segmented(["staff", "group", "all", "voicemail"], kind,
            k => k switch { "staff" => SsText.T("pmRtWhoStaff"), "group" => SsText.T("pmRtWhoGroup"), "all" => SsText.T("pmRtWhoAll"), _ => SsText.T("pmRtWhoVoicemail") },
            k => {
                // Clicking the segment that is already selected does nothing, so the chosen
                // extension is not reset to the first choice.
                if (k == kind) {
                    return;
                }
                // With no choices, FirstOrDefault yields a default tuple whose Ext is null, so the
                // new Staff or Group gets an empty extension, which the picker shows as a dash.
                var rd = Cur(d) with { Who = k switch {
                    "staff" => new PbxRouteWho.Staff(PbxRoutes.StaffChoices(c).FirstOrDefault().Ext ?? ""),
                    "group" => new PbxRouteWho.Group(PbxRoutes.GroupChoices(c).FirstOrDefault().Ext ?? ""),
                    "all" => new PbxRouteWho.All(),
                    _ => new PbxRouteWho.Voicemail()
                } };
                Set(rd); // the picker re-defaults to the first valid choice
            },
            "pm_route_who", k => "pm_route_who_" + k).TestId("pm_route_who");
        // Greys each direct control child of the segment when editing is off.
        Grey(seg, edit);
        form.Children.Add(seg);
        if (d.Who is PbxRouteWho.Staff st) {
            form.Children.Add(ExtPicker(PbxRoutes.StaffChoices(c), st.Ext, c, edit, p => Set(Cur(d) with { Who = new PbxRouteWho.Staff(p) })));
        } else if (d.Who is PbxRouteWho.Group gr) {
            form.Children.Add(ExtPicker(PbxRoutes.GroupChoices(c), gr.Ext, c, edit, p => Set(Cur(d) with { Who = new PbxRouteWho.Group(p) })));
        }
        // The reason line appears whenever the edit state carries one, including the complex-route
        // reason set in Render.
        if (edit.Why is { } why) {
            form.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_route_form_why"));
        }
    }

    private static ComboBox ExtPicker(IReadOnlyList<(string Ext, string Label)> choices, string selected, PbxRouteCanon c, PbxElementState edit, Action<string> pick) {
        var cb = new ComboBox {
            MinHeight = 32,
            Margin = new(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        }.TestId("pm_route_who_ext");
        AutomationProperties.SetName(cb, SsText.T(""));
        // A selected extension that is not among the choices would leave the picker blank
        // with nothing selected. It gets its own item, first.
        if (choices.All(x => x.Ext != selected)) {
            cb.Items.Add(new ComboBoxItem {
                Content = selected.Length == 0 ? "—" : PbxRoutes.ExtensionLabel(selected, c, PmKit.T),
                Tag = selected
            });
        }
        foreach (var (ext, label) in choices) {
            cb.Items.Add(new ComboBoxItem { Content = label, Tag = ext }.TestId("pm_route_who_ext_" + ext));
        }
        // Selection is set before the handler is attached, so the initial selection never calls
        // pick.
        cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == selected);
        cb.SelectionChanged += (_, _) => {
            var p = (cb.SelectedItem as ComboBoxItem)?.Tag as string;
            // Ignores a cleared selection and re-selection of the current value, either of which
            // would otherwise cause a pointless rebuild.
            if (p is not null && p != selected) {
                pick(p);
            }
        };
        PmKit.Grey(cb, edit);
        return cb;
    }

    private void Wait(StackPanel form, PbxSimpleRoute d, PbxElementState edit) {
        form.Children.Add(Kit.Label(SsText.T(""), 12));
        var cb = new ComboBox {
            MinHeight = 32,
            Margin = new(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160
        }.TestId("pm_route_wait");
        AutomationProperties.SetName(cb, SsText.T(""));
        // Offers 5 to 120 seconds in 5-second steps, which is 24 items.
        for (var sec = 5; sec <= 120; sec += 5) {
            cb.Items.Add(new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", sec)), Tag = sec });
        }
        // A wait outside that list, for example 7 seconds, gets its own first item, so the First
        // call below always finds a match instead of throwing.
        if (!cb.Items.OfType<ComboBoxItem>().Any(i => i.Tag is int v && v == d.WaitSec)) {
            cb.Items.Insert(0, new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", d.WaitSec)), Tag = d.WaitSec });
        }
        cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().First(i => i.Tag is int v && v == d.WaitSec);
        cb.SelectionChanged += (_, _) => {
            if ((cb.SelectedItem as ComboBoxItem)?.Tag is int s && s != d.WaitSec) {
                Set(Cur(d) with { WaitSec = s });
            }
        };
        PmKit.Grey(cb, edit);
        form.Children.Add(cb);
        // Chooses what follows an unanswered ring, voicemail or hang-up; picking the current value
        // does not rebuild.
        var seg = Kit.Segmented([PbxRouteThen.Voicemail, PbxRouteThen.Hangup], d.Then, t => SsText.T(t == PbxRouteThen.Voicemail ? "pmRtWhoVoicemail" : "pmRtThenHangup"), t => { if (t != d.Then) { Set(Cur(d) with { Then = t }); } }, "pm_route_then",
            t => t == PbxRouteThen.Voicemail ? "pm_route_then_voicemail" : "pm_route_then_hangup").TestId("pm_route_then");
        Grey(seg, edit);
        form.Children.Add(seg);
        // Forwarding as the next step is web-only; says so in place of an option.
        var fwd = new IdStack().TestId("pm_route_then_forward");
        fwd.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmRtThenForward"), "Garvora.Text.Body", 0), "Garvora.Brand.TextMuted.Brush"));
        fwd.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _actions.Why, "pm_route_then_forward_why"));
        form.Children.Add(fwd);
    }

    private void After(StackPanel form, PmRoutesState s, PbxSimpleRoute d, PbxElementState edit, bool focusForward) {
        var hrs = s.Hours;
        var sched = hrs.Count > 0; // no schedule — the after-hours window is "same as your day", not a choosable action
        form.Children.Add(Kit.Label(SsText.T("pmRtQAfterHours"), 12));
        if (sched) {
            // Falls back to the machine's local time zone id when none is found for the current
            // routing.
            var tz = PbxRouteChecks.TimezoneId(s.RoutingNow) ?? TimeZoneInfo.Local.Id;
            var days = PbxRoutes.HoursText(hrs, PbxRoutes.Weekdays(System.Globalization.CultureInfo.CurrentUICulture));
            form.Children.Add(Kit.Caption(SsText.F("pmRtHoursFrom", ("hours", days), ("tz", tz)), 2).TestId("pm_route_hours"));
        }
        static string label(string k) => SsText.T(k switch {
            "voicemail" => "pmRtWhoVoicemail",
            "forward" => "pmRtThenForward",
            "hangup" => "pmRtThenHangup",
            _ => "pmRtSameAsDay"
        });
        var kind = d.AfterHours switch {
            PbxAfterHours.Voicemail => "voicemail",
            PbxAfterHours.Forward => "forward",
            PbxAfterHours.Hangup => "hangup",
            _ => "same"
        };
        // Without a schedule only "same" is offered, but a draft that already holds another
        // after-hours kind gets all four, so its current value stays visible and can be changed
        // back.
        var seg = Kit.Segmented(sched || kind != "same" ? new[] { "same", "voicemail", "forward", "hangup" } : new[] { "same" }, kind, // no special hours → no choice
            label, k => {
                if (k == kind) {
                    return;
                }
                // Switching to forward starts with an empty number, which the user then types into
                // the box below.
                var rd = d with { AfterHours = k switch { "voicemail" => new PbxAfterHours.Voicemail(), "forward" => new PbxAfterHours.Forward(""), "hangup" => new PbxAfterHours.Hangup(), _ => new PbxAfterHours.Same() } };
                Set(rd);
            }, "pm_route_after", k => "pm_route_after_" + k).TestId("pm_route_after");
        Grey(seg, edit);
        form.Children.Add(seg);
        if (d.AfterHours is PbxAfterHours.Forward f) {
            form.Children.Add(PmKit.FieldLabel(SsText.T("pmRtThenForward")));
            _forward = PmKit.Field(f.Number, "pm_route_after_number", 32);
            AutomationProperties.SetName(_forward, SsText.T("pmRtThenForward"));
            var box = _forward;
            // Typing stores the cleaned number in _s and in the actions draft without calling
            // Render, so the caret and focus stay in the box; the box text itself is left as
            // typed.
            box.TextChanged += (_, _) => { if (_s?.Draft is { } dd) { var typed = dd with { AfterHours = new PbxAfterHours.Forward(PbxRoutes.CleanPhone(box.Text)) }; _s = _s with { Draft = typed }; _actions.Draft(typed); } };
            PmKit.Grey(_forward, edit);
            form.Children.Add(_forward);
            // Restores focus after a rebuild that happened while the user was typing in the
            // previous box.
            if (focusForward) {
                _forward.Focus();
            }
        }
        // Without a schedule, a line explains that hours are set on the web.
        if (!sched) {
            form.Children.Add(PmKit.WhyLine("pmScheduleWeb", _actions.Why, "pm_route_hours_web"));
        }
    }

    private void Save(StackPanel form, PmRoutesState s, PbxSimpleRoute d, PbxElementState edit) {
        var sched = s.Hours.Count > 0;
        // The draft's problem check depends on whether a schedule exists.
        var prob = d.Problem(sched);
        // A problem disables both buttons with the problem as the reason, but only when editing is
        // enabled; when editing is already off, that reason wins and the problem is not shown.
        var state = edit.IsEnabled && prob is not null ? PbxElementState.Off(prob) : edit;
        if (edit.IsEnabled && prob is { } pr) {
            form.Children.Add(PmKit.Error(SsText.T(pr), "pm_route_problem"));
        }
        var row = new WrapPanel { Margin = new(0, 8, 0, 0) };
        // Both buttons share the same state; the flag passed to SaveRoute separates a plain save
        // from save-and-check.
        row.Children.Add(PmKit.Action(SsText.T("pmSave"), state, "pm_route_save", true, () => _actions.SaveRoute(false), _actions.Why));
        row.Children.Add(PmKit.Action(SsText.T("pmRtSaveAndCheck"), state, "pm_route_save_check", false, () => _actions.SaveRoute(true), _actions.Why));
        form.Children.Add(row);
    }

    /// <summary>
    /// Does nothing when editing is enabled; otherwise greys only direct children that are
    /// controls, not nested ones.
    /// </summary>
    private static void Grey(Panel p, PbxElementState state) {
        if (state.IsEnabled) {
            return;
        }
        foreach (var c in p.Children.OfType<Control>()) {
            PmKit.Grey(c, state);
        }
    }
}
