using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Controls.Icons;

namespace VelreVan.Ui.PbxManage;

/// <summary>The "new connection" wizard as one work surface: provider →
/// credentials → check (saved, answering, registered).</summary>
internal sealed class TrunkAddScreenPane
{
    public const string HeaderBack = "\uE72B";

    readonly PmTrunkAddActions _a;
    readonly TextBox _query;
    readonly StackPanel _ops = new();
    PmTrunkFields? _fields;   // remembered across the operator search so nothing typed is lost
    PmPasswordField? _password;
    PmTrunkAddView? _view;

    public TrunkAddScreenPane(PmTrunkAddActions actions)
    {
        _a = actions;
        _query = PmKit.Field("", "pm_trunk_add_search");
        AutomationProperties.SetName(_query, SsText.T("pmTrkSearchProvider"));
        _query.TextChanged += (_, _) => { if (_view is { } v) RenderOperators(v); };
    }

    public StackPanel Root { get; } = new() { Margin = new Thickness(16, 8, 16, 16) };

    public bool HasPassword => _password?.Present == true;

    /// Drop the boxes (and anything typed) completely, so the wizard no longer thinks it is
    /// editing a number of its own.
    public void Reset()
    {
        _password?.Wipe();
        _password = null;
        _fields = null;
        _query.Text = "";
    }

    /// Fresh boxes, prefilled from the given form.
    public void StartData(PbxTrunkForm form, bool hostKnown)
    {
        _password?.Wipe();
        _fields = new PmTrunkFields(form, hostKnown, Changed);
        _password = new PmPasswordField("pm_trunk_add_password", Changed);
    }

    public void Wipe() => _password?.Wipe();

    /// The three phases, each reachable from the one before it: pick a provider (or choose
    /// manual), fill the registration from it (or type your own), save and find out what the
    /// PBX reports.
    public void Render(PmTrunkAddView v)
    {
        _view = v;
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmTrunkAddTitle")));
        Root.Children.Add(Steps(v.Step));
        // The shared gate decides whether the wizard may add a trunk, and says why not.
        PbxElementState add = PbxHubModel.State("trunk.add", v.Ctx, v.Overview);
        if (!add.IsEnabled && add.Why is { } why)
            Root.Children.Add(PmKit.WhyLine(why, _a.Why, "pm_trunk_add_why"));

        if (v.Error is { } e)
            Root.Children.Add(PmKit.Error(SsText.T(e), "pm_trunk_add_error"));

        if (v.Step == PmAddStep.Provider)
        {
            IdStack body = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_provider");
            body.Children.Add(PmKit.FieldLabel(SsText.T("pmTrkCountry")));
            body.Children.Add(CountryPicker(v));

            // Its own panel so a keystroke swaps only the list below it — the filter box keeps
            // its caret across the refresh.
            body.Children.Add(PmKit.FieldLabel(SsText.T("pmTrkSearchProvider")));
            body.Children.Add(Detach(_query));
            body.Children.Add(Detach(_ops));
            RenderOperators(v);

            Button manual = Kit.NavRow(SsText.T("pmTrkOtherProvider"), null, "pm_trunk_add_manual", () =>
            {
                if (add.IsEnabled) _a.Choose(null);
                else if (add.Why is { } w) _a.Why(w);
            });
            manual.Margin = new Thickness(0, 8, 0, 0);
            PmKit.Grey(manual, add);
            body.Children.Add(manual);

            Root.Children.Add(body);
        }

        if (v.Step == PmAddStep.Data && _fields is { } f && _password is { } pw)
        {
            IdStack body = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_creds");
            if (v.Operator?.GuideUrl is { } guide)
            {
                Button guideButton = Kit.TextButton(SsText.T("pmTrkGuide"), "pm_trunk_add_guide", () => _a.Guide(guide));
                guideButton.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(guideButton);
            }

            if (!f.Register)
            {
                // Without registration the setup is the PBX's address going into the
                // provider's IP access list.
                StackPanel access = new();
                access.Children.Add(Kit.Label(SsText.T("pmTrkIpTitle")));
                access.Children.Add(Kit.Caption(SsText.T("pmTrkIpHint"), 2));
                if (v.PbxAddress is { } addr)
                {
                    access.Children.Add(Kit.Text(SsText.T("pmPbxAddress") + ": " + addr, "Garvora.Text.Body", 6));
                    Button copy = Kit.TextButton(SsText.T("pmCopy"), "pm_trunk_add_ip_copy", () => _a.Copy(addr));
                    copy.HorizontalAlignment = HorizontalAlignment.Left;
                    access.Children.Add(copy);
                }
                body.Children.Add(Kit.Card(access, 4).TestId("pm_trunk_add_ip"));
            }
            bool busy = v.Saving;
            f.SetEnabled(add.IsEnabled && !busy, add.IsEnabled ? null : add);
            f.SetError(v.ErrorField);
            body.Children.Add(Detach(f.Root));

            if (f.Register)
            {
                if (v.Erased)
                    body.Children.Add(PmKit.Error(SsText.T("pmPwdErased"), "pm_trunk_add_erased"));
                pw.SetEnabled(add.IsEnabled && !v.Saving);
                pw.SetError(v.ErrorField == "password");
                body.Children.Add(Detach(pw.Root));
            }

            WrapPanel actions = new();
            PbxElementState act = v.Saving ? PbxElementState.Off("pmWhyBusy") : add;
            actions.Children.Add(PmKit.Action(SsText.T(v.Saving ? "pmSaving" : "pmNext"), act,
                "pm_trunk_add_save", true, Save, _a.Why));
            // "Back" only has a destination while no trunk has been saved yet.
            if (v.TrunkId is null)
            {
                Button back = Kit.TextButton(SsText.T("pmBackStep"), "pm_trunk_add_back", _a.BackStep);
                back.Margin = new Thickness(0, 6, 0, 0);
                actions.Children.Add(back);
            }
            body.Children.Add(actions);
            Root.Children.Add(body);
        }

        if (v.Step == PmAddStep.Check)
        {
            IdStack body = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_check");
            body.Children.Add(CheckRow(SsText.T("pmSaved"), v.Saved, "pm_trunk_add_check_saved"));
            body.Children.Add(CheckRow(SsText.T("pmTrkProbeOk"), v.Answers, "pm_trunk_add_check_answers"));
            body.Children.Add(CheckRow(SsText.T(v.Register ? "pmTrkRegistered" : "pmTrkIpAccess"),
                v.Registered, "pm_trunk_add_check_registered"));
            if (v.Registered == PbxStep.Running)
                body.Children.Add(Kit.Caption(SsText.T(v.Applying ? "pmPbxApplying" : "pmTrkWaitReport"), 4));
            // Time until the change was applied, in whole seconds.
            if (v.AppliedAfter is { } ms)
                body.Children.Add(Kit.Caption("⏱ " +
                    Math.Round(ms.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s", 4)
                    .TestId("pm_trunk_add_check_ms"));
            // The PBX's own verdict, named in words a person can act on.
            if (v.Registered == PbxStep.Fail)
            {
                if (v.FailKey is { } fk)
                    body.Children.Add(PmKit.Error(SsText.F("pmRefusedReason",
                        ("reason", PmKit.T(fk, ("code", v.FailCode)))), "pm_trunk_add_fail"));
                if (v.FixKey is { } fix)
                    body.Children.Add(Kit.Text(SsText.T(fix), "Garvora.Text.Body", 4));
                // Wrong data is fixed on the credentials step.
                if (v.FixKey == "pmTrkFixData")
                    body.Children.Add(Kit.Button(SsText.T("pmTrkFixData"), false, "pm_trunk_add_fix", _a.FixData));
                body.Children.Add(Kit.Caption(SsText.T("pmTrkLeftSaved"), 4));
            }
            bool done = v.Registered is PbxStep.Ok or PbxStep.Fail
                || v.Answers == PbxStep.Fail;
            // While a check is still running there is nothing to retry.
            bool waiting = v.Registered == PbxStep.Running || v.Answers == PbxStep.Running
                || (v.Saved == PbxStep.Ok && !done);
            PbxElementState act = waiting ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.test", v.Ctx, v.Overview);
            body.Children.Add(PmKit.Action(SsText.T("pmRetry"), act,
                PhoneUiElements.Id(PhoneUiElement.PmTrunkTest),
                false, _a.Recheck, _a.Why));
            if (v.Registered == PbxStep.Ok)
                body.Children.Add(Kit.Text(SsText.T("pmTrkConnected"), "Garvora.Text.Section", 8)
                    .TestId("pm_trunk_add_connected"));
            // The report is in — offer the next steps for this trunk.
            if (v.TrunkId is not null && !waiting)
            {
                body.Children.Add(Kit.Button(SsText.T("pmTrkAddNumber"), false, "pm_trunk_add_next_number", _a.AddNumber));
                body.Children.Add(Kit.Button(SsText.T("pmTrkWhereInbound"), false, "pm_trunk_add_next_inbound", _a.Inbound));
                body.Children.Add(Kit.Button(SsText.T("pmTrkTestCall"), false, "pm_trunk_add_next_call", _a.TestCall));
                body.Children.Add(Kit.Button(SsText.T("pmDone"), true, "pm_trunk_add_done", _a.Done));
            }
            foreach (Button b in body.Children.OfType<Button>()) b.Margin = new Thickness(0, 6, 0, 0);
            Root.Children.Add(body);
        }
    }

    void Save()
    {
        if (_fields is not { } f || _password is not { } pw) return;
        _a.Save(f.Form, pw.Take());
    }

    void Changed()
    {
        if (_view is not { } v || v.Step != PmAddStep.Data || _fields is not { } f) return;
        // Registration flips whether the password box belongs on the step: redraw when the
        // screen shown no longer matches it.
        PmPasswordField? pw = _password;
        bool shown = pw is not null && Root.Children.OfType<StackPanel>().Any(p => p.Children.Contains(pw.Root));
        if (f.Register != shown)
            Render(v with { ErrorField = null, Erased = false });
        // Editing out of a server refusal means the next save re-probes — so the rejected-
        // password banner must not outlive the text that earned it.
        else if (v.ErrorField is not null || v.Erased)
        {
            _view = v with { ErrorField = null, Erased = false };
            _fields.SetError(null);
            _password?.SetError(false);
        }
    }

    void RenderOperators(PmTrunkAddView v)
    {
        _ops.Children.Clear();
        if (v.Step != PmAddStep.Provider) return;
        PbxElementState add = PbxHubModel.State("trunk.add", v.Ctx, v.Overview);
        if (v.Operators is not { } all) { _ops.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_loading")); return; }
        string q = (_query.Text ?? "").Trim();
        List<PbxCatalogOperator> hits = [.. all.Where(o => q.Length == 0 || o.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))];
        if (hits.Count == 0)
            _ops.Children.Add(Kit.Caption(SsText.T(v.CatalogFailed ? "pmErrOffline" : "pmNothingFound"), 8));
        foreach (PbxCatalogOperator op in hits)
        {
            Button b = Kit.NavRow(op.Name, op.Register ? op.Host : SsText.T("pmTrkIpAccess"), "pm_trunk_add_op_" + op.Id, () =>
            {
                if (add.IsEnabled) _a.Choose(op);
                else if (add.Why is { } w) _a.Why(w);
            });
            b.Margin = new Thickness(0, 4, 0, 0);
            PmKit.Grey(b, add);
            _ops.Children.Add(b);
        }
    }

    ComboBox CountryPicker(PmTrunkAddView v)
    {
        ComboBox cb = new ComboBox
        {
            MinHeight = 32, Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        }.TestId("pm_trunk_add_country");
        AutomationProperties.SetName(cb, SsText.T("pmTrkCountry"));
        IReadOnlyList<string> codes =
            v.Countries.Contains(v.Country) || v.Country.Length == 0
                ? v.Countries
                : [.. v.Countries.Append(v.Country)];
        foreach (string cc in codes.OrderBy(Name, StringComparer.CurrentCultureIgnoreCase))
            cb.Items.Add(new ComboBoxItem { Content = Name(cc), Tag = cc }.TestId("pm_trunk_add_country_" + cc));
        cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == v.Country);
        cb.IsEnabled = codes.Count > 1;
        cb.SelectionChanged += (_, _) =>
        {
            // Only a different country triggers a change; re-selecting the current one stays inert.
            if ((cb.SelectedItem as ComboBoxItem)?.Tag is string cc && cc != v.Country) _a.Country(cc);
        };
        return cb;
    }

    static string Name(string cc) { try { return new RegionInfo(cc).DisplayName; } catch (ArgumentException) { return cc; } }

    /// "1 · 2 · 3" — where the wizard is.
    static StackPanel Steps(PmAddStep step)
    {
        WrapPanel p = new() { Margin = new Thickness(0, 6, 0, 0) };
        string[] keys = ["pmTrkStepProvider", "pmTrkStepData", "pmTrkStepCheck"];
        for (int i = 0; i < keys.Length; i++)
        {
            TextBlock t = Kit.Text(
                $"{i + 1}. {SsText.T(keys[i])}", i == (int)step ? "Garvora.Text.Section" : "Garvora.Text.Caption");
            t.Margin = new Thickness(0, 0, 16, 0);
            // The current step is announced as such to a screen reader.
            if (i == (int)step) AutomationProperties.SetItemStatus(t, "current");
            p.Children.Add(t);
        }
        IdStack steps = new IdStack().TestId("pm_trunk_add_steps");
        steps.Children.Add(p);
        return steps;
    }

    /// done ✓ · failed ✕ · checking … · not needed ○ — so ✓ keeps meaning "success" on any row.
    static DockPanel CheckRow(string label, PbxStep state, string testId)
    {
        IdDock row = new IdDock { Margin = new Thickness(0, 4, 0, 0) }.TestId(testId);
        (string mark, string brush) = state switch
        {
            PbxStep.Running => ("…", "Garvora.Brand.TextMuted.Brush"),
            PbxStep.Ok => ("✓", "Garvora.Brand.Brand.Brush"),
            PbxStep.Fail => ("✕", "Garvora.Brand.Danger.Brush"),
            _ => ("○", "Garvora.Brand.TextMuted.Brush")
        };
        TextBlock icon = Kit.Colored(Kit.Text(mark, "Garvora.Text.Body"), brush);
        icon.Width = 20;
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(Kit.Text(label, "Garvora.Text.Body"));
        AutomationProperties.SetName(row, label);
        AutomationProperties.SetItemStatus(row, state.ToString().ToLowerInvariant());
        return row;
    }

    /// A screen swaps its content, it does not nest — any element reused across renders is
    /// removed from its previous panel first, so the new one is the one that owns it.
    static UIElement Detach(FrameworkElement e)
    {
        (e.Parent as Panel)?.Children.Remove(e);
        return e;
    }
}
