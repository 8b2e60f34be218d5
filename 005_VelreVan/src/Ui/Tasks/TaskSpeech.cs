/*
 * Wraps a Windows speech recognizer in one continuous dictation session at a time and reports text
 * through events: Partial with the running text, Final with the settled text, Ended, and Failed
 * with "denied" or "unavailable". A generation counter ties each callback to the start that
 * created it. StartAsync, CancelAsync and Dispose move the counter on, and Post drops any callback
 * whose generation is stale. Event handlers run on the synchronization context captured by
 * StartAsync. Settled results are accumulated in _done across the session.
 */
namespace VelreVan.Ui.Tasks;

using Windows.Globalization;
using Windows.Media.SpeechRecognition;

/// <summary>Native Windows dictation for the phone.</summary>
internal sealed class TaskSpeech : IDisposable
{
    /// <summary>
    /// Compared against exception HResult values in StartAsync's catch clauses; both lead to
    /// "denied".
    /// </summary>
    const int AccessDenied = unchecked((int)0x80070005);
    const int PrivacyPolicyNotAccepted = unchecked((int)0x80045509);
    /// <summary>
    /// Non-null exactly while a session is owned, which is what Listening reports; Drop clears it.
    /// </summary>
    SpeechRecognizer? _rec;
    System.Threading.SynchronizationContext? _ui;
    /// <summary>
    /// Moved on by CancelAsync and Dispose; callbacks tagged with an older value are ignored.
    /// </summary>
    int _gen;
    /// <summary>
    /// Settled result texts joined by single spaces; reset on each successful start.
    /// </summary>
    string _done = "";

    public event Action<string>? Partial;
    public event Action<string>? Final;
    public event Action? Ended;
    public event Action<string>? Failed;

    public bool Listening => _rec is not null;

    public static bool Available(string lang) => Tag(lang) is not null;

    /// <summary>
    /// Returns null when neither lang nor the current UI culture matches, or when enumerating
    /// languages throws; StartAsync then falls back to the default recognizer.
    /// </summary>
    static string? Tag(string lang)
    {
        try
        {
            var supported = SpeechRecognizer.SupportedTopicLanguages.Select(l => l.LanguageTag).ToList();
            return Match(lang, supported) ?? Match(System.Globalization.CultureInfo.CurrentUICulture.Name, supported);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Tries an exact tag ignoring case, then the same primary language with the current region
    /// suffix, then any tag with the same primary language; e.g. "pt" with region BR and [pt-PT,
    /// pt-BR] yields "pt-BR".
    /// </summary>
    static string? Match(string code, List<string> supported)
    {
        var two = code.Split('-', '_')[0].ToLowerInvariant();
        return supported.FirstOrDefault(s => string.Equals(s, code, StringComparison.OrdinalIgnoreCase))
            ?? supported.FirstOrDefault(s => s.Split('-')[0].Equals(two, StringComparison.OrdinalIgnoreCase)
                && s.EndsWith("-" + System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName, StringComparison.OrdinalIgnoreCase))
            ?? supported.FirstOrDefault(s => s.Split('-')[0].Equals(two, StringComparison.OrdinalIgnoreCase));
    }

    public async Task StartAsync(string lang)
    {
        _ui = System.Threading.SynchronizationContext.Current;
        // Tears down any earlier session and moves _gen on, so the snapshot below identifies this
        // start only.
        await CancelAsync();
        var gen = _gen;
        try
        {
            var tag = Tag(lang);
            var rec = tag is null ? new SpeechRecognizer() : new SpeechRecognizer(new Language(tag));
            // Hypotheses are shown after the settled text but never stored; Trim drops the leading
            // space while _done is empty.
            rec.HypothesisGenerated += (_, a) => Post(gen, () => Partial?.Invoke((_done + " " + a.Hypothesis.Text).Trim()));
            rec.ContinuousRecognitionSession.ResultGenerated += (_, a) =>
            {
                // Failed or blank results are skipped so they add no stray spaces.
                if (a.Result.Status != SpeechRecognitionResultStatus.Success || string.IsNullOrWhiteSpace(a.Result.Text)) return;
                Post(gen, () => { _done = (_done + " " + a.Result.Text).Trim(); Partial?.Invoke(_done); });
            };
            // Completed arrives after StopAsync or a timeout; Finish then emits Final and Ended.
            rec.ContinuousRecognitionSession.Completed += (_, _) => Post(gen, Finish);
            if (_gen != gen) { rec.Dispose(); return; }
            _done = ""; _rec = rec;
            // Listening gives up after 5 s of initial silence or 3 s of silence after speech;
            // babble is cut at one minute.
            rec.Timeouts.InitialSilenceTimeout = TimeSpan.FromSeconds(5);
            rec.Timeouts.EndSilenceTimeout = TimeSpan.FromSeconds(3);
            rec.Timeouts.BabbleTimeout = TimeSpan.FromMinutes(1);
            // Without a matched language the default recognizer uses the web-search topic with
            // read-back off; a matched language gets the dictation topic.
            rec.Constraints.Add(tag is null ? new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.WebSearch, "phone")
                : new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "note"));
            if (tag is null) rec.UIOptions.IsReadBackEnabled = false;
            var compiled = await rec.CompileConstraintsAsync();
            // A cancel during compilation has already dropped this recognizer, so nothing is
            // reported.
            if (_gen != gen) return;
            if (compiled.Status != SpeechRecognitionResultStatus.Success)
            {
                Drop();
                Post(gen, () => Failed?.Invoke("unavailable"));
                return;
            }
            await rec.ContinuousRecognitionSession.StartAsync();
        }
        catch (Exception e) when (e.HResult == AccessDenied)
        {
            // Drop only when still current; otherwise _rec may belong to a newer start.
            if (_gen == gen) Drop();
            Post(gen, () => Failed?.Invoke("denied"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (_gen == gen) Drop();
            // OutOfMemoryException is excluded by the filter and propagates.
            Post(gen, () => Failed?.Invoke(e.HResult == PrivacyPolicyNotAccepted ? "denied" : "unavailable"));
        }
    }

    /// <summary>Settle the user's utterance and deliver one final result via Completed.</summary>
    public async Task StopAsync()
    {
        // No-op when idle; a successful stop ends through Completed, and a throwing stop calls
        // Finish directly so Ended still fires.
        var rec = _rec;
        if (rec is null) return;
        try { await rec.ContinuousRecognitionSession.StopAsync(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Finish(); }
    }

    /// <summary>Stop and discard: do not wait for recognition to finish.</summary>
    public async Task CancelAsync()
    {
        // Moving _gen first makes the old session's queued callbacks and Completed stale, so a
        // cancel raises neither Final nor Ended.
        _gen++; var rec = _rec;
        if (rec is null) return;
        try { await rec.ContinuousRecognitionSession.CancelAsync(); } catch (Exception e) when (e is not OutOfMemoryException) { }
        Drop();
    }

    void Finish()
    {
        // A second call finds _rec null and returns, so Ended fires at most once per session.
        if (_rec is null) return;
        var done = _done; Drop();
        if (done.Length > 0) Final?.Invoke(done);
        Ended?.Invoke();
    }

    void Drop()
    {
        // The field is cleared before Dispose so Listening reads false from then on.
        var rec = _rec; _rec = null; rec?.Dispose();
    }

    void Post(int gen, Action a)
    {
        // With a context, the generation is checked when the callback runs, not when it is posted;
        // without one, it runs inline.
        if (_ui is { } ctx) ctx.Post(_ => { if (gen == _gen) a(); }, null); else if (gen == _gen) a();
    }

    public void Dispose() { _gen++; Drop(); }
}
