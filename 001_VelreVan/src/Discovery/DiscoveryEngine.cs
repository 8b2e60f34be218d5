using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Garvora.Auth.Contour;
using Garvora.Auth.Sessions;
using Garvora.Core.Config;

namespace VelreVan.Discovery;

/// <summary>
/// Measures the main session first, then each other contour in Contours.All() order. Every outcome
/// passes through Add, so a later outcome for the same brand overwrites an earlier one.
/// </summary>
public sealed class DiscoveryEngine(IDiscoveryPorts ports) {
    public const string Legacy = "legacy";
    public const string ReasonAttemptUsed = "attempt_used";
    public const string ReasonNoCredentials = "no_credentials";
    public const string ReasonProviderNeedsUser = "provider_needs_user";

    /// <summary>
    /// Keep keeps each brand's previous outcome, or marks it NeedsSignIn if it has none. Outcome
    /// writes one status to every brand of the contour. Stop ends the run with what has been
    /// gathered so far.
    /// </summary>
    private abstract record SignInSkip {
        public sealed record Keep(string Reason) : SignInSkip;
        public sealed record Outcome(
            BrandStatus Status,
            string? Reason = null,
            string? Ticket = null,
            bool Stop = false) : SignInSkip;
    }

    public async Task<DiscoveryState> RunAsync(
        DiscoveryCredential? credential,
        DiscoveryState? previous = null,
        PasswordAttempts? attempts = null,
        long? nowMs = null,
        CancellationToken ct = default
    ) {
        // Passing nowMs fixes CheckedAt for a run.
        long now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        attempts ??= new PasswordAttempts();

        var sessions = ports.Sessions();

        // Без основного входа ничего нельзя измерить.
        var main = sessions.FirstOrDefault(s => s.Main);
        if (main is null)
            return new DiscoveryState(Running: false, Brands: null, At: now);

        // Main is set by exact ordinal match against this lowercased domain.
        string mainBrand = main.Brand.Domain.ToLowerInvariant();
        var mainCloud = Contours.CircuitOf(main.Contour);
        var dismissed = ports.Dismissed();

        var output = new Dictionary<string, BrandOutcome>(StringComparer.Ordinal);
        // A Disconnected result is carried forward only while the brand is still dismissed, so an
        // undismissed brand is not stuck as Disconnected.
        var prev = (previous?.All ?? [])
            .Where(b => b.Status != BrandStatus.Disconnected || dismissed.Contains(b.Brand))
            .ToDictionary(b => b.Brand, b => b, StringComparer.Ordinal);

        void Add(BrandOutcome o) {
            output[o.Brand] = MergeWithPrevious(
                o with { Main = o.Brand == mainBrand },
                prev.GetValueOrDefault(o.Brand),
                dismissed);
        }

        var mainResult = await SafeReachAsync(main.Contour, mainBrand, ct).ConfigureAwait(false);
        switch (mainResult) {
            case ReachResult.Ok mOk:
                foreach (var o in ApplyReach(main.Contour, mOk.Reply)) Add(o);
                break;
            case ReachResult.NotSupported:
            case ReachResult.Managed:
                Add(new BrandOutcome(
                    mainBrand,
                    main.Contour,
                    BrandStatus.Connected,
                    Reason: Legacy));
                // The main contour cannot be measured, so only the main brand is reported and no
                // other contour is checked.
                return Finish();
            case ReachResult.Unauthorized:
                // Unlike NotSupported, a failed main check still lets the other contours run.
                Complete(main.Contour, BrandStatus.Error, "unauthorized");
                break;
            case ReachResult.Unavailable u:
                Complete(main.Contour, BrandStatus.Error, u.Code);
                break;
        }

        foreach (string contour in Contours.All()) {
            if (contour == main.Contour) continue; // основной мы уже измерили

            var brands = Contours.BrandsOf(contour).Select(b => b.Domain).ToList();
            if (brands.Count == 0) continue;

            var circuit = Contours.CircuitOf(contour);
            // Consent is asked only for a circuit different from the main one. A contour with no
            // circuit never asks.
            if (circuit is { } cloud && cloud != mainCloud) {
                var consent = ports.Consent(cloud);
                if (consent != CloudConsent.Granted) {
                    Complete(contour, BrandStatus.ConsentNeeded);
                    continue;
                }
            }

            var session = sessions.FirstOrDefault(s => s.Contour == contour);
            // The check at 90 keeps this from being true for a contour with no brands.
            if (session is null && brands.All(dismissed.Contains)) {
                Complete(contour, BrandStatus.Disconnected);
                continue;
            }

            if (session is null) {
                var skipped = await SignIntoAsync(contour, credential, attempts, prev, ct)
                    .ConfigureAwait(false);
                // Keep writes previous outcomes unchanged and does not attempt a reach.
                if (skipped is SignInSkip.Keep k) {
                    foreach (var brand in brands) {
                        Add(prev.GetValueOrDefault(brand) ?? new BrandOutcome(
                            brand, contour, BrandStatus.NeedsSignIn, Reason: k.Reason));
                    }
                    continue;
                }
                // Contours after this one get no outcome at all.
                if (skipped is SignInSkip.Outcome { Stop: true })
                    return Finish();
                if (skipped is SignInSkip.Outcome o) {
                    Complete(contour, o.Status, o.Reason, o.Ticket);
                    continue;
                }
            }

            // Reached through the contour's representative brand, or the contour name if it has
            // none.
            var result = await SafeReachAsync(
                    contour, ViaBrandOf(contour), ct).ConfigureAwait(false);
            switch (result) {
                case ReachResult.Ok ok:
                    foreach (var o in ApplyReach(contour, ok.Reply)) Add(o);
                    break;
                case ReachResult.NotSupported:
                    Complete(contour, BrandStatus.Error, "not_supported");
                    break;
                case ReachResult.Managed:
                    Complete(contour, BrandStatus.NeedsSignIn, "managed_identity");
                    break;
                case ReachResult.Unauthorized:
                    Complete(contour, BrandStatus.Error, "unauthorized");
                    break;
                case ReachResult.Unavailable u:
                    Complete(contour, BrandStatus.Error, u.Code);
                    break;
            }
        }

        return Finish();

        DiscoveryState Finish() =>
            new(Running: false, Brands: Ordered(output.Values, mainBrand), At: now);

        void Complete(string contour, BrandStatus status, string? reason = null, string? ticket = null) {
            foreach (var b in Contours.BrandsOf(contour))
                Add(new BrandOutcome(b.Domain, contour, status, Reason: reason, LinkTicket: ticket));
        }
    }

    private async Task<SignInSkip?> SignIntoAsync(
        string contour,
        DiscoveryCredential? credential,
        PasswordAttempts attempts,
        IReadOnlyDictionary<string, BrandOutcome> prev,
        CancellationToken ct
    ) {
        AdditionalResult sign;
        switch (credential) {
            case DiscoveryCredential.Password password:
                // When no attempt is left, brands that already have a result keep it instead of
                // being downgraded to NeedsSignIn.
                if (!attempts.TryConsume(contour)) {
                    var brands = Contours.BrandsOf(contour).Select(b => b.Domain);
                    return brands.Any(prev.ContainsKey)
                        ? new SignInSkip.Keep(ReasonAttemptUsed)
                        : new SignInSkip.Outcome(BrandStatus.NeedsSignIn, ReasonAttemptUsed);
                }
                var secret = password.Reveal();
                if (secret is null) return new SignInSkip.Keep(ReasonNoCredentials);
                try {
                    sign = await ports
                        .SignInPasswordAsync(contour, password.Email, secret, ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { sign = new AdditionalResult.Error("exception"); }
                break;
            case DiscoveryCredential.Provider:
                return new SignInSkip.Outcome(BrandStatus.NeedsSignIn, ReasonProviderNeedsUser);
            default:
                return new SignInSkip.Keep(ReasonNoCredentials);
        }

        switch (sign) {
            case AdditionalResult.Accepted or AdditionalResult.AlreadyMain:
                // Null means a session now exists, and the caller goes on to reach the contour.
                return null;
            case AdditionalResult.NoAccount:
                return new SignInSkip.Outcome(BrandStatus.NoAccount);
            case AdditionalResult.NeedsSignIn nsi:
                return new SignInSkip.Outcome(BrandStatus.NeedsSignIn, ReasonWire(nsi.Reason));
            case AdditionalResult.LinkRequired lr:
                return new SignInSkip.Outcome(BrandStatus.LinkRequired, Ticket: lr.Ticket);
            case AdditionalResult.OtherPerson:
                return new SignInSkip.Outcome(BrandStatus.NeedsSignIn, "other_person");
            case AdditionalResult.NotAllowed:
                return new SignInSkip.Outcome(BrandStatus.ConsentNeeded);
            case AdditionalResult.NoMainSession:
                return new SignInSkip.Outcome(
                    BrandStatus.Error, "no_main_session", Stop: true);
            case AdditionalResult.Error e:
                return new SignInSkip.Outcome(BrandStatus.Error, e.Code);
        }

        return new SignInSkip.Outcome(BrandStatus.Error, "unknown");
    }

    /// <summary>
    /// Every capital after the first gets an underscore, e.g. AbcDef gives "abc_def" and ABc gives
    /// "a_bc".
    /// </summary>
    public static string ReasonWire(NeedsSignInReason r) => string.Concat(
        r.ToString().Select((ch, i) => i > 0 && char.IsUpper(ch)
            ? $"_{char.ToLowerInvariant(ch)}"
            : char.ToLowerInvariant(ch).ToString()));

    private async Task<ReachResult> SafeReachAsync(string contour, string via, CancellationToken ct) {
        try { return await ports.ReachAsync(contour, via, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return new ReachResult.Unavailable("exception"); }
    }

    internal static IEnumerable<BrandOutcome> ApplyReach(string contour, ReachReply reply) =>
        Contours.BrandsOf(contour).Select(b => {
            var rows = reply.Rows.Where(r => r.Brand == b.Domain).ToList();
            // A brand-level error wins over its rows, but the rows are still attached.
            if (reply.BrandErrors.TryGetValue(b.Domain, out var error)) {
                return new BrandOutcome(b.Domain, contour, BrandStatus.Error, Reason: error, Rows: rows);
            }
            // Rows alone are not enough for Connected: at least one must be WorthAsking, otherwise
            // NoPlaces.
            return rows.Any(r => r.WorthAsking)
                ? new BrandOutcome(b.Domain, contour, BrandStatus.Connected, Rows: rows)
                : new BrandOutcome(b.Domain, contour, BrandStatus.NoPlaces, Rows: rows);
        });

    public static string ViaBrandOf(string contour) =>
        Contours.Representative(contour)?.Domain ?? contour;

    public static BrandOutcome MergeWithPrevious(
        BrandOutcome fresh,
        BrandOutcome? previous,
        IReadOnlySet<string> dismissed
    ) {
        // Dismissal overrides every status, including the main brand's.
        if (dismissed.Contains(fresh.Brand))
            return fresh with { Status = BrandStatus.Disconnected };

        if (fresh.Status != BrandStatus.Error || previous is null)
            return fresh;

        // Only a previous good result replaces a fresh Error. It is marked Stale, takes the new
        // reason and Main flag, and drops any link ticket.
        bool trusted = previous.Status is BrandStatus.Connected or BrandStatus.NoPlaces;

        return trusted
            ? previous with { Stale = true, Reason = fresh.Reason, Main = fresh.Main, LinkTicket = null }
            : fresh;
    }

    // Основной круг первым, дальше — решётка брендов.
    public static IReadOnlyList<BrandOutcome> Ordered(
        IEnumerable<BrandOutcome> outcomes,
        string mainBrand
    ) =>
        [.. outcomes
            .OrderBy(o => o.Brand == mainBrand ? 0 : 1)
            .ThenBy(o => {
                // Brands missing from Brands.All sort after all known ones.
                int i = Brands.All.ToList().FindIndex(b => b.Domain == o.Brand);
                return i < 0 ? int.MaxValue : i;
            })];
}

public static class BrandStatusWire {
    /// <summary>
    /// Any status not listed maps to "disconnected".
    /// </summary>
    public static string Wire(this BrandStatus s) => s switch {
        BrandStatus.Connected => "connected",
        BrandStatus.NoPlaces => "no_places",
        BrandStatus.NoAccount => "no_account",
        BrandStatus.NeedsSignIn => "needs_signin",
        BrandStatus.LinkRequired => "link_required",
        BrandStatus.ConsentNeeded => "consent_needed",
        BrandStatus.Error => "error",
        _ => "disconnected",
    };

    /// <summary>
    /// Cast to nullable so an unknown wire string returns null instead of the enum's default value.
    /// </summary>
    public static BrandStatus? Parse(string wire) =>
        Enum.GetValues<BrandStatus>().Cast<BrandStatus?>().FirstOrDefault(s => s!.Value.Wire() == wire);
}
