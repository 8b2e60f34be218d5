using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>
/// Pure rule behind the “open client card on answer” setting: when an answered
/// inbound call carries a resolved counterparty id, build the admin deep link
/// the host shell should open. The actual window/tab open stays in the host;
/// this class is decision-only (no browser dependency in Core).
/// </summary>
public sealed class OpenClientOnAnswer
{
    private readonly HashSet<string> _opened = new(StringComparer.Ordinal);

    /// <summary>
    /// The counterparty id to open, or <c>null</c> (off / not a resolved answered
    /// inbound call / already opened for this connection).
    /// </summary>
    public string? Decide(
        string callId, bool enabled, bool answeredHere, bool outgoing, PhoneCallerCard? card)
    {
        // Limited cards never open, even with a counterparty id.
        if (!enabled || !answeredHere || outgoing || card is null || card.Limited) return null;
        var cpId = card.Counterparty?.Id?.Trim();
        if (string.IsNullOrEmpty(cpId)) return null;
        lock (_opened)
        {
            // Add returns false on a repeat, so each call id yields its counterparty at most once.
            if (!_opened.Add(callId)) return null;
            // This caps memory at 200 ids. Clearing forgets earlier calls, which could then open
            // again. The current id is re-added so it cannot open twice.
            if (_opened.Count > 200) { _opened.Clear(); _opened.Add(callId); }
        }
        return cpId;
    }

    /// <summary>
    /// Origin + {lang}/counterparties?cp=&lt;id&gt;&amp;tab=activity, or null if the
    /// origin is not a safe absolute https origin.
    /// </summary>
    public static string? Url(string? adminWebBase, string? lang, string counterpartyId)
    {
        if (string.IsNullOrWhiteSpace(adminWebBase)
            || !Uri.TryCreate(adminWebBase.Trim().TrimEnd('/'), UriKind.Absolute, out var origin)
            || origin.Scheme != Uri.UriSchemeHttps)
            return null;
        var l = string.IsNullOrWhiteSpace(lang) ? "en" : lang.Trim();
        // GetLeftPart keeps only scheme, host and port, so any path in the base is dropped. A
        // blank lang becomes "en".
        return $"{origin.GetLeftPart(UriPartial.Authority)}/{Uri.EscapeDataString(l)}" +
               $"/counterparties?cp={Uri.EscapeDataString(counterpartyId)}&tab=activity";
    }
}
