/*
 * Renders the home task area from TaskHub and rebuilds it whenever the hub's Changed event fires
 * while the control is loaded. The content can hold a group of up to three tasks the user is
 * preparing. Below that comes either one chip counting held offers while the phone is busy, or up
 * to three offer cards with a caption for the rest. With neither, the content is null. TaskGroup
 * wraps each block as a named automation group with a test id, and Card adds card style and a top
 * margin. Card buttons start hub operations without awaiting them.
 */
namespace VelreVan.Ui.Tasks;

using VelreVan.Tasks;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using static VelreVan.Strings.PhoneStrings;

/// <summary>The home task stack: tasks I am preparing, offered tasks, and a held-task chip when the phone is busy.</summary>
internal sealed class TaskStack : ContentControl
{
    readonly PhoneShell _shell;
    /// <summary>
    /// Resolved from the shell on every access rather than cached.
    /// </summary>
    TaskHub Hub => TaskHub.Of(_shell);

    public TaskStack(PhoneShell shell)
    {
        _shell = shell;
        // Subscribing on Loaded and unsubscribing on Unloaded ties the handler to the visual tree;
        // the immediate Render shows current state without waiting for a change.
        Loaded += (_, _) => { Hub.Changed += Render; Render(); };
        Unloaded += (_, _) => Hub.Changed -= Render;
    }

    /// <summary>
    /// Builds a fresh tree on every call and replaces the whole content.
    /// </summary>
    void Render()
    {
        var h = Hub;
        var blocks = new StackPanel();
        if (h.PreparingMine.Count > 0) blocks.Children.Add(Preparing(h));
        // While busy, held offers collapse into one chip even if Rows has entries.
        if (h.Busy && h.Held > 0)
        {
            var chip = Kit.Caption("↩ " + TaskChipBusy(h.Held), 0);
            blocks.Children.Add(TaskGroup.Card(chip, "home_task_offers_chip", chip.Text));
        }
        else if (h.Rows.Count > 0)
        {
            var stack = new StackPanel();
            // With 5 rows: three offer cards, then TaskMore(2).
            foreach (var (o, c) in h.Rows.Take(3)) stack.Children.Add(Offer(h, o, c));
            if (h.Rows.Count > 3) stack.Children.Add(Kit.Caption(TaskMore(h.Rows.Count - 3), 4));
            blocks.Children.Add(TaskGroup.Of(stack, "home_task_offers", TaskTitleNoLine));
        }
        Content = blocks.Children.Count > 0 ? blocks : null;
    }

    /// <summary>New-task entry button that opens the task form.</summary>
    public static Button NewTaskButton(PhoneShell shell)
    {
        // Strips leading full-width or ASCII plus signs and spaces because the icon glyph takes
        // their place; e.g. "+ New" becomes "New".
        var label = FormAdd.TrimStart('＋', '+', ' ');
        var b = Kit.Button(label, false, "task_new", () => TaskForms.Open(shell, new TaskPrefill()));
        var glyph = new GarvoraIcon { Glyph = "\uE710", Margin = new Thickness(0, 0, 8, 0) };
        b.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { glyph, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } } };
        b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return b;
    }

    /// <summary>
    /// When c is null the card shows only the generic title and text, with no age, details or
    /// actions.
    /// </summary>
    UIElement Offer(TaskHub hub, HeldOffer o, Api.PhoneCallback? c)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var t = hub.Texts;
        var body = new StackPanel();
        var head = new DockPanel();
        if (c != null)
        {
            var overdue = CallbackTaskRules.Overdue(c, now);
            var meta = t.Age(c, now);
            // The waiting label is used only when not overdue; an overdue task shows its plain age
            // in red.
            var age = Kit.Caption(o.Waiting && !overdue ? TaskWaitingLabel(meta) : meta, 0);
            if (overdue) age.Foreground = Kit.Red;
            // The age is added before the title so the title, as the last DockPanel child, fills
            // the remaining width.
            DockPanel.SetDock(age, Dock.Right); head.Children.Add(age);
        }
        head.Children.Add(Kit.Text(t.Title(c), "Garvora.Text.Section", 0));
        body.Children.Add(head);
        body.Children.Add(Kit.Text(c == null ? TaskNewGeneric : TaskTexts.Who(c), "Garvora.Text.Body", 0));
        if (c != null)
        {
            if (t.To(c, _shell.Data.NameOf) is { } to) body.Children.Add(Kit.Caption(to, 0));
            if (t.Details(c) is { } i) body.Children.Add(Kit.Caption(i, 0));
            if (CallbackTaskRules.Badge(c, hub.Me, now) is { } bg) body.Children.Add(Kit.Caption(t.Badge(bg), 0));
            var acts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Each action starts a hub call and discards the task, so the click handler returns at
            // once.
            acts.Children.Add(Spaced(Kit.Button(TaskTake, false, "task_take", () => _ = hub.ClaimAsync(c))));
            acts.Children.Add(Spaced(Kit.Button("📞 " + TaskCall, true, "task_call", () => _ = hub.DialAsync(c))));
            acts.Children.Add(Spaced(Kit.TextButton(TaskNotNow, "task_not_now", () => _ = hub.SnoozeAsync(c))));
            body.Children.Add(acts);
        }
        // The test id is unique per task id; the accessible name joins title and caller.
        return TaskGroup.Card(body, "task_offer_" + o.TaskId, c == null ? TaskNewGeneric : t.Title(c) + " · " + TaskTexts.Who(c), 8);
    }

    /// <summary>
    /// Shows at most three preparing tasks, with no overflow caption.
    /// </summary>
    UIElement Preparing(TaskHub hub)
    {
        var body = new StackPanel();
        foreach (var c in hub.PreparingMine.Take(3))
        {
            var b = new StackPanel();
            var head = Kit.Text(hub.Texts.PreparingTitle(c), "Garvora.Text.Section", 0);
            head.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            // A polite live region, so screen readers announce the title when it changes.
            AutomationProperties.SetLiveSetting(head, AutomationLiveSetting.Polite);
            b.Children.Add(head);
            b.Children.Add(Kit.Text(TaskTexts.Who(c), "Garvora.Text.Body", 0));
            var links = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            links.Children.Add(Kit.TextButton(TaskAiFix, "task_preparing_edit", () => TaskEditDialog.Open(hub, c.Id)));
            links.Children.Add(Kit.TextButton(hub.Texts.ReleaseLabel(c), "task_preparing_release", () => _ = hub.ReleaseAsync(c)));
            // The cancel link appears only for tasks that NeedsManual reports.
            if (CallbackTaskRules.NeedsManual(c)) links.Children.Add(Kit.TextButton(TaskCancelTask, "task_preparing_cancel", () => _ = hub.CancelAsync(c)));
            b.Children.Add(links);
            body.Children.Add(TaskGroup.Card(b, "task_preparing_" + c.Id, hub.Texts.PreparingTitle(c) + " · " + TaskTexts.Who(c), 8));
        }
        return TaskGroup.Of(body, "home_task_preparing", TaskTitleNoLine);
    }

    /// <summary>
    /// Right and bottom margins keep buttons apart when the WrapPanel wraps them.
    /// </summary>
    static Button Spaced(Button b) { b.Margin = new Thickness(0, 0, 8, 4); return b; }
}

/// <summary>A unit that announces as a named group to assistive technology; <see cref="Card"/> also styles it as a card.</summary>
internal sealed class TaskGroup : Border
{
    public static TaskGroup Of(UIElement child, string testId, string name)
    {
        var g = new TaskGroup { Child = child };
        AutomationProperties.SetName(g, name);
        g.TestId(testId);
        return g;
    }

    /// <summary>
    /// The top margin separates stacked cards; 0 by default.
    /// </summary>
    public static TaskGroup Card(UIElement child, string testId, string name, double top = 0)
    {
        var g = Of(child, testId, name);
        g.Margin = new Thickness(0, top, 0, 0);
        g.SetResourceReference(StyleProperty, "Garvora.Card");
        return g;
    }

    /// <summary>
    /// The custom peer reports control type Group and class name TaskGroup to assistive technology.
    /// </summary>
    protected override System.Windows.Automation.Peers.AutomationPeer? OnCreateAutomationPeer() => new Peer(this);

    sealed class Peer(TaskGroup owner) : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
    {
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.Group;
        protected override string GetClassNameCore() => nameof(TaskGroup);
    }
}
