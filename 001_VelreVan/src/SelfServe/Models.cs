using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.SelfServe;

// THE SINGLE SOURCE for the self-serve vocabularies the phone renders.
//
// `Id` is an open-enum wire form: a value this build does not know decodes
// through `Of` to null, which the client renders DEGRADED, never a crash or
// a wrong screen. `LabelKey` is the i18n key of the wording, never the wording —
// the copy is phone-owned and translated per locale. Records (not C# enums) for
// the same reason everywhere in this SDK: an enum cannot carry a label.

/// <summary>State of Phone's setup-only bootstrap work, not the owner's VoIP lifecycle.</summary>
public sealed record PhoneSsBootstrapStage(string Id, string LabelKey)
{
    /// <summary>Generating and recording the Phone location id before PBX order creation.</summary>
    public static readonly PhoneSsBootstrapStage ReserveLocationId = new("reserve_location_id", "ssCreatingStage1");

    /// <summary>Waiting for the owner profile/email endpoint to become canonical.</summary>
    public static readonly PhoneSsBootstrapStage UserProfile = new("user_profile", "ssCreatingStage2");

    /// <summary>Confirming country/time/phone prerequisites are stored and applied.</summary>
    public static readonly PhoneSsBootstrapStage LocationCanon = new("location_canon", "ssCreatingStage2");

    /// <summary>Postcondition 1: every create dependency settled successfully.</summary>
    public static readonly PhoneSsBootstrapStage AccountState = new("account_state", "ssCreatingStage3");

    /// <summary>Server-derived presentation row, still inside the postcondition-2 window.</summary>
    public static readonly PhoneSsBootstrapStage Projections = new("projections", "ssCreatingStage3");

    /// <summary>Every stage, in wire order.</summary>
    public static readonly IReadOnlyList<PhoneSsBootstrapStage> All = [ReserveLocationId, UserProfile, LocationCanon, AccountState, Projections];

    /// <summary>
    /// The lookup goes by Id and never by LabelKey, because several stages share a label key. For
    /// example, UserProfile and LocationCanon both use ssCreatingStage2. Matching is exact and
    /// case-sensitive, and an unknown or null id yields null.
    /// </summary>
    public static PhoneSsBootstrapStage? Of(string id) =>
        All.FirstOrDefault(x => x.Id == id);
}

/// <summary>The synthetic create-progress produced from the combined order+VM poll.</summary>
public sealed record PhoneSsProvisioningStage(string Id, string LabelKey)
{
    /// <summary>The durable order has not crossed into Processing.</summary>
    public static readonly PhoneSsProvisioningStage Request = new("request", "ssProvRequest");

    /// <summary>The backend-managed VM is the authority.</summary>
    public static readonly PhoneSsProvisioningStage Machine = new("machine", "ssProvMachine");

    /// <summary>The network has converged to usable.</summary>
    public static readonly PhoneSsProvisioningStage Network = new("network", "ssProvNetwork");

    /// <summary>The Processing order and VM are both terminal-ready.</summary>
    public static readonly PhoneSsProvisioningStage Ready = new("ready", "ssProvReady");

    /// <summary>A transient order failure has been requeued.</summary>
    public static readonly PhoneSsProvisioningStage Retrying = new("retrying", "ssProvRetrying");

    /// <summary>A retryable/final failure remains Processing and the owner can retry.</summary>
    public static readonly PhoneSsProvisioningStage Failed = new("failed", "ssProvFailed");

    /// <summary>Every stage, in wire order.</summary>
    public static readonly IReadOnlyList<PhoneSsProvisioningStage> All = [Request, Machine, Network, Ready, Retrying, Failed];

    /// <summary>
    /// This overload matches a stage's own wire id, such as "failed". The two-argument overload
    /// instead takes raw order and VM states, such as "failed_final", so the two sets of strings
    /// are not interchangeable.
    /// </summary>
    public static PhoneSsProvisioningStage? Of(string id) =>
        All.FirstOrDefault(x => x.Id == id);

    /// <summary>Recomputes the deterministic presentation from raw wire strings; null when no rule matches.</summary>
    public static PhoneSsProvisioningStage? Of(string? orderState, string? vmState)
    {
        // A null order state never matches any rule, even a rule whose VM list is "*".
        if (orderState is null)
            return null;
        // "*" in the VM list is a literal wildcard and also matches a null vmState. A concrete VM
        // list matches only a non-null, exactly equal string, compared ordinally and
        // case-sensitively. So "Running" matches no concrete row.
        foreach (var (orders, vms, outcome) in Rules)
            if (orders.Contains(orderState) && (vms.Contains("*") || vmState is not null && vms.Contains(vmState)))
                return outcome;
        // This covers an order state absent from every rule, such as an unknown value or a
        // different casing. It also covers "provisioning" with a null VM state that reaches no
        // concrete row, though the final wildcard row catches that case first.
        return null;
    }

    /// <summary>
    /// Rules are tried top to bottom and the first match wins. The three "provisioning" rows depend
    /// on this order, because the last row's "*" would otherwise catch every provisioning pair. For
    /// example, ("provisioning", "running") gives Network, ("provisioning", "recreate_pending")
    /// gives Machine, and ("provisioning", "stopped") falls through to Request. A new row goes
    /// above any wildcard row it must beat.
    /// </summary>
    private static readonly (string[] Orders, string[] Vms, PhoneSsProvisioningStage Outcome)[] Rules =
    [
        (["active"], ["*"], Ready),
        (["failed_retryable"], ["*"], Retrying),
        (["failed_final"], ["*"], Failed),
        (["provisioning"], ["running", "degraded"], Network),
        (["provisioning"], ["provisioning", "recreate_pending"], Machine),
        (["provisioning", "ready_to_activate"], ["*"], Request),
    ];
}

/// <summary>The owner's current account-state step.</summary>
public sealed record PhoneSsSetupStep(string Id, int? Screen, string LabelKey)
{
    /// <summary>Choose a compatible number by scope.</summary>
    public static readonly PhoneSsSetupStep Number = new("number", 1, "ssStepNumber");

    /// <summary>Name the main owner extension.</summary>
    public static readonly PhoneSsSetupStep OwnerExtension = new("owner_extension", 2, "ssStepOwnerExt");

    /// <summary>Create the handoff group the public number rings.</summary>
    public static readonly PhoneSsSetupStep Team = new("team", 2, "ssStepTeam");

    /// <summary>Decide who rings when the public number is called.</summary>
    public static readonly PhoneSsSetupStep Inbound = new("inbound", 3, "ssStepInbound");

    /// <summary>Describe when to ring the team and when to use voicemail.</summary>
    public static readonly PhoneSsSetupStep Hours = new("hours", 4, "ssStepHours");

    /// <summary>Record the out-of-hours voicemail greeting.</summary>
    public static readonly PhoneSsSetupStep Voicemail = new("voicemail", 5, "ssStepVoicemail");

    /// <summary>Call the customer number and verify Phone rang while the Simple PBX stayed out of the path.</summary>
    public static readonly PhoneSsSetupStep TestCall = new("test_call", 5, "ssStepTestCall");

    /// <summary>First-tier setup is complete; power tools may remain optional.</summary>
    public static readonly PhoneSsSetupStep Done = new("done", null, "ssStepDone");

    /// <summary>Every step, in wire order.</summary>
    public static readonly IReadOnlyList<PhoneSsSetupStep> All =
        [Number, OwnerExtension, Team, Inbound, Hours, Voicemail, TestCall, Done];

    /// <summary>
    /// Screen is not unique, so a step cannot be found from its screen. OwnerExtension and Team
    /// share screen 2, Voicemail and TestCall share screen 5, and Done has no screen. Lookup is by
    /// exact Id only, and an unknown id yields null.
    /// </summary>
    public static PhoneSsSetupStep? Of(string id) =>
        All.FirstOrDefault(x => x.Id == id);
}

/// <summary>A state detail of a setup target.</summary>
public sealed record PhoneSsSetupCheck(string Id, string LabelKey)
{
    /// <summary>Required configuration has not reached Phone.</summary>
    public static readonly PhoneSsSetupCheck Missing = new("missing", "ssCheckMissing");

    /// <summary>Phone has recorded configuration but the PBX has not applied all of it.</summary>
    public static readonly PhoneSsSetupCheck Saved = new("saved", "ssCheckSaved");

    /// <summary>Desired configuration is applied but has not passed its verification.</summary>
    public static readonly PhoneSsSetupCheck Applied = new("applied", "ssCheckApplied");

    /// <summary>Configuration has been applied and verified.</summary>
    public static readonly PhoneSsSetupCheck Verified = new("verified", "ssCheckVerified");

    /// <summary>The PBX could not apply one setup target.</summary>
    public static readonly PhoneSsSetupCheck Failed = new("failed", "ssCheckFailed");

    /// <summary>Every check detail, in wire order.</summary>
    public static readonly IReadOnlyList<PhoneSsSetupCheck> All =
        [Missing, Saved, Applied, Verified, Failed];

    /// <summary>
    /// Lookup is by exact, case-sensitive Id, and an unrecognised detail yields null.
    /// </summary>
    public static PhoneSsSetupCheck? Of(string id) =>
        All.FirstOrDefault(x => x.Id == id);
}

/// <summary>The owner's chosen org shape.</summary>
/// <remarks>
/// Closed wire vocabulary: <c>BusinessType</c> is the server-side business type
/// each option maps to.
/// </remarks>
public sealed record PhoneSsBusinessType(string Id, string BusinessType, string LabelKey)
{
    /// <summary>Food and beverage.</summary>
    public static readonly PhoneSsBusinessType Cafe = new("cafe", "cafe", "ssTypeCafe");

    /// <summary>Beauty appointments.</summary>
    public static readonly PhoneSsBusinessType Salon = new("salon", "beauty", "ssTypeSalon");

    /// <summary>Hospitality and reservations.</summary>
    public static readonly PhoneSsBusinessType Hotel = new("hotel", "hotel", "ssTypeHotel");

    /// <summary>Retail and orders.</summary>
    public static readonly PhoneSsBusinessType Shop = new("shop", "retail", "ssTypeShop");

    /// <summary>Generic reservations and appointments.</summary>
    public static readonly PhoneSsBusinessType Services = new("services", "booking_services", "ssTypeServices");

    /// <summary>Professional services and written enquiries.</summary>
    public static readonly PhoneSsBusinessType Other = new("other", "professional_services", "ssTypeOther");

    /// <summary>Every option, in the order pickers present them.</summary>
    public static readonly IReadOnlyList<PhoneSsBusinessType> All =
        [Cafe, Salon, Hotel, Shop, Services, Other];

    /// <summary>
    /// Lookup is by the option Id, not by the server-side BusinessType. Of("beauty") therefore
    /// returns null, while Of("salon") returns Salon. Of("cafe") and Of("hotel") also work because
    /// there the two strings coincide.
    /// </summary>
    public static PhoneSsBusinessType? Of(string id) =>
        All.FirstOrDefault(x => x.Id == id);
}

/// <summary>The sign-in routes a brand-new owner account can use.</summary>
/// <remarks>
/// Closed wire vocabulary of exactly these four ids.
/// </remarks>
public sealed record PhoneSsAuthMethod(string Id, string LabelKey)
{
    /// <summary>Email and password.</summary>
    public static readonly PhoneSsAuthMethod EmailPassword = new("email_password", "ssAuthEmail");

    /// <summary>Google sign-in.</summary>
    public static readonly PhoneSsAuthMethod Google = new("google", "ssAuthGoogle");

    /// <summary>Apple sign-in.</summary>
    public static readonly PhoneSsAuthMethod Apple = new("apple", "ssAuthApple");

    /// <summary>Passkey sign-in.</summary>
    public static readonly PhoneSsAuthMethod Passkey = new("passkey", "ssAuthPasskey");

    /// <summary>Every option, in wire order.</summary>
    public static readonly IReadOnlyList<PhoneSsAuthMethod> All =
        [EmailPassword, Google, Apple, Passkey];

    /// <summary>
    /// Lookup is by exact, case-sensitive Id. Any id outside the four options yields null.
    /// </summary>
    public static PhoneSsAuthMethod? Of(string id) =>
        All.FirstOrDefault(x => x.Id == id);
}
