using System.Collections.Generic;
using System.Linq;

namespace VelreVan.SelfServe;

/// <summary>
/// Entry is null for actions with no in-app destination (poll, switch cloud, reauth, retry,
/// support). Callers render those from LabelKey alone.
/// </summary>
public sealed record PhoneSsNextAction(string Id, PhoneSsEntry? Entry, string? LabelKey)
{
    /// <summary>
    /// The only action with a null LabelKey.
    /// </summary>
    public static readonly PhoneSsNextAction None = new("none", null, null);
    // The server account is live but unconfirmed: the honest answer is the confirm step, not a
    // rollback and never a device-wide session wipe.
    public static readonly PhoneSsNextAction ConfirmEmail = new("confirm_email", PhoneSsEntry.SignupConfirmEmail, "ssNextConfirmEmail");
    // The code leg's 409 answer: the same cloud action, on the same code.
    public static readonly PhoneSsNextAction Poll = new("poll", null, "ssNextPoll");
    // An owner with approved capabilities arriving from a cold cache must never land on sign-in.
    public static readonly PhoneSsNextAction ContinueSetup = new("continue_setup", PhoneSsEntry.SignupContinueSetup, "ssContinueSetup");
    // A pending owner is not a status error, and never a self-service leg.
    public static readonly PhoneSsNextAction WaitForEmployer = new("wait_for_employer", PhoneSsEntry.SignupWaitEmployer, "ssWaitEmployer");
    // A well-formed "that server is another cloud".
    public static readonly PhoneSsNextAction SwitchCloud = new("switch_cloud", null, "ssNextSwitchCloud");
    // The token is not trusted as a spendable account.
    public static readonly PhoneSsNextAction Reauth = new("reauth", null, "ssNextReauth");
    public static readonly PhoneSsNextAction Quote = new("quote", PhoneSsEntry.OrderQuote, "ssNextQuote");
    /// <summary>
    /// Quote and Consent lead to the same entry and differ only in label. Entry identity alone
    /// cannot tell them apart.
    /// </summary>
    public static readonly PhoneSsNextAction Consent = new("consent", PhoneSsEntry.OrderQuote, "ssNextConsent");
    /// <summary>
    /// TopUp and PayDebt both target OrderTopUp, so Id, not Entry, is what distinguishes them.
    /// </summary>
    public static readonly PhoneSsNextAction TopUp = new("top_up", PhoneSsEntry.OrderTopUp, "ssNextTopUp");
    public static readonly PhoneSsNextAction Activate = new("activate", PhoneSsEntry.OrderPayment, "ssNextActivate");
    public static readonly PhoneSsNextAction WaitProvisioning = new("wait_provisioning", PhoneSsEntry.OrderProvisioning, "ssNextWaitProvisioning");
    public static readonly PhoneSsNextAction ConnectMyDevice = new("connect_my_device", PhoneSsEntry.ManageWizard, "ssNextConnectDevice");
    public static readonly PhoneSsNextAction Retry = new("retry", null, "ssNextRetry");
    public static readonly PhoneSsNextAction PayDebt = new("pay_debt", PhoneSsEntry.OrderTopUp, "ssNextPayDebt");
    public static readonly PhoneSsNextAction ContactSupport = new("contact_support", null, "ssNextSupport");

    public static readonly IReadOnlyList<PhoneSsNextAction> All =
    [
        None, ConfirmEmail, Poll, ContinueSetup, WaitForEmployer,
        SwitchCloud, Reauth, Quote, Consent, TopUp, Activate, WaitProvisioning,
        ConnectMyDevice, Retry, PayDebt, ContactSupport,
    ];

    /// <summary>
    /// Null for an unknown id. Ids are snake_case, unlike the dotted entry ids.
    /// </summary>
    public static PhoneSsNextAction? Of(string id) => All.FirstOrDefault(a => a.Id == id);
}
