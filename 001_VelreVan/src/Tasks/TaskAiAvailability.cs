namespace VelreVan.Tasks;

using System.Text.Json;
using VelreVan.Api;

/// <summary>Whether (and why not) the "extract a task with AI" affordance is usable right now.</summary>
public abstract record TaskAiAvailability
{
    // unavailable reasons
    public const string ReasonForbidden = "forbidden";
    public const string ReasonPolicyOff = "policy_off";
    public const string ReasonNotSelected = "not_selected";
    public const string ReasonPersonal = "personal_call";
    public const string ReasonNoSource = "no_source";
    public const string ReasonNoRecording = "no_recording";
    public const string ReasonBudget = "budget";
    public const string ReasonMerged = "merged";
    public const string ReasonChecking = "checking";

    public const string SourceCall = "call";

    /// <summary>The feature can be used; optional source and the longest wait in seconds.</summary>
    public sealed record Available(string? Source = null, int MaxWaitSec = 180) : TaskAiAvailability;
    public sealed record Unavailable(string Reason) : TaskAiAvailability;
    public sealed record Checking : TaskAiAvailability { public static readonly Checking Instance = new(); }
    public sealed record Unsupported : TaskAiAvailability { public static readonly Unsupported Instance = new(); }

    /// <summary>Parse the availability response into one of the four branches.</summary>
    public static TaskAiAvailability Of(JsonElement? o)
    {
        // A null response or one without an "ai" object means the server does not offer the
        // feature.
        if (o?.Obj("ai") is not JsonElement ai)
            return Unsupported.Instance;

        if (ai.Bool("available") is bool avail)
        {
            if (avail)
            {
                var source = ai.Str("source");
                // A missing maxWaitSec falls back to 180; any value is then held to 60..600, so 30
                // becomes 60 and 900 becomes 600.
                var wait = Math.Clamp(ai.Int("maxWaitSec") ?? 180, 60, 600);
                return new Available(source, wait);
            }
            var reason = (ai.Str("reason") ?? "").Trim();
            return reason switch
            {
                ReasonChecking => Checking.Instance, // explicit "checking" means retry, not "off"
                "" => new Unavailable(ReasonForbidden),
                _ => new Unavailable(reason),
            };
        }
        // A missing or non-boolean "available" flag is treated like a missing "ai" object, not as
        // unavailable.
        return Unsupported.Instance;
    }

    /// <summary>Maps a failed request: non-API errors, offline, 5xx, 401, 408 and 429 mean retry; 403 is forbidden; anything else is unsupported.</summary>
    public static TaskAiAvailability FromError(Exception e)
    {
        // Anything that is not an API error, such as a parse or cancellation failure, is treated
        // as transient.
        if (e is not PhoneApiException api)
            return Checking.Instance;
        // 401 is retried along with timeouts and throttling, so an expired session shows as
        // checking rather than off.
        if (api.Offline || api.Status >= 500 || api.Status is 401 or 408 or 429)
            return Checking.Instance;
        return api.Status switch
        {
            403 => new Unavailable(ReasonForbidden),
            _ => Unsupported.Instance, // any other status this client doesn't understand
        };
    }
}
