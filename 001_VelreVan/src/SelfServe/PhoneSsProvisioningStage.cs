/*
 * Maps an order's state and its VM's state to one of six labelled provisioning stages. Each stage
 * is a singleton record; the one-argument Of finds a stage by Id, and the two-argument Of walks
 * the ordered Rules table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.SelfServe;

public sealed record PhoneSsProvisioningStage(string Id, string LabelKey)
{
    public static readonly PhoneSsProvisioningStage Request = new("request", "ssProvRequest");
    public static readonly PhoneSsProvisioningStage Machine = new("machine", "ssProvMachine");
    public static readonly PhoneSsProvisioningStage Network = new("network", "ssProvNetwork");
    public static readonly PhoneSsProvisioningStage Ready = new("ready", "ssProvReady");
    public static readonly PhoneSsProvisioningStage Retrying = new("retrying", "ssProvRetrying");
    public static readonly PhoneSsProvisioningStage Failed = new("failed", "ssProvFailed");

    /// <summary>
    /// The one-argument Of searches only this list, so a stage left out of it is never found by Id.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsProvisioningStage> All =
    [Request, Machine, Network, Ready, Retrying, Failed];

    /// <summary>
    /// Linear scan by exact, case-sensitive Id; an unknown id yields null.
    /// </summary>
    public static PhoneSsProvisioningStage? Of(string id) => All.FirstOrDefault(s => s.Id == id);

    // First match wins. Terminal order states outrank every VM row; while the order is
    // `provisioning`, the VM state picks between the machine and network stages.
    private static readonly (string[] Orders, string[] Vms, PhoneSsProvisioningStage Stage)[] Rules =
    [
        (["active"], ["*"], Ready),
        (["failed_retryable"], ["*"], Retrying),
        (["failed_final"], ["*"], Failed),
        (["provisioning"], ["running", "degraded"], Network),
        (["provisioning"], ["provisioning", "recreate_pending"], Machine),
        (["provisioning", "ready_to_activate"], ["*"], Request),
    ];

    /// <summary>
    /// An unmatched pair yields the default tuple, whose Stage is null. Example: ("provisioning",
    /// "running") hits Network; ("provisioning", null) skips both VM-specific rows and falls to
    /// Request.
    /// </summary>
    public static PhoneSsProvisioningStage? Of(string orderState, string? vmState) =>
        orderState is null
            ? null
            : Rules.FirstOrDefault(r => r.Orders.Contains(orderState)
                && (r.Vms.Contains("*") || (vmState is not null && r.Vms.Contains(vmState))))
                .Stage;
}
