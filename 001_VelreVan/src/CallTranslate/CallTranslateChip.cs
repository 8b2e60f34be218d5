/*
 * Turns translation status read from the core into what a call's translate button and the row
 * under its panel show. TranslatePreroll parses the core's payload for the first turn's language
 * detection. CallTranslateChip.StateOf folds the page's status, stuck flag and pending send into
 * one button state through State. Ui turns that state into label, spoken text, highlight, on flag
 * and tap action, and UnderRow builds language suggestions and the first turn's text. The records
 * replace value equality so their lists compare by content.
 */
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>The language detection's first turn, read from the core.</summary>
public sealed record TranslatePreroll
{
    public TranslatePreroll(string StateId, string? Lang = null, double? Confidence = null,
        IReadOnlyList<string>? Alternatives = null, string? Text = null, string? Translation = null)
    {
        this.StateId = StateId;
        this.Lang = Lang;
        this.Confidence = Confidence;
        this.Alternatives = Alternatives;
        this.Text = Text;
        this.Translation = Translation;
    }

    /// What the detection is doing.
    public string StateId { get; init; }

    /// The first turn's language, when detection got one.
    public string? Lang { get; init; }

    /// How sure the core is, 0–1, when it said.
    public double? Confidence { get; init; }

    /// Candidate languages, surest first.
    public IReadOnlyList<string>? Alternatives { get; init; }

    /// What was heard, for the guest to confirm.
    public string? Text { get; init; }

    /// Its translation, for the guest to read back.
    public string? Translation { get; init; }

    /// The tag's state.
    public PhoneTranslatePrerollState? State => PhoneTranslatePrerollStates.Of(StateId);

    /// The candidates, empty when there are none.
    public IReadOnlyList<string> Choices => Alternatives ?? Array.Empty<string>();

    /// Reads the core's payload.
    public static TranslatePreroll? Parse(System.Text.Json.JsonElement? o)
    {
        // Anything but a JSON object, including a null argument, gives null.
        if (o is not { ValueKind: System.Text.Json.JsonValueKind.Object } e) return null;
        // A missing or non-array "alternatives" gives an empty list, and non-string or empty
        // entries are dropped, so ["fr", 3, "", "de"] becomes ["fr", "de"].
        var alt = e.TryGetProperty("alternatives", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
                .Select(x => x.GetString()!).Where(x => x.Length > 0).ToArray()
            : Array.Empty<string>();
        return new TranslatePreroll(e.Str("state"), e.Str("lang"), e.Double("confidence"), alt,
            e.Str("text"), e.Str("translation"));
    }

    /// <summary>
    /// Compares candidates through Choices, so a null list and an empty one count as equal.
    /// </summary>
    public bool Equals(TranslatePreroll? other) =>
        other is not null && StateId == other.StateId && Lang == other.Lang
        && Confidence == other.Confidence && Text == other.Text && Translation == other.Translation
        && Choices.SequenceEqual(other.Choices);

    /// <summary>
    /// Hashes only the candidates' count, which stays consistent with Equals because equal lists
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(StateId, Lang, Confidence, Text, Translation, Choices.Count);
}

/// <summary>What the button shows now.</summary>
public sealed record TranslateChipUi(PhoneTranslateChipState State, string Label, string A11y, bool Highlight,
    bool On, PhoneTranslateChipTap Tap)
{
    /// Whether it is shown at all.
    public bool Visible => PhoneTranslateChipStates.IsVisible(State);
}

/// <summary>The row under the panel while there is voice with no language yet.</summary>
public sealed record TranslateUnderRow(
    IReadOnlyList<string> Suggest,
    string? PrerollTranslation,
    string? PrerollOriginal)
{
    /// Nothing.
    public static readonly TranslateUnderRow Empty = new([], null, null);

    /// <summary>
    /// Suggestions compare by content, not by list reference.
    /// </summary>
    public bool Equals(TranslateUnderRow? other) =>
        other is not null && PrerollTranslation == other.PrerollTranslation
        && PrerollOriginal == other.PrerollOriginal && Suggest.SequenceEqual(other.Suggest);

    public override int GetHashCode() =>
        HashCode.Combine(PrerollTranslation, PrerollOriginal, Suggest.Count);
}

/// <summary>What the button and the row look like now.</summary>
public static class CallTranslateChip
{
    /// The button's state.
    public static PhoneTranslateChipState State(
        bool? available, string? reasonId, PhoneTranslateState? state,
        PhoneTranslatePrerollState? preroll, bool? command)
    {
        // A pending send outranks anything the core reports: true gives Detecting while the first
        // turn's language is pending, else Connecting.
        if (command == true) return preroll == PhoneTranslatePrerollState.Pending
            ? PhoneTranslateChipState.Detecting : PhoneTranslateChipState.Connecting;
        if (command == false) return PhoneTranslateChipState.Stopping;
        // With no pending send, reported Error and Stopping pass straight through, while Starting
        // and Live show Detecting until the first turn's language is settled; any other state
        // falls through to availability.
        if (state is {} from) switch (from)
        {
            case PhoneTranslateState.Error: return PhoneTranslateChipState.Error;
            case PhoneTranslateState.Stopping: return PhoneTranslateChipState.Stopping;
            case PhoneTranslateState.Starting or PhoneTranslateState.Live:
                if (preroll == PhoneTranslatePrerollState.Pending) return PhoneTranslateChipState.Detecting;
                return from == PhoneTranslateState.Live ? PhoneTranslateChipState.Live : PhoneTranslateChipState.Connecting;
        }
        // With nothing active, availability decides; when it is false, the button shows
        // Unavailable only if the reason's display rule is Explain, and an unknown reason id hides
        // it.
        if (available == true) return PhoneTranslateChipState.Ready;
        if (available is null) return PhoneTranslateChipState.Hidden;
        var reason = PhoneTranslateReasons.Of(reasonId);
        return reason is {} r && PhoneTranslateReasons.Show(r) == PhoneTranslateShow.Explain
            ? PhoneTranslateChipState.Unavailable : PhoneTranslateChipState.Hidden;
    }

    /// The base language of a tag, from either side.
    public static string? LangBase(string? code) =>
        string.IsNullOrEmpty(code) ? null : code.ToLowerInvariant().Split('-')[0];

    /// True when the hinted language differs from mine.
    public static bool Highlight(string? hintLang, string myLang) =>
        !string.IsNullOrEmpty(hintLang) && LangBase(hintLang) != LangBase(myLang);

    /// The code as the button shows it.
    public static string Code(string lang) => lang.ToUpperInvariant();

    /// The button's state, from the page.
    public static PhoneTranslateChipState StateOf(TranslateUi u)
    {
        var s = u.Status;
        PhoneTranslateState? st = s?.State;
        // A stuck page still reporting Starting or Stopping is shown as Error instead.
        if (u.Stuck && st is PhoneTranslateState.Starting or PhoneTranslateState.Stopping)
            st = PhoneTranslateState.Error;
        // The send direction only counts while the page is busy; otherwise State gets null and
        // reads the core's status.
        bool? sending = u.Busy ? u.Sending : null;
        return State(s?.Available, s?.ReasonId, st, s?.Preroll?.State, sending);
    }

    /// Shown and told apart.
    public static TranslateChipUi Ui(TranslateUi u, Func<string, string> t,
        Func<string, (string, object), string> format, Func<string, string> langName)
    {
        var state = StateOf(u);
        // Hidden states get empty text, no highlight, off and no tap action.
        if (!PhoneTranslateChipStates.IsVisible(state))
            return new TranslateChipUi(state, "", "", false, false, PhoneTranslateChipTap.None);
        var label = PhoneTranslateChipStates.LabelKey(state) is {} lk ? t(lk) : "";
        // The "CtrChipA11yLive" key takes a language argument, so it is never looked up bare; the
        // Live case formats it.
        var a11y = PhoneTranslateChipStates.A11yKey(state) is {} ak and not "CtrChipA11yLive" ? t(ak) : "";
        var highlight = false;
        switch (state)
        {
            // A hint on a ready button puts the hinted code in the label, so hint "fr" passes "FR"
            // to "CtrChipHint".
            case PhoneTranslateChipState.Ready when u.Status?.Hint is { } hint:
                label = format("CtrChipHint", ("lang", Code(hint.Lang)));
                a11y = format("CtrChipA11yHint", ("lang", langName(hint.Lang)));
                highlight = Highlight(hint.Lang, u.MyLang);
                break;
            case PhoneTranslateChipState.Live:
                var code = GuestCode(u);
                // Without a known guest code, the label falls back to "CtrChip" and the spoken
                // name to "CtrAuto".
                label = code is { } l ? Code(l) : t("CtrChip");
                a11y = format("CtrChipA11yLive", ("lang", code is { } c ? langName(c) : t("CtrAuto")));
                break;
        }
        var on = state is PhoneTranslateChipState.Connecting or PhoneTranslateChipState.Detecting
            or PhoneTranslateChipState.Live;
        // When no spoken text was produced, the label stands in.
        return new TranslateChipUi(state, label, a11y.Length > 0 ? a11y : label, highlight, on,
            PhoneTranslateChipStates.Tap(state));
    }

    /// The language the guest is to speak, stated before it is confirmed.
    public static string? GuestCode(TranslateUi u)
    {
        // Order of trust: a detected language, then a guest language chosen by hand, then a
        // finished first turn's non-empty language.
        if (!string.IsNullOrEmpty(u.Detected)) return u.Detected;
        if (u.GuestLang != "auto") return u.GuestLang;
        return u.Status?.Preroll is { State: PhoneTranslatePrerollState.Done, Lang.Length: > 0 } p ? p.Lang : null;
    }

    /// The row under the panel; a fixed one is kept as it was.
    public static TranslateUnderRow UnderRow(TranslateUi u, TranslateUnderRow? kept = null)
    {
        var p = u.Status?.Preroll;
        IReadOnlyList<string> suggest = Array.Empty<string>();
        // Suggestions appear only when translation is active, the first turn finished without a
        // language, the guest is on "auto" and nothing was detected. They hold at most three
        // distinct codes known to CallTranslateLanguages, in the core's order, and unknown
        // candidates are dropped.
        if (p is { State: PhoneTranslatePrerollState.Done } && string.IsNullOrEmpty(p.Lang)
            && u.GuestLang == "auto" && string.IsNullOrEmpty(u.Detected)
            && PhoneTranslateStates.IsActive(u.State))
            suggest = p.Choices.Select(c => CallTranslateLanguages.ByCode(c)?.Code)
                .OfType<string>().Distinct().Take(3).ToList();
        // The first turn's texts start from the kept row. They stay until a later finished first
        // turn with a non-blank translation replaces them, while suggestions are rebuilt on every
        // call.
        var pt = kept?.PrerollTranslation;
        var po = kept?.PrerollOriginal;
        if (p is { State: PhoneTranslatePrerollState.Done } && !string.IsNullOrWhiteSpace(p.Translation))
        {
            pt = p.Translation.Trim();
            // The original is shown only when it is non-blank and differs from the trimmed
            // translation, so text " Hola " with translation "Hola" gives null.
            po = !string.IsNullOrWhiteSpace(p.Text) && p.Text.Trim() != pt ? p.Text.Trim() : null;
        }
        return new TranslateUnderRow(suggest, pt, po);
    }
}
