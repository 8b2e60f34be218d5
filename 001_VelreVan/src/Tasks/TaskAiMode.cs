using VelreVan.Api;

namespace VelreVan.Tasks;

// The AI choice of the new-task form: what is possible, what is ticked, and why it is off.
public static class TaskAiMode {
    // The server's answer, narrowed by what the form knows: an open case or a lost source rule it out.
    public static TaskAiAvailability Effective(TaskAiAvailability server, bool openCase, bool sourceLost) =>
        server is TaskAiAvailability.Available && openCase ? new TaskAiAvailability.Unavailable("merged")
        : server is TaskAiAvailability.Available && sourceLost ? new TaskAiAvailability.Unavailable("no_source")
        : server;

    // Actual checkbox state – the user's choice when made, else on unless typed; never when unavailable.
    public static bool Selected(TaskAiAvailability avail, bool? chosen, bool typed) => avail is TaskAiAvailability.Available && (chosen ?? !typed);

    // Why disabled – tooltip.
    public static Why? WhyNot(TaskAiAvailability avail, bool owner) =>
        avail is TaskAiAvailability.Available ? null :
        avail is null or TaskAiAvailability.Checking ? Why.Checking :
        avail is TaskAiAvailability.Unsupported ? Why.Unavailable :
        avail is TaskAiAvailability.Unavailable { Reason: var r } ? r switch {
            "policy_off" or "not_selected" => owner ? Why.Enable : Why.OwnerEnables,
            "personal_call" => Why.Personal,
            "no_source" => Why.NoSource,
            "no_recording" => Why.NoRecording,
            "budget" => Why.Budget,
            "merged" => Why.Merged,
            _ => Why.Unavailable,
        } : Why.Unavailable;

    /// <summary>
    /// Only an empty or whitespace lang becomes "en". Any other lang and brandDomain are inserted
    /// as given, without escaping.
    /// </summary>
    public static string RulesUrl(string brandDomain, string lang) =>
        $"https://admin.{brandDomain}/{(string.IsNullOrWhiteSpace(lang) ? "en" : lang)}/calls?tab=rescue&modal=rescue-rules~~tasks#calls-rules-ai";

    /// <summary>
    /// Checking also covers a null availability. Unavailable is the fallback for unsupported
    /// answers and unknown reasons. Enable and OwnerEnables both stem from "policy_off" or
    /// "not_selected", and the owner flag chooses between them.
    /// </summary>
    public enum Why { Checking, Enable, OwnerEnables, Personal, NoSource, NoRecording, Budget, Merged, Unavailable }
}
