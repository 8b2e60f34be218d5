using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>
/// What the translate switch shows: the label role, whether it can be pressed, and
/// whether a press turns the translation on.
/// </summary>
public sealed record TranslateButtonUi(
    PhoneTranslateButton Kind, bool Enabled, bool TurnOn);

/// <summary>
/// The translate screen's behaviour as decisions that touch no UI control.
/// </summary>
public static class CallTranslateLogic
{
    /// <summary>The switch for the current state, the job in flight and its outcome.</summary>
    public static TranslateButtonUi Button(
        PhoneTranslateState state,
        bool canTurnOn, bool busy, bool? sending, bool? failed, bool stuck)
    {
        // When the translation cannot be turned on, the requested kind is dropped and a disabled
        // TurnOn shows instead.
        TranslateButtonUi On(PhoneTranslateButton kind)
            => canTurnOn
                ? new TranslateButtonUi(kind, Enabled: true, TurnOn: true)
                : new TranslateButtonUi(PhoneTranslateButton.TurnOn,
                    Enabled: false, TurnOn: true);

        // A job in flight shows what it is doing and takes no press.
        if (busy)
        {
            // sending true means the job in flight is a start, false means a stop, and null means
            // the kind is unknown. For null, the label follows whether the state is active.
            if (sending is true)
            {
                return new TranslateButtonUi(
                    PhoneTranslateButton.TurningOn, Enabled: false, TurnOn: true);
            }

            return sending is false
                ? new TranslateButtonUi(
                    PhoneTranslateButton.TurningOff, Enabled: false, TurnOn: false)
                : PhoneTranslateStates.IsActive(state)
                    ? new TranslateButtonUi(
                        PhoneTranslateButton.TurnOff, Enabled: false, TurnOn: false)
                    : new TranslateButtonUi(
                        PhoneTranslateButton.TurnOn, Enabled: false, TurnOn: true);
        }

        // A start or stop that never settled hands the press back as a retry.
        if (stuck && state == PhoneTranslateState.Starting)
        {
            return On(PhoneTranslateButton.Retry);
        }

        // A stuck stop offers a retry of the stop. It stays enabled whatever canTurnOn says,
        // because turning off needs no permission.
        if (stuck && state == PhoneTranslateState.Stopping)
        {
            return new TranslateButtonUi(
                PhoneTranslateButton.Retry, Enabled: true, TurnOn: false);
        }

        // A failed job whose aim disagrees with the state on screen offers a retry of it.
        if (failed is { } fell
            && fell != PhoneTranslateStates.IsActive(state))
        {
            // A failed start goes through On, so it is still gated by canTurnOn.
            return fell
                ? On(PhoneTranslateButton.Retry)
                : new TranslateButtonUi(
                    PhoneTranslateButton.Retry, Enabled: true, TurnOn: false);
        }

        return state switch
        {
            PhoneTranslateState.Error => On(PhoneTranslateButton.Retry),
            PhoneTranslateState.Starting => new TranslateButtonUi(
                PhoneTranslateButton.TurningOn, Enabled: false, TurnOn: true),
            PhoneTranslateState.Stopping => new TranslateButtonUi(
                PhoneTranslateButton.TurningOff, Enabled: false, TurnOn: false),
            PhoneTranslateState.Live => new TranslateButtonUi(
                PhoneTranslateButton.TurnOff, Enabled: true, TurnOn: false),
            _ => On(PhoneTranslateButton.TurnOn),
        };
    }

    /// <summary>
    /// Close the sheet after a press only when the caller armed it and the translation is live.
    /// </summary>
    public static bool CloseSheet(bool armed, PhoneTranslateState state)
        => armed && state == PhoneTranslateState.Live;

    public static string CloudOf(string apiRoot)
    {
        var host = apiRoot.Trim();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            host = host[(scheme + 3)..];
        }

        host = host.Split('/')[0].Split(':')[0].ToLowerInvariant();
        return host.EndsWith(".ru", StringComparison.Ordinal) ? "yc" : "aws";
    }

    /// <summary>
    /// The account's cloud must be one listed in PhoneTranslateModel.Clouds.
    /// </summary>
    public static bool CloudAllowed(string apiRoot)
        => PhoneTranslateModel.Clouds.Contains(CloudOf(apiRoot));

    /// null hides the row; otherwise what the row shows.
    public static TranslateEntry Entry(TranslateStatus? status)
    {
        if (status is null)
        {
            return TranslateEntry.Hidden;
        }

        // An active translation or an available one shows the row as enabled, whatever reason is
        // also present.
        if (PhoneTranslateStates.IsActive(status.State) || status.Available)
        {
            return TranslateEntry.Enabled;
        }

        // An unavailable translation shows an explanation only when its reason is marked Explain
        // and has a label. Otherwise the row is hidden.
        return status.Reason is { } reason
               && PhoneTranslateReasons.Show(reason) == PhoneTranslateShow.Explain
               && PhoneTranslateReasons.LabelKey(reason) is { } key
               ? new TranslateEntry.Explained(key)
               : TranslateEntry.Hidden;
    }

    /// <summary>
    /// The staff language a fresh pick opens on: the first that resolves from the keys in
    /// <c>PhoneTranslateModel.DefaultMyLang</c>, else the first known language.
    /// </summary>
    public static string DefaultMyLang(string? lastPicked, string uiTag, string? server)
    {
        foreach (var key in PhoneTranslateModel.DefaultMyLang)
        {
            // Keys that are not recognised resolve to null and are skipped. A key whose code is
            // not a known language is also skipped.
            string? resolved = key switch
            {
                "lastPicked" => CallTranslateLanguages.ByCode(lastPicked)?.Code,
                "uiLocale" => CallTranslateLanguages.ForUiLocale(uiTag)?.Code,
                "server" => CallTranslateLanguages.ByCode(server)?.Code,
                _ => null,
            };
            if (resolved is not null)
            {
                return resolved;
            }
        }

        // When no key resolves, the first entry of the known list is used.
        return CallTranslateLanguages.All[0].Code;
    }

    /// <summary>
    /// The staff language the status reports while the translation is active, else the local default.
    /// </summary>
    public static string ShownMyLang(TranslateStatus? status, string localDefault)
        => status is { } s && PhoneTranslateStates.IsActive(s.State)
            ? CallTranslateLanguages.ByCode(s.StaffLang)?.Code ?? localDefault
            : localDefault;

    /// <summary>Most recent first, five kept; an unknown code leaves the list as it is.</summary>
    public static IReadOnlyList<string> PushRecent(IReadOnlyList<string> recent, string code)
    {
        if (CallTranslateLanguages.ByCode(code)?.Code is not { } canon)
        {
            return recent;
        }

        // The code is stored in canonical form and earlier copies are removed. For example,
        // pushing "de" onto [fr, de, es] gives [de, fr, es], capped at five entries.
        return new[] { canon }.Concat(recent.Where(x => x != canon)).Take(5).ToList();
    }

    /// <summary>
    /// What the picker window shows: the recent languages and the full list for an empty
    /// query, or only the filtered list. <c>nameOf</c> is the display name in the UI tongue.
    /// </summary>
    public static LanguagePick Pick(
        IReadOnlyList<string> recent, string query, Func<CallTranslateLanguages.Language, string?> nameOf)
    {
        // The query is folded the same way as the names, so "Francais" matches "Français".
        var q = Fold(query.Trim());
        var filtered = CallTranslateLanguages.All
            .Where(l => q.Length == 0
                        || new[] { nameOf(l), l.SelfName, l.NameEn, l.Code }
                            .Any(s => s is not null && Fold(s).Contains(q, StringComparison.Ordinal)))
            .ToList();

        // A non-empty query hides the recent section. Recent codes that are unknown or repeated
        // are dropped, and at most five are kept.
        return q.Length > 0
            ? new LanguagePick([], filtered)
            : new LanguagePick([.. recent.Select(CallTranslateLanguages.ByCode).OfType<CallTranslateLanguages.Language>()
                    .Distinct().Take(5)],
                filtered);
    }

    /// <summary>
    /// Folded to nearest ASCII: lowercase, then NFD with the combining marks dropped, so
    /// "čeština" matches "cestina" and "français" matches "francais".
    /// </summary>
    internal static string Fold(string s)
    {
        var decomposed = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) is not (
                UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The switch label: the display name in the UI tongue, followed by the self name when
    /// the two differ ("Czech · Čeština").
    /// </summary>
    public static string Label(CallTranslateLanguages.Language lang, string ui)
    {
        var native = DisplayName(lang, ui);
        return Fold(native) == Fold(lang.SelfName) ? native : $"{native} · {lang.SelfName}";
    }

    /// <summary>
    /// The language's name in the UI tongue, or its self name when the platform has none.
    /// An unknown tag does not throw.
    /// </summary>
    public static string DisplayName(CallTranslateLanguages.Language lang, string ui)
    {
        // InvariantCulture for a UI tag that is missing or unknown.
        var culture = Culture(ui) ?? CultureInfo.InvariantCulture;
        string d;
        // CultureInfo.DisplayName is rendered in CurrentUICulture, so that culture is switched for
        // the lookup. It is always restored in the finally block, even when the lookup throws.
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = culture;
            d = Culture(lang.Code)?.DisplayName ?? "";
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }

        var baseCode = lang.Code.Split('-')[0];
        // When the platform has no name, it returns the tag itself, either the full code or its
        // base, for example "pt" for "pt-BR". The self name is used instead.
        if (string.IsNullOrWhiteSpace(d) || d.Equals(lang.Code, StringComparison.OrdinalIgnoreCase)
            || d.Equals(baseCode, StringComparison.OrdinalIgnoreCase))
        {
            return lang.SelfName;
        }

        // A name that starts lowercase gets its first letter raised; a script with no
        // casing keeps it as it is.
        if (!char.IsLower(d[0]))
        {
            return d;
        }

        // The UI culture's own rules, not C#'s: "i" is not at the top of every script.
        var head = culture.TextInfo.ToUpper(d[0]);
        // The raised first letter is joined with the rest of the name without building an
        // intermediate string.
        return string.Concat(new ReadOnlySpan<char>(in head), d.AsSpan(1));
    }

    /// <summary>null for a tag the platform does not know, rather than the throw.</summary>
    private static CultureInfo? Culture(string tag)
    {
        try
        {
            // GetCultureInfo throws for an unknown tag; the throw is turned into null here.
            return CultureInfo.GetCultureInfo(tag);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    public static TranslateStatus Reduce(TranslateStatus status, TranslateFrame frame)
    {
        // Once the status is bound to a call, frames for any other call leave it untouched. A
        // status with no call ref yet accepts the frame and adopts its call ref below.
        if (status.CallRef is { } mine && mine != frame.CallRef)
        {
            return status;
        }

        // An explicit State in the frame wins; otherwise the text status is mapped against the
        // current state.
        return frame switch
        {
            TranslateFrame.StateChanged c => (status with
            {
                State = c.State ?? c.Status switch
                {
                    "live" => PhoneTranslateState.Live,
                    "connecting" => status.State == PhoneTranslateState.Stopping
                        ? PhoneTranslateState.Stopping : PhoneTranslateState.Starting,
                    "error" => status.State == PhoneTranslateState.Live
                        ? PhoneTranslateState.Live : PhoneTranslateState.Error,
                    "stopped" => c.Side is null ? PhoneTranslateState.Off : status.State,
                    _ => status.State,
                },
                SourceId = c.Source ?? status.SourceId,
                TrunkId = c.Source is not null ? c.TrunkId : status.TrunkId,
                CallRef = status.CallRef ?? c.CallRef,
            }).Settled(),
            // A detected guest language is only recorded while the guest language is "auto".
            TranslateFrame.Detected d => status.GuestLang != "auto" ? status
                : status with { DetectedGuestLang = d.GuestLang },
            _ => status,
        };
    }

    /// <summary>
    /// The phrase overlay keeps what it last had when a line arrives empty, so a pause
    /// does not blank it. Only side "a" updates it.
    /// </summary>
    public static string? LastPhrase(string? prev, TranslateFrame frame)
        => frame is TranslateFrame.Transcript { Side: "a", Dst: var dst and not null }
           && !string.IsNullOrWhiteSpace(dst)
            ? dst.Trim()
            : prev;

    /// <summary>
    /// With no status, or a status without a source, there is no label.
    /// </summary>
    public static string? SourceLabelKey(TranslateStatus? status)
        => status?.Source is { } source ? PhoneTranslateSources.LabelKey(source) : null;

    /// <summary>
    /// The caption line key for the status's source, or <c>CtrLine</c> when there is none.
    /// </summary>
    public static string LiveLineKey(TranslateStatus? status)
        => (status?.Source is { } source ? PhoneTranslateSources.LineKey(source) : null) ?? "CtrLine";

    private static readonly Regex IncomingRe = new("^[A-Za-z0-9-]{1,16}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The caller's language tag: <c>null</c> for none, the known code it names, or
    /// <c>"auto"</c> for anything else.
    /// </summary>
    public static string? DecodeIncoming(string? raw)
    {
        var v = raw?.Trim();
        if (string.IsNullOrEmpty(v)) return null;
        // Anything outside 1 to 16 letters, digits or hyphens is treated as "auto", as is a
        // literal "auto" in any case.
        if (!IncomingRe.IsMatch(v) || v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
        // The match ignores case, but the canonical casing of the known code is returned. An
        // unknown well-formed tag becomes "auto".
        return CallTranslateLanguages.All.FirstOrDefault(l => l.Code.Equals(v, StringComparison.OrdinalIgnoreCase))?.Code ?? "auto";
    }

    /// The picker window's note key and its argument; <c>null</c> hides the line.
    public static (string Key, string? Arg)? IncomingHint(string? decoded, string ui)
    {
        if (decoded is null) return null;
        var lang = CallTranslateLanguages.ByCode(decoded);
        // "auto", or a code with no language entry, shows the automatic-detection note without an
        // argument.
        return lang is not null && decoded != "auto" ? ("CtrIncomingLang", DisplayName(lang, ui)) : ("CtrIncomingAuto", null);
    }

    /// The usage-row suffix. null when there is no amount.
    public static string? Price(double? usd)
        => usd is { } v ? "$" + v.ToString("0.00", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Which localized string to show for a request that failed. An unavailable
    /// translation is explained by its reason when that has a label.
    /// </summary>
    public static string MessageKey(PhoneApiException x)
    {
        // A missing exception or an offline failure shows the generic failure message.
        if (x is null || x.Offline)
        {
            return "CtrFailed";
        }

        if (x.Code == "translate_unavailable")
        {
            // The reason is read only from an object body. Any other body leaves the reason null.
            var reason = x.Body is { } b && b.ValueKind == JsonValueKind.Object
                ? PhoneJson.Str(b, "reason")
                : null;
            // An unknown reason, or a known reason with no label, falls back to CtrUnavailable.
            return PhoneTranslateReasons.Of(reason) is { } known
                ? PhoneTranslateReasons.LabelKey(known) ?? "CtrUnavailable"
                : "CtrUnavailable";
        }

        // All other error codes are mapped by PhoneTranslateModel.ErrorKey.
        return PhoneTranslateModel.ErrorKey(x.Code);
    }
}

/// <summary>
/// The translate backend that goes through the phone API for one owner and location.
/// </summary>
public sealed class ApiTranslateBackend : ITranslateBackend
{
    private readonly PhoneApi api;
    private readonly string owner;
    private readonly string location;

    public ApiTranslateBackend(PhoneApi api, string ownerId, string locationId)
    {
        this.api = api;
        owner = ownerId;
        location = locationId;
    }

    public Task<TranslateStatus> GetAsync(
        string callRef, string uiTag, CancellationToken ct)
        => api.MyTranslateAsync(owner, location, callRef, uiTag, ct);

    public Task<TranslateStatus> SetAsync(
        string callRef, bool on, string staffLang, string guestLang, string uiTag,
        CancellationToken ct)
        => api.SetMyTranslateAsync(owner, location, callRef, on, staffLang, guestLang, uiTag, ct);
}
