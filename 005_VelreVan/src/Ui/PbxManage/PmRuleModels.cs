using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace VelreVan.Ui.PbxManage;

/// <summary>Everything one rule screen draws from — one record so the wiring captures one thing.</summary>
internal sealed record PmRuleView(PhoneSsContext Ctx, PbxOverview? Overview, PbxRulesData? Data,
    bool Busy = false, string? Error = null, bool KeepDraft = false);

/// <summary>What a rule screen may ask of the window: judged from the snapshot it carries — the
/// screen never reaches into another page's fields. Save sends exactly the list it was given: a
/// card the screen cannot edit is resent unchanged, which is what the model already holds.</summary>
internal sealed record PmRuleActions(Action<string> Why, Action OpenWeb, Action<string> OpenPerson,
    Action<PbxRuleCard, IReadOnlyList<(string Kind, JsonObject Flow)>> Save, Action<string> LocalError);

/// <summary>The kit a rules screen shares with its two editors — the title and the one line that
/// says why an editor is frozen, the controls whose grey colour says so too (the whole wiring
/// lives in one place, not three), and the save button with its honest error.</summary>
internal static class PmRuleKit
{
    /// <summary>The title and, read-only, the reason behind it — a working screen says nothing here.</summary>
    public static void Head(Panel root, string titleKey, PbxElementState edit, Action<string> why, string testPrefix)
    {
        root.Children.Add(PmKit.Title(SsText.T(titleKey)));
        // The busy reason is left out here because the save bar already shows it on its own
        // button; any other reason for a locked editor gets the line, and a locked editor without
        // a reason gets none.
        if (!edit.IsEnabled && edit.Why is { } key && key != "pmWhyBusy")
            root.Children.Add(PmKit.WhyLine(key, why, testPrefix + "_why"));
    }

    /// <summary>A checkbox that is greyed, not hidden, when it cannot be used.</summary>
    public static CheckBox Switch(string title, string hint, bool value, PbxElementState state,
        string testId, Action<bool> onChange)
    {
        var box = Kit.Switch(title, hint, value, testId, onChange);
        PmKit.Grey(box, state);
        return box;
    }

    /// <summary>One of a few: radio buttons, so the choice is visible at a glance and never invalid.
    /// Each choice may carry its own reason to be frozen: a switch that is off is not disabled.</summary>
    public static StackPanel Choice(string? caption, IReadOnlyList<string> values, string selected,
        Func<string, string> labelKey, PbxElementState state, string group, Action<string> onPick,
        Func<string, PbxElementState?>? itemState = null, Func<string, string>? label = null)
    {
        var root = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(group);
        if (caption is not null) root.Children.Add(PmKit.FieldLabel(caption));
        var set = Kit.Segmented(values, selected, label ?? (v => SsText.T(labelKey(v))), v =>
        {
            // Clicking the choice that is already selected does not call onPick, so the model is
            // only told about real changes.
            if (v != selected) onPick(v);
        }, group, v => group + "_" + v);
        // This index walks values in step with the radio buttons, so Segmented must create exactly
        // one radio per value, in the same order. An extra radio would read past the end of
        // values.
        var i = 0;
        foreach (var radio in set.Children.OfType<RadioButton>())
            PmKit.Grey(radio, itemState?.Invoke(values[i++]) ?? state);
        root.Children.Add(set);
        return root;
    }

    /// <summary>Checkboxes for a set of operators, toggled into the selection the model gave back.</summary>
    public static StackPanel Operators(IReadOnlyList<PbxRuleOperator> ops, IReadOnlyList<string> selected,
        PbxElementState state, string testPrefix, Action<IReadOnlyList<string>> onChange)
    {
        var root = new IdStack { Margin = new Thickness(24, 4, 0, 0) }.TestId(testPrefix + "_ops");
        // This is a private ordinal copy: the caller's list is never touched, and any duplicate
        // ids collapse into one.
        var chosen = new HashSet<string>(selected, StringComparer.Ordinal);
        foreach (var op in ops)
        {
            var label = op.Extension + " · " + op.Name;
            var box = new CheckBox { Content = label, IsChecked = chosen.Contains(op.Id),
                Margin = new Thickness(0, 2, 0, 2) }.TestId(testPrefix + "_op_" + op.Extension);
            AutomationProperties.SetName(box, label);
            if (!op.Enabled) box.Opacity = 0.7;   // disabled operators stay visible, just flagged
            var id = op.Id;
            // Every toggle reports the whole selection rather than the change, sorted ordinally.
            // For example, checking "b" and then "a" reports ["a","b"] both times.
            box.Checked += (_, _) => { chosen.Add(id); onChange(Ordered(chosen)); };
            box.Unchecked += (_, _) => { chosen.Remove(id); onChange(Ordered(chosen)); };
            PmKit.Grey(box, state);
            root.Children.Add(box);
        }
        return root;
    }

    /// <summary>The chosen ids, sorted — checking boxes never reorders the list (never mutate
    /// the input, and a later change must not move the user's boxes under them).</summary>
    private static IReadOnlyList<string> Ordered(IEnumerable<string> ids)
        => ids.OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>A short text field with both its label and its own reason to be frozen.</summary>
    public static (StackPanel Wrap, TextBox Box) Field(string caption, string? hint, string text,
        PbxElementState state, string testId, int max = 12)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        wrap.Children.Add(PmKit.FieldLabel(caption));
        var box = PmKit.Field(text, testId, max);
        box.MaxWidth = 240;                 // a field is short — it is never meant to fill a dialog
        box.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        AutomationProperties.SetName(box, caption);
        PmKit.Grey(box, state);
        wrap.Children.Add(box);
        // The hint sits under the box and only when one is given.
        if (hint is not null) wrap.Children.Add(Kit.Caption(hint));
        return (wrap, box);
    }

    /// <summary>The error and the save button of one form. Error first, then the button exactly where
    /// the button of every other form is; the bar is one; a busy bar says so both ways: a spinner
    /// next to the button and the reason on the button itself.</summary>
    public static StackPanel SaveBar(PbxElementState edit, bool busy, string? error,
        string testPrefix, Action save, Action<string> why)
    {
        var bar = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (error is not null)
        {
            bar.Children.Add(PmKit.Error(SsText.T(error), testPrefix + "_error"));
        }
        // While busy, the button is frozen with the busy reason even if the editor itself allows
        // edits; otherwise it follows the editor's own state.
        var gate = busy ? PbxElementState.Off("pmWhyBusy") : edit;
        var button = Kit.Button(SsText.T("pmSave"), gate.IsEnabled, testPrefix + "_save", save);
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 6, 0, 0);
        PmKit.Grey(button, gate);
        bar.Children.Add(button);
        // The spinner only appears while busy, below the button.
        if (busy)
            bar.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4,
                Margin = new Thickness(0, 6, 0, 0) }.TestId(testPrefix + "_busy"));
        return bar;
    }

    public static TextBlock Group(string key) => Kit.Text(SsText.T(key), "Garvora.Text.Section", 16);
}
