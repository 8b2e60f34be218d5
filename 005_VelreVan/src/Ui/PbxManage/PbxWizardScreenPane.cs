using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using PbxTarget = VelreVan.Manage.Pbx.PbxTarget;

namespace VelreVan.Ui.PbxManage;

/// <summary>Initial telephone setup as a screen of its own.</summary>
/// <remarks>
/// <para>
/// Progress text, the list of steps, and a single card for the open step with one primary action. <b>Eight</b> steps;
/// when a step cannot be taken, its "Why?" line says so. Owner-only steps tell non-owners so and let them go on.
/// </para>
/// <para>
/// <b>Server is the only writer</b>: every step picks one existing object or creates one small new one, then advances
/// the ONE flag on the server; no step writes a route directly. A complex inbound rule opens the web editor instead.
/// </para>
/// </remarks>
internal sealed class PbxWizardScreenPane
{
    /// <summary>Back button glyph (standard back).</summary>
    public const string HeaderBack = "\uE72B";

    private readonly PmSetupStore _store;
    private readonly PmWizardHost _host;
    private readonly PmHoursForm _hours;
    private readonly PmVoicemailForm _voicemail;
    /// <summary>The card showing now; not the server's step.</summary>
    private PbxWizStep? _open;
    /// <summary>The <see cref="PbxWizSetup.Step"/> the view last rendered from. When the server's step moves, the open
    /// card follows it.</summary>
    private PbxWizStep? _lastServerStep;
    /// <summary>While the test call is being watched, polls the server every ten seconds.</summary>
    private readonly DispatcherTimer _tcPoll = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>Until when the test call is being watched.</summary>
    private DateTime? _waitingUntil;
    private PbxSimpleRoute _inbound = PbxSimpleRoute.Default;
    /// <summary>The form epoch the draft above was loaded from.</summary>
    private int _inboundEpoch = -1;
    /// <summary>The push the draft above was loaded from; the draft reloads when the rev moves.</summary>
    private long? _inboundRev;
    /// <summary>Which line's inbound rule is open, once the staff picked one.</summary>
    private string? _inboundLine;
    /// <summary>A watch on the test call ran out (or found it working); the card then says so.</summary>
    private bool _polled;

    /// <summary>The progress and the list of steps.</summary>
    public StackPanel ListPart { get; } = TestIdExtensions.A11yName(
        TestIdExtensions.TestId(new IdStack { Margin = new Thickness(16, 8, 16, 16) }, "pm_wizard"),
        SsText.T("ssWizardTitle"));

    /// <summary>The current step's single card.</summary>
    public ContentControl CardPart { get; } = new()
    {
        Margin = new Thickness(16, 8, 16, 16),
    };

    public PbxWizardScreenPane(PmSetupStore store, PmWizardHost host)
    {
        _store = store;
        _host = host;
        _hours = new PmHoursForm(store, true, host.Why,
            () => OpenWeb(),
            Render,
            () => GoNext(PbxWizStep.Hours));
        _voicemail = new PmVoicemailForm(store, true, host.Why,
            Render,
            () => GoNext(PbxWizStep.Voicemail));
        _tcPoll.Tick += (_, _) => PollAsync();
    }

    /// <summary>The wizard started fresh.</summary>
    public void Reset()
    {
        _open = null;
        _lastServerStep = null;
        _waitingUntil = null;
        _polled = false;
        _tcPoll.Stop();
    }

    /// <summary>The host is closing.</summary>
    public void Stop()
    {
        _tcPoll.Stop();
    }

    /// <summary>Renders progress, the summary list, and the open card.</summary>
    public void Render()
    {
        var s = _store.Setup;
        // Open the card at the step the server points at the first time, and again whenever the server's step moves;
        // otherwise the card the staff opened stays open.
        if (s is not null)
        {
            if (_open is null || (_lastServerStep is not null && s.Step != _lastServerStep))
            {
                _open = PbxWizard.Resume(s, _store.IsOwner);
            }
            _lastServerStep = s.Step;
        }

        ListPart.Children.Clear();
        switch (_store.Load)
        {
            case PbxHubLoad.Loading:
                ListPart.Children.Add(Kit.Caption(SsText.T("pmLoading")));
                CardPart.Content = null;
                return;
            case PbxHubLoad.Unavailable:
                ListPart.Children.Add(Kit.Text(SsText.T("pmErrOffline")));
                var retry = Kit.Button(SsText.T("pmRetry"), true, "pm_wiz_retry", () => _store.ReloadAsync());
                retry.Margin = new Thickness(0, 8, 0, 0);
                ListPart.Children.Add(retry);
                CardPart.Content = null;
                return;
            case PbxHubLoad.Revoked:
                ListPart.Children.Add(TestIdExtensions.TestId(Kit.Text(SsText.T("pmErrAccessRevoked")), "pm_wiz_revoked"));
                CardPart.Content = null;
                return;
        }

        Progress(s!);
        foreach (var step in PbxWizStep.All)
        {
            ListPart.Children.Add(StepRow(step, s!));
        }
        CardPart.Content = _open is { } open ? Card(open) : null;
    }

    /// <summary>Step N of M, and the caption that what is ticked is already on the telephone.</summary>
    private void Progress(PbxWizSetup s)
    {
        var stack = TestIdExtensions.TestId(new IdStack { Margin = new Thickness(0, 0, 0, 8) }, "pm_wizard_progress");
        if (s is not null)
        {
            stack.Children.Add(TestIdExtensions.TestId(Kit.Text(SsText.F("ssWizardStep",
                ("n", s.Step.Position), ("total", PbxWizStep.Total)), "Garvora.Text.Section"), "pm_wiz_progress_step"));
            // A step the staff opened away from the server's step: one tap back to the step that counts.
            if (_open is { } shown && shown != s.Step && s.Step != PbxWizStep.Done)
            {
                stack.Children.Add(Kit.TextButton(
                    SsText.F("pmWizResume", ("n", s.Step.Position)),
                    "pm_wiz_resume", () =>
                    {
                        _open = PbxWizard.Resume(s, _store.IsOwner);
                        Render();
                    }));
            }
        }
        stack.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmWizSavedOnServer"), 2), "Garvora.Brand.TextMuted.Brush"));
        ListPart.Children.Add(stack);
    }

    // ------------------------------------------------------------------ rows

    /// <summary>One step in the summary list: tap moves the card to it.</summary>
    private UIElement StepRow(PbxWizStep step, PbxWizSetup? setup)
    {
        var state = _store.State(step);
        var current = setup?.Step == step;
        var name = step.Position + ". " + SsText.T(step.LabelKey);

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = Kit.Text(name);
        if (current)
        {
            label.FontWeight = System.Windows.FontWeights.SemiBold;
        }
        if (!state.IsEnabled)
        {
            label.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        }
        grid.Children.Add(label);

        // The verified answer beside the label, with its own test id.
        var check = setup?.Check(step);
        if (check is { } meaning)
        {
            var dot = TestIdExtensions.TestId(PmKit.DotLine(PbxWizard.CheckLevel(meaning), SsText.T(PbxWizard.CheckKey(meaning))),
                "pm_wiz_step_" + step.Id + "_check");
            Grid.SetColumn(dot, 1);
            grid.Children.Add(dot);
        }

        var row = Kit.TextButton(name, "pm_wiz_step_" + step.Id, () =>
        {
            _open = step;
            Render();
        });
        row.Content = grid;
        row.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        row.Padding = new Thickness(8, 6, 8, 6);
        if (_open == step)
        {
            // The chosen card, marked by the surface it sits on; bold marks the server's current step.
            row.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.Surface2.Brush");
        }
        row.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Text.Brush");
        AutomationProperties.SetName(row, name);

        if (state.Why is { } why)
        {
            AutomationProperties.SetHelpText(row, SsText.T(why));
        }
        var stack = new StackPanel();
        stack.Children.Add(row);
        // A disabled step says why itself, one tap away; an open one already shows it in its own card.
        if (_open != step && state.Why is { } blocked)
        {
            stack.Children.Add(PmKit.WhyLine(blocked, _host.Why, "pm_wiz_step_" + step.Id + "_why"));
        }
        return stack;
    }

    // ------------------------------------------------------------------ the card

    /// <summary>The one card for the open step.</summary>
    private UIElement Card(PbxWizStep step)
    {
        if (step == PbxWizStep.Number)
        {
            return NumberCard();
        }
        if (step == PbxWizStep.OwnerExtension)
        {
            return OwnerCard();
        }
        if (step == PbxWizStep.Team)
        {
            return TeamCard();
        }
        if (step == PbxWizStep.Inbound)
        {
            return InboundCard();
        }
        if (step == PbxWizStep.Hours)
        {
            return HoursCard();
        }
        if (step == PbxWizStep.Voicemail)
        {
            return VoicemailCard();
        }
        if (step == PbxWizStep.TestCall)
        {
            return TestCallCard();
        }
        return DoneCard();
    }

    /// <summary>A card is one body and one primary action.</summary>
    private static StackPanel Body(string testId, string title)
    {
        var stack = TestIdExtensions.TestId(new IdStack(), testId);
        stack.Children.Add(PmKit.Title(title));
        return stack;
    }

    /// <summary>A hint line under a card's title, in the same style as the body it leads.</summary>
    private static TextBlock Hint(string key)
    {
        var hint = Kit.Text(SsText.T(key), "Garvora.Text.Body", 6);
        hint.TextWrapping = TextWrapping.Wrap;
        return hint;
    }

    private PbxElementState PatchState => _store.State(PbxWizStep.Done, "patch");

    /// <summary>The card's single primary action, with the state's Why shown when it cannot be tapped, and an optional
    /// skip beside it.</summary>
    private WrapPanel Footer(string title, PbxElementState state, string testId, Action act,
        string? skip = null, Action? onSkip = null)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(PmKit.Action(title, state, testId, true, act, _host.Why));
        if (skip is not null && onSkip is not null)
        {
            row.Children.Add(PmKit.Action(skip, state, testId + "_skip", false, onSkip, _host.Why));
        }
        return row;
    }

    /// <summary>Advance then show the next card; the store refuses the next if it cannot, and says why.</summary>
    private void GoNext(PbxWizStep after, IReadOnlyDictionary<string, string>? refs = null)
    {
        _store.AdvanceAsync(PbxWizard.NextFor(after, _store.IsOwner), refs);
    }

    private void OpenWeb()
    {
        _host.OpenAdmin("/telephony");
    }

    // ---- step 1: the telephone number ----

    private UIElement NumberCard()
    {
        var card = Body(PhoneUiElements.Id(PhoneUiElement.PmWizardNumber), SsText.T("ssStepNumber"));
        var st = _store.State(PbxWizStep.Number);

        card.Children.Add(Hint("pmWizNumberHint"));
        if (st.Why is { } why)
        {
            card.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_number_why"));
        }

        // The ticked row is the trunk the server's draft already attached (DraftRefs), else the first trunk.
        var setup = _store.Setup;
        string? chosen = null;
        if (_store.Canon is { } c)
        {
            chosen = c.Trunks.FirstOrDefault(t => setup?.DraftRefs.TryGetValue("trunkId", out var h) == true && t.Id == h)?.Id;
            chosen ??= c.Trunks.FirstOrDefault()?.Id;
            foreach (var trunk in c.Trunks)
            {
                var lines = c.Lines.Where(l => l.TrunkId == trunk.Id).Select(l => l.Label ?? l.Number).ToList();
                var tid = trunk.Id;
                var row = Kit.NavRow((tid == chosen ? "✓ " : "") + trunk.Name,
                    lines.Count > 0 ? string.Join(", ", lines) : null,
                    "pm_wiz_trunk_" + tid,
                    () => { if (st.IsEnabled && setup is not null) _store.AdvanceAsync(setup.Step, new Dictionary<string, string> { ["trunkId"] = tid }); });
                PmKit.Grey(row, st);
                card.Children.Add(row);
            }
        }
        else
        {
            card.Children.Add(PmKit.WhyLine("pmWhyUnknown", _host.Why, "pm_wiz_number_unknown"));
        }

        card.Children.Add(PmKit.Action(SsText.T("pmTrunkAddTitle"), st, "pm_wiz_trunk_add", false,
            () => _host.Open(new PbxOpen(PbxTarget.Trunks)), _host.Why));

        // Continuing with the ticked trunk needs nothing more from the staff: Next advances with it.
        var patch = st.IsEnabled ? PatchState : st;
        if (chosen is { } id)
        {
            card.Children.Add(Footer(SsText.T("pmNext"), patch, "pm_wiz_number_next",
                () => GoNext(PbxWizStep.Number, new Dictionary<string, string> { ["trunkId"] = id }),
                null, null));
        }
        else
        {
            // With no trunk there is nothing to pass on, so the footer only skips.
            card.Children.Add(Footer(SsText.T("pmWizSkip"), patch, "pm_wiz_number_next",
                () => GoNext(PbxWizStep.Number),
                null, null));
        }
        return card;
    }

    // ---- step 2: your own extension ----

    private UIElement OwnerCard()
    {
        var card = Body(PhoneUiElements.Id(PhoneUiElement.PmWizardOwnerExtension), SsText.T("ssStepOwnerExt"));
        var st = _store.State(PbxWizStep.OwnerExtension, "owner");

        if (!st.IsEnabled && st.Why == "pmWhyOwnerOnly")
        {
            // Not the owner: nothing to do here, say who does, and let the staff go on.
            card.Children.Add(TestIdExtensions.TestId(Hint("pmWizOwnerOnlyStep"), "pm_wiz_owner_only"));
            card.Children.Add(PmKit.WhyLine("pmWhyOwnerOnly", _host.Why, "pm_wiz_owner_why"));
            card.Children.Add(Footer(SsText.T("pmNext"), _store.State(PbxWizStep.Team, "patch"),
                "pm_wiz_owner_next", () => _store.AdvanceAsync(PbxWizStep.Team), null, null));
            return card;
        }

        card.Children.Add(Hint("pmWizOwnerExtHint"));
        if (st.Why is { } why)
        {
            card.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_owner_why"));
        }

        var number = _store.OwnerExtension
            ?? (_store.Canon is { } c ? PbxWizard.OperatorExtension(c, _store.Setup?.OperatorId) : null);
        var verified = PbxWizard.Stored(_store.Setup?.Check(PbxWizStep.OwnerExtension)) || number is not null;
        if (number is not null)
        {
            card.Children.Add(TestIdExtensions.TestId(
                Kit.Text(SsText.T("ssStepOwnerExt") + ": " + number, "Garvora.Text.Section", 8),
                "pm_wiz_owner_ext"));
        }

        if (verified)
        {
            // Only a binding to this app reads as connected here.
            if (_host.ConnectedHere())
            {
                card.Children.Add(TestIdExtensions.TestId(PmKit.DotLine(PbxLevel.Ok, SsText.T("ssCheckApplied")), "pm_wiz_connect_state"));
            }
            else
            {
                // Known at the server but not bound to this app: connecting is the one thing to do here.
                card.Children.Add(PmKit.Action(SsText.T("pmWizConnectThis"), st, "pm_wiz_connect", false,
                    _host.ConnectThis, _host.Why));
            }
            card.Children.Add(Footer(SsText.T("pmNext"), st.IsEnabled ? PatchState : st,
                "pm_wiz_owner_next", () => _store.AdvanceAsync(PbxWizStep.Team), null, null));
        }
        else
        {
            // No owner extension known yet: create one.
            card.Children.Add(Footer(SsText.T("pmNext"), st, "pm_wiz_owner_create",
                () => _store.CreateOwnerExtensionAsync(), null, null));
        }
        return card;
    }

    // ---- step 3: people ----

    private UIElement TeamCard()
    {
        var card = Body(PhoneUiElements.Id(PhoneUiElement.PmWizardTeam), SsText.T("ssStepTeam"));
        var st = _store.State(PbxWizStep.Team);

        card.Children.Add(Hint("pmWizTeamHint"));
        if (st.Why is { } why)
        {
            card.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_team_why"));
        }
        if (_store.Canon is { } canon)
        {
            foreach (var (id, name, number) in PbxWizard.Team(canon))
            {
                card.Children.Add(TestIdExtensions.TestId(
                    Kit.Text(number is null ? name : number + " (" + name + ")", "Garvora.Text.Body", 4),
                    "pm_wiz_team_" + id));
            }
        }
        else
        {
            // Unreadable: say so rather than show an empty team.
            card.Children.Add(PmKit.WhyLine("pmWhyUnknown", _host.Why, "pm_wiz_team_unknown"));
        }

        // The two actions share one row; each still shows its own disabled-state Why (PmKit.Action).
        var cta = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        cta.Children.Add(PmKit.Action(SsText.T("pmStaffAddTitle"), st, "pm_wiz_team_add", false,
            () => _host.Open(new PbxOpen(PbxTarget.Staff)), _host.Why));
        cta.Children.Add(PmKit.Action(SsText.T("pmHowInvite"), st.IsEnabled ? _store.StateOf("wizard.teamInvite") : st,
            PhoneUiElements.Id(PhoneUiElement.PmWizardTeamInvite), false,
            () => _host.Open(new PbxOpen(PbxTarget.Staff)), _host.Why));
        card.Children.Add(cta);
        card.Children.Add(Footer(SsText.T("pmNext"), st.IsEnabled ? PatchState : st,
            "pm_wiz_team_next", () => GoNext(PbxWizStep.Team), SsText.T("pmWizLater"), () => GoNext(PbxWizStep.Team)));
        return card;
    }

    // ---- step 4: who answers when someone rings ----

    private UIElement InboundCard()
    {
        var card = Body(PhoneUiElements.Id(PhoneUiElement.PmWizardInbound), SsText.T("ssStepInbound"));
        var st = _store.State(PbxWizStep.Inbound, "inbound");

        card.Children.Add(Hint("pmWizInboundHint"));
        if (st.Why is { } why)
        {
            card.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_inbound_why"));
        }

        var c = _store.Canon;
        if (c is null)
        {
            // Unreadable: say so and offer a retry, with no guessed rule.
            card.Children.Add(PmKit.WhyLine("pmWhyUnknown", _host.Why, "pm_wiz_inbound_unknown"));
            card.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_wiz_inbound_retry",
                () => _store.ReloadAsync()));
            return card;
        }

        // The draft is the server's rule in the picker's vocabulary. Loading it again would snap the choices back while
        // the staff was looking at them, so it reloads only when the push (Rev) or the form epoch changes.
        if (_inboundRev != c.Rev || _inboundEpoch != _store.FormEpoch)
        {
            _inbound = PbxWizard.InboundDraft(c);
            _inboundRev = c.Rev;
            _inboundEpoch = _store.FormEpoch;
        }

        // The picked line is kept only while it still exists; otherwise the line follows the server's draft.
        var lineId = _inboundLine is { } pinned && c.Line(pinned) is not null
            ? pinned
            : PbxWizard.LineOf(c, _store.Setup?.DraftRefs);

        if (c.Lines.Count > 1)
        {
            card.Children.Add(PmKit.FieldLabel(SsText.T("ssStepNumber")));
            var lines = TestIdExtensions.TestId(new ComboBox
            {
                MinHeight = 32,
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            }, "pm_wiz_inbound_line");
            AutomationProperties.SetName(lines, SsText.T("ssStepNumber"));
            foreach (var item in c.Lines)
            {
                lines.Items.Add(new ComboBoxItem { Content = item.Title, Tag = item.Id });
            }
            lines.SelectedItem = lines.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == lineId);
            lines.SelectionChanged += (_, _) =>
            {
                if ((lines.SelectedItem as ComboBoxItem)?.Tag is string id && id != lineId)
                {
                    _inboundLine = id;
                    Render();
                }
            };
            PmKit.Grey(lines, st);
            card.Children.Add(lines);
        }
        else if (c.Lines.FirstOrDefault() is { } only)
        {
            card.Children.Add(Kit.Colored(Kit.Caption(only.Title, 4), "Garvora.Brand.TextMuted.Brush"));
        }

        // A rule with more in it than the picker below can show must be edited whole in the web editor.
        if (PbxWizard.InboundComplex(c))
        {
            card.Children.Add(PmKit.WhyLine("pmWhyComplexRule", _host.Why, "pm_wiz_inbound_complex"));
            card.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_wiz_inbound_web", OpenWeb));
            // The editor has its own Save; Next only advances.
            card.Children.Add(Footer(SsText.T("pmNext"), st.IsEnabled ? PatchState : st,
                "pm_wiz_inbound_next", () => GoNext(PbxWizStep.Inbound)));
            return card;
        }

        InboundForm(card, c, st);
        var problem = _inbound.Problem(true);
        if (st.IsEnabled && problem is { } gap)
        {
            card.Children.Add(PmKit.Error(SsText.T(gap), "pm_wiz_inbound_problem"));
        }
        var diff = st.IsEnabled && problem is { } why2
            ? PbxElementState.Off(why2)
            : st;
        var line = lineId;
        card.Children.Add(Footer(SsText.T("pmNext"), diff, "pm_wiz_inbound_save",
            () => _store.SaveInboundAsync(_inbound, line, SsText.T("ssStepInbound"))));
        return card;
    }

    /// <summary>Who answers, how long it rings, and what happens then.</summary>
    private void InboundForm(StackPanel p, PbxRouteCanon c, PbxElementState st)
    {
        p.Children.Add(Kit.Label(SsText.T(""), 8));
        var kind = _inbound.Who switch
        {
            PbxRouteWho.Staff => "staff",
            PbxRouteWho.Group => "group",
            PbxRouteWho.All => "all",
            _ => "voicemail",
        };
        var who = TestIdExtensions.TestId(
            Kit.Segmented(["staff", "group", "all", "voicemail"], kind,
                k => SsText.T(k switch
                {
                    "staff" => "pmRtWhoStaff",
                    "group" => "pmRtWhoGroup",
                    "all" => "pmRtWhoAll",
                    _ => "pmRtWhoVoicemail",
                }),
                k =>
                {
                    if (k != kind)
                    {
                        SetInbound(_inbound with
                        {
                            Who = k switch
                            {
                                "staff" => new PbxRouteWho.Staff(PbxRoutes.StaffChoices(c).FirstOrDefault().Item1 ?? ""),
                                "group" => new PbxRouteWho.Group(PbxRoutes.GroupChoices(c).FirstOrDefault().Item1 ?? ""),
                                "all" => new PbxRouteWho.All(),
                                _ => new PbxRouteWho.Voicemail(),
                            },
                        });
                    }
                },
                "pm_wiz_inbound_who",
                k => "pm_wiz_inbound_who_" + k),
            "pm_wiz_inbound_who");
        foreach (var control in who.Children.OfType<Control>())
        {
            PmKit.Grey(control, st);
        }
        p.Children.Add(who);

        if (_inbound.Who is PbxRouteWho.Staff or PbxRouteWho.Group)
        {
            var choices = _inbound.Who is PbxRouteWho.Staff ? PbxRoutes.StaffChoices(c) : PbxRoutes.GroupChoices(c);
            var selected = _inbound.Who switch
            {
                PbxRouteWho.Staff s => s.Ext,
                PbxRouteWho.Group g => g.Ext,
                _ => null,
            };
            if (choices is not null && selected is not null)
            {
                var cb = TestIdExtensions.TestId(new ComboBox
                {
                    MinHeight = 32,
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                }, "pm_wiz_inbound_ext");
                AutomationProperties.SetName(cb, SsText.T(""));
                if (choices.All(x => x.Item1 != selected))
                {
                    cb.Items.Add(new ComboBoxItem
                    {
                        Content = selected.Length == 0 ? "—" : PbxRoutes.ExtensionLabel(selected, c, PmKit.T),
                        Tag = selected,
                    });
                }
                foreach (var (ext, label) in choices)
                {
                    cb.Items.Add(new ComboBoxItem { Content = label, Tag = ext });
                }
                cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == selected);
                cb.SelectionChanged += (_, _) =>
                {
                    if ((cb.SelectedItem as ComboBoxItem)?.Tag is string ext && ext != selected)
                    {
                        SetInbound(_inbound with
                        {
                            Who = _inbound.Who is PbxRouteWho.Group
                                ? new PbxRouteWho.Group(ext)
                                : new PbxRouteWho.Staff(ext),
                        });
                    }
                };
                PmKit.Grey(cb, st);
                p.Children.Add(cb);
            }
        }

        if (_inbound.Who is PbxRouteWho.Voicemail)
        {
            return;
        }

        p.Children.Add(Kit.Label(SsText.T(""), 12));
        var wait = TestIdExtensions.TestId(new ComboBox
        {
            MinHeight = 32,
            MinWidth = 160,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        }, "pm_wiz_inbound_wait");
        AutomationProperties.SetName(wait, SsText.T(""));
        for (var sec = 5; sec <= 120; sec += 5)
        {
            wait.Items.Add(new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", sec)), Tag = sec });
        }
        if (!wait.Items.OfType<ComboBoxItem>().Any(i => i.Tag is int v && v == _inbound.WaitSec))
        {
            wait.Items.Insert(0, new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", _inbound.WaitSec)), Tag = _inbound.WaitSec });
        }
        wait.SelectedItem = wait.Items.OfType<ComboBoxItem>().First(i => i.Tag is int v && v == _inbound.WaitSec);
        wait.SelectionChanged += (_, _) =>
        {
            if ((wait.SelectedItem as ComboBoxItem)?.Tag is int v && v != _inbound.WaitSec)
            {
                SetInbound(_inbound with { WaitSec = v });
            }
        };
        PmKit.Grey(wait, st);
        p.Children.Add(wait);

        var then = TestIdExtensions.TestId(Kit.Segmented(
            [PbxRouteThen.Voicemail, PbxRouteThen.Hangup],
            _inbound.Then, t => SsText.T(t == PbxRouteThen.Voicemail ? "pmRtWhoVoicemail" : "pmRtThenHangup"),
            t =>
            {
                if (t != _inbound.Then)
                {
                    SetInbound(_inbound with { Then = t });
                }
            }, "pm_wiz_inbound_then",
            t => t == PbxRouteThen.Voicemail ? "pm_wiz_inbound_then_voicemail" : "pm_wiz_inbound_then_hangup"),
            "pm_wiz_inbound_then");
        foreach (var control in then.Children.OfType<Control>())
        {
            PmKit.Grey(control, st);
        }
        p.Children.Add(then);
    }

    private void SetInbound(PbxSimpleRoute d)
    {
        _inbound = d;
        Render();
    }

    // ---- steps 5, 6, 7 ----

    private UIElement HoursCard()
    {
        return TestIdExtensions.TestId(_hours.Build(), PhoneUiElements.Id(PhoneUiElement.PmWizardHours));
    }

    private UIElement VoicemailCard()
    {
        return TestIdExtensions.TestId(_voicemail.Build(), PhoneUiElements.Id(PhoneUiElement.PmWizardVoicemail));
    }

    // ---- step 8: a test call ----

    private UIElement TestCallCard()
    {
        var card = Body(PhoneUiElements.Id(PhoneUiElement.PmWizardTestCall), SsText.T("ssStepTestCall"));
        var st = _store.State(PbxWizStep.TestCall);
        var verified = _store.Setup?.Check(PbxWizStep.TestCall) == PbxWizCheck.Verified;

        card.Children.Add(Hint("pmTcHint"));
        if (st.Why is { } why)
        {
            card.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_tc_why"));
        }

        // Every number the server lists for the test call, each named.
        foreach (var number in _store.Steps?.TestNumbers ?? [])
        {
            var row = TestIdExtensions.TestId(
                Kit.Text(SsText.F("pmTcNumber", ("number", number.Number)), "Garvora.Text.Section", 6),
                "pm_wiz_tc_number_" + number.LineId);
            card.Children.Add(row);
        }

        // Only a test call that reached someone counts as working; until then the card says whether it is still
        // being watched, or that the watch found nothing yet.
        if (verified)
        {
            card.Children.Add(TestIdExtensions.TestId(PmKit.DotLine(PbxLevel.Ok, SsText.T("pmTcOk")), "pm_wiz_tc_ok"));
        }
        else if (_waitingUntil is not null)
        {
            card.Children.Add(TestIdExtensions.TestId(Kit.Caption(SsText.T("pmTcWaiting"), 6), "pm_wiz_tc_waiting"));
        }
        else if (_polled)
        {
            card.Children.Add(TestIdExtensions.TestId(Kit.Caption(SsText.T("pmTcNotYet"), 6), "pm_wiz_tc_not_yet"));
        }
        // Say that a test call is not counted.
        card.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmTcNotCounted"), 6), "Garvora.Brand.TextMuted.Brush"));

        if (!verified)
        {
            var again = !st.IsEnabled
                ? st
                : _store.Steps?.TestNumbers is { Count: 0 }
                    ? PbxElementState.Off("pmRchNoNumbers")
                    : _waitingUntil is not null
                        ? PbxElementState.Off("pmWhyBusy")
                        : st;
            card.Children.Add(PmKit.Action(SsText.T("pmTcAgain"), again, "pm_wiz_tc_again", false, StartWaiting
                , _host.Why));
        }

        card.Children.Add(Footer(SsText.T("pmNext"), PatchState, "pm_wiz_tc_next",
            () => GoNext(PbxWizStep.TestCall)));
        return card;
    }

    /// <summary>Watches the server for two minutes for the test call to be answered, so the tap has a visible effect.</summary>
    private void StartWaiting()
    {
        _polled = false;
        _waitingUntil = DateTime.UtcNow.AddMinutes(2);
        _tcPoll.Start();
        Render();
    }

    private async Task PollAsync()
    {
        if (_waitingUntil is not { } until)
        {
            _tcPoll.Stop();
            return;
        }
        if (_host.Visible())
        {
            await _store.ReloadProgressAsync();
        }
        if (_store.Setup?.Check(PbxWizStep.TestCall) == PbxWizCheck.Verified || DateTime.UtcNow >= until)
        {
            _tcPoll.Stop();
            _waitingUntil = null;
            _polled = true;
            Render();
        }
    }

    private UIElement DoneCard()
    {
        var card = Body("pm_wiz_step_done_card", SsText.T("ssStepDone"));
        if (_store.Setup?.Step == PbxWizStep.Done)
        {
            card.Children.Add(Hint("pmWizDoneHint"));
            var hub = Kit.Button(SsText.T("pmWizOpenHub"), true, "pm_wiz_open_hub", _host.Close);
            hub.Margin = new Thickness(0, 12, 0, 0);
            card.Children.Add(hub);
            return card;
        }

        // The verified answer of every checked step, one line each.
        foreach (var step in PbxWizStep.All.Where(x => x.Check is not null))
        {
            if (_store.Setup?.Check(step) is { } meaning)
            {
                card.Children.Add(PmKit.DotLine(PbxWizard.CheckLevel(meaning),
                    SsText.T(step.LabelKey) + " — " + SsText.T(PbxWizard.CheckKey(meaning))));
            }
        }
        card.Children.Add(PmKit.Action(SsText.T("pmDone"), PatchState, PhoneUiElements.Id(PhoneUiElement.PmWizardDone), true,
            () => _store.AdvanceAsync(PbxWizStep.Done), _host.Why));
        return card;
    }
}
