namespace VelreVan.Manage.Pbx;

/// <summary>
/// One row of the phone-diagnostic snapshot table.  The ONLY firmware
/// identity is <see cref="Device.FwVersion"/> (the UCM-reported version,
/// captured during the phone summary — no per-phone App Store round
/// trip happens here).  <paramref name="Label"/> is a presentation string
/// chosen by the Utility (timestamp or calibration-band language), NOT an
/// inferred "group/Update vN" read.
/// </summary>
public sealed record PbxDiagPhoneRow(
    PbxStaffOp         Op,
    PbxDeviceHealth?   Device,
    string             Label);

/// <summary>
/// Small, VM-relevant slice of <c>/var/lib/garvora/phone-manage.state.json</c>
/// Any field may be null on an older VM that does not write the
/// corresponding key — the section renders unknown values as "Unavailable".
/// <paramref name="HealthStale"/> is distinct from "no snapshot yet"
/// (<see cref="PbxManageState.Health"/> == null): stale means the last
/// snapshot is older than the VM's own recency window.
/// </summary>
public sealed record PbxDiagServer(
    string? Tier,
    string? VmState,
    string? LastSeenAt,
    string? Version,
    string? LastError,
    string? HealthVerdict,
    bool    HealthStale,
    int?    LoadPct,
    int?    MemFreePct,
    int?    DiskFreePct,
    int?    HangsDay,
    string? LastHangAt);

/// <summary>
/// One masked, token-scrubbed tail/slice line from
/// <c>diag-snapshot.json</c>'s <c>tails</c> object.  <paramref name="Service"/>
/// is the <c>{component}-{service}</c> journald unit name; <paramref name="Ts"/>
/// is the line timestamp (the backend pre-selects this tail/slice and owns
/// its format — it is passed through verbatim, never reformatted here).
/// </summary>
public sealed record PbxDiagLogLine(
    string Ts,
    string Service,
    string Msg);

/// <summary>
/// One changed key captured around an adopted write, for the operator
/// chronology.  Never carries a raw secret value —
/// <see cref="IPbxStaffApi.ReadAdoptedChangeReceiptAsync"/> looks up the
/// VM's pre-classified (<c>before_class</c>/<c>after_class</c>) change
/// entry.  <paramref name="From"/>/<paramref name="To"/> are that same
/// VM-supplied classification: <c>"absent"</c> when one side of the write
/// does not exist, <c>"secret"</c> when the pair cannot be proven
/// secret-only-no-plain-field (the redaction boundary — a secret field's
/// actual values never leave the VM), or <c>"secret"</c>/<c>"plain"</c>
/// when both sides are independently proven secret-only/plain (A-12/C-12).
/// </summary>
public sealed record PbxAuditChange(
    string Path,
    string Op,
    string From,
    string To);
