/*
 * Builds the WPF panel for the voicemail step of the PBX setup flow and keeps an editable draft,
 * which is reloaded from the store's steps only when the config revision or form epoch changes.
 * Build calls Fill first, then computes one element state from the step's availability and any
 * voicemail blocker, and applies it to the overflow choice, length combo, greeting choice and save
 * button. Each handler replaces the draft through a with-expression and calls the changed
 * callback. Save hands the draft to the store, and a skip button appears only when a skip action
 * was passed in.
 */
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VelreVan.Ui.PbxManage;



sealed class PmVoicemailForm
{
    /// <summary>
    /// Stays Default until Fill sees non-null steps.
    /// </summary>
    private PbxWizVmDraft _draft = PbxWizVmDraft.Default;
    /// <summary>
    /// These three fields record the source of the last load, so edits survive rebuilds at the same
    /// revision and epoch but are dropped when either changes.
    /// </summary>
    private long? _filledRev;
    private bool _filled;
    private int _epoch = -1;
    private readonly PmSetupStore _store;
    private readonly bool _advance;
    private readonly System.Action<string> _why;
    private readonly System.Action _changed;
    private readonly System.Action? _skip;

    public PmVoicemailForm(PmSetupStore store, bool advance, System.Action<string> why, System.Action changed, System.Action? skip = default)
    {
        _store = store;
        _advance = advance;
        _why = why;
        _changed = changed;
        _skip = skip;
    }

    public StackPanel Build()
    {
        Fill();
        var vm = _store.Steps?.Voicemail;
        var step = _store.State(PbxWizStep.Voicemail, "voicemail");
        var blocked = PbxWizard.VoicemailBlocker(vm);
        // Enabled step without blocker gives Enabled; enabled but blocked gives Off with the
        // blocker key; a disabled step gives Off with its reason or "pmWhyReadOnly". On the second
        // branch blocked is non-null, since IsEnabled held and the first test failed.
        var editable = step.IsEnabled && blocked is null ? PbxElementState.Enabled
            : step.IsEnabled ? PbxElementState.Off(blocked!)
            : PbxElementState.Off(step.Why ?? "pmWhyReadOnly");
        var panel = new IdStack { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(PmKit.Title(SsText.T("ssStepVoicemail")));
        if (step.Why is { } worked) panel.Children.Add(PmKit.WhyLine(worked, _why, "pm_wiz_vm_why"));
        if (step.IsEnabled && blocked is not null)
        {
            // Blocker keys starting with "pmWhy" get an explainable why line; any other key is
            // translated and shown as a muted caption.
            panel.Children.Add(blocked.StartsWith("pmWhy", StringComparison.Ordinal)
                ? PmKit.WhyLine(blocked, _why, "pm_wiz_vm_problem")
                : Kit.Colored(Kit.Caption(SsText.T(blocked), 4), "Garvora.Brand.TextMuted.Brush").TestId("pm_wiz_vm_problem"));
        }
        if (vm?.GroupName is { } group)
            panel.Children.Add(Kit.Caption(group, 4).TestId("pm_wiz_vm_group"));

        panel.Children.Add(Kit.Label(SsText.T(""), 12));
        // With group overflow set, the choice is replaced by a web-only notice and the loaded
        // overflow value is kept as is.
        if (vm?.GroupOverflow == true)
            panel.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _why, "pm_wiz_vm_group_overflow"));
        else
        {
            // The draft changes and _changed fires only for a different choice, so re-picking the
            // current one is silent.
            var overflow = Kit.Segmented(PbxWizard.OffChoices(canKeep: true), _draft.Overflow,
                    o => SsText.T(PbxWizard.OffKey(o)),
                    o => { if (o != _draft.Overflow) { _draft = _draft with { Overflow = o }; _changed(); } },
                    testIdPrefix: "pm_wiz_vm_overflow", tagOf: o => "pm_wiz_vm_overflow_" + PbxWizard.Wire(o))
                .TestId("pm_wiz_vm_overflow");
            GreyAll(overflow, editable);
            panel.Children.Add(overflow);
        }

        // The form below only matters for an enabled voicemail.
        if (_draft.Overflow == PbxWizOff.Voicemail)
        {
            panel.Children.Add(PmKit.FieldLabel(SsText.T("pmVmMaxLen")));
            var len = new ComboBox { MinHeight = 32, MinWidth = 120, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }
                .TestId("pm_wiz_vm_maxsec");
            AutomationProperties.SetName(len, SsText.T("pmVmMaxLen"));
            // Falls back to 30, 60 and 120 seconds when there is no voicemail data or no choice
            // list.
            foreach (var sec in vm?.MaxSecChoices ?? [30, 60, 120])
                len.Items.Add(new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", sec)), Tag = sec });
            // Set before the handler is attached, so the initial selection does not call _changed;
            // a MaxSec outside the list leaves nothing selected.
            len.SelectedItem = len.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is int sec && sec == _draft.MaxSec);
            len.SelectionChanged += (_, _) =>
            {
                if ((len.SelectedItem as ComboBoxItem)?.Tag is int sec && sec != _draft.MaxSec)
                {
                    _draft = _draft with { MaxSec = sec };
                    _changed();
                }
            };
            PmKit.Grey(len, editable);
            panel.Children.Add(len);

            panel.Children.Add(Kit.Label(SsText.T("pmVmGreeting"), 12));
            // Without voicemail data only the default spoken greeting is offered.
            IReadOnlyList<PbxWizGreeting> picks = vm is null
                ? [PbxWizGreeting.DefaultTts]
                : PbxWizard.GreetingChoices(vm);
            var row = Kit.Segmented(picks, _draft.Greeting, x => SsText.T(PbxWizard.GreetingKey(x)),
                    x => { if (x != _draft.Greeting) { _draft = _draft with { Greeting = x }; _changed(); } },
                    testIdPrefix: "pm_wiz_vm_greeting", tagOf: x => "pm_wiz_vm_greeting_" + PbxWizard.Wire(x))
                .TestId("pm_wiz_vm_greeting");
            GreyAll(row, editable);
            panel.Children.Add(row);
            if (_draft.Greeting == PbxWizGreeting.DefaultTts)
                panel.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmVmGreetSample"), 2), "Garvora.Brand.TextMuted.Brush"));

            // The upload notice shows unless the greeting is "recorded", which includes a null vm.
            if (vm?.Greeting != "recorded")
            {
                var upload = new IdStack { Margin = new Thickness(0, 6, 0, 0) }.TestId("pm_wiz_vm_upload");
                upload.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmVmGreetUpload"), "Garvora.Text.Body", 0), "Garvora.Brand.TextMuted.Brush"));
                upload.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _why, "pm_wiz_vm_upload_why"));
                panel.Children.Add(upload);
            }
        }

        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The returned task is discarded; _advance picks both the "Next" label and the advance
        // flag.
        buttons.Children.Add(PmKit.Action(SsText.T(_advance ? "pmNext" : "pmSave"), editable, "pm_wiz_vm_save", true,
            () => _ = _store.SaveVoicemailAsync(_draft, advance: _advance), _why));
        // When the voicemail step is enabled, the skip button follows the Done step's state;
        // otherwise it reuses this step's disabled state.
        if (_skip is not null)
            buttons.Children.Add(PmKit.Action(SsText.T("pmWizSkip"),
                step.IsEnabled ? _store.State(PbxWizStep.Done, "patch") : step, "pm_wiz_vm_skip", primary: false, _skip, _why));
        panel.Children.Add(buttons);
        return panel;
    }


    private void Fill()
    {
        var steps = _store.Steps;
        if (steps is null)
            return;
        // With revision 7 and epoch 2 unchanged since the last fill, the draft and its edits are
        // kept.
        if (_filled && _filledRev == steps.ConfigRevision && _epoch == _store.FormEpoch)
            return;
        _draft = PbxWizard.VoicemailDraft(steps.Voicemail);
        _filledRev = steps.ConfigRevision;
        _epoch = _store.FormEpoch;
        _filled = true;
    }

    /// <summary>
    /// Does nothing for an enabled state; otherwise greys each Control child, leaving other
    /// elements untouched.
    /// </summary>
    private static void GreyAll(Panel p, PbxElementState state)
    {
        if (state.IsEnabled)
            return;
        // Greys only the buttons; the labels stay readable (the reason above
        // them says why).
        foreach (var child in p.Children.OfType<Control>())
            PmKit.Grey(child, state);
    }
}
