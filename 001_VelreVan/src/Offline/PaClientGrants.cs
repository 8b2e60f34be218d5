namespace VelreVan.Offline;

/// <summary>What the phone may do, given a local profile and "now".</summary>
public sealed record PaClientGrant(
    PaGrantSource Source,
    PaDeadlines? Deadlines,
    bool Privileged,
    bool Data,
    bool Phone,
    bool NeedOnline )
{
    /// <summary>
    /// Any scope other than Privileged and Data falls through to the phone flag, so a new scope
    /// value is judged as a phone function until it gets its own arm.
    /// </summary>
    public bool Allows(PaScope scope) => scope switch
    {
        PaScope.Privileged => Privileged,
        PaScope.Data => Data,
        _ => this.Phone,
    };

    /// <summary>Platform axis value: the grant mapped to a single status string.</summary>
    public string Axis => Source switch
    {
        PaGrantSource.LoggedOut => "loggedOut",
        _ when this.Phone => Data
            ? Privileged ? "ok" : "privilegedExpired"
            : "dataExpired",
        _ => "phoneExpired",
    };
}

/// <summary>
/// Pure functions over the profile record: Apply folds events into it and Grant reads it against a
/// time, so the same inputs always give the same answer.
/// </summary>
public static class PaClientGrants
{
    /// <summary>
    /// With the legacy source, privileged lapses one hour and data 24 hours after the last status
    /// OK, for example OK at 1_000_000 gives privileged until 4_600_000.
    /// </summary>
    public const long PrivilegedMs = 3_600_000L;  // legacy status-derived
    public const long DataMs = 86_400_000L;       // 24 h, legacy status-derived

    /// <summary>Applies one event: success from the server, the server's own lease from a
    /// catch-up, logout, a confirmed revocation, or a clock observation.</summary>
    public static PaClientProfile Apply(PaClientProfile p, PaClientEvent e) => e switch
    {
        PaClientEvent.StatusOk s => p with
        {
            LastStatusOkAtMs = Math.Max(p.LastStatusOkAtMs ?? 0, s.ServerAtMs),
            GreatestTimeMs = Math.Max(p.GreatestTimeMs, s.ServerAtMs),
        },
        PaClientEvent.PaLease l => p with
        {
            PaLeaseSeen = true,
            PaValidUntil = l.ValidUntil,
            GreatestTimeMs = Math.Max(p.GreatestTimeMs, l.ServerAtMs),
        },
        PaClientEvent.Logout or PaClientEvent.RevokeConfirmed =>
            PaClientProfile.Gone(p.GreatestTimeMs),
        PaClientEvent.Clock c => p with { GreatestTimeMs = Math.Max(p.GreatestTimeMs, c.NowMs) },
        _ => p,
    };

    /// <summary>
    /// Precedence: a seen lease wins over the legacy status window; with neither, phone stays
    /// allowed and nothing else, and no online step is demanded.
    /// </summary>
    public static PaClientGrant Grant(PaClientProfile p, long nowMs)
    {
        if (!p.Present) return new(PaGrantSource.LoggedOut, null, false, false, false, true);
        // A clock read earlier than the greatest time already observed is raised to it, so expiry
        // checks never run against a turned-back clock.
        var now = Math.Max(nowMs, p.GreatestTimeMs);   // a rolled-back clock cannot extend validity
        // A missing deadline counts as live, which is why a lease with no phone value keeps phone
        // allowed indefinitely.
        bool Live(long? x) => x is not long d || now < d;

        PaDeadlines? d = null;
        var src = PaGrantSource.None;
        if (p.PaLeaseSeen && p.PaValidUntil is { } lease) { d = lease; src = PaGrantSource.PaLease; }
        else if (p.LastStatusOkAtMs is long s) { d = new(s + PrivilegedMs, s + DataMs, null); src = PaGrantSource.LegacyStatus; }
        // Reached only when the profile is present but has neither a lease nor a status OK.
        if (d is null) return new(src, null, false, false, true, false);

        var phone = Live(d.Phone);
        return new(
            src,
            d,
            Privileged: Live(d.Privileged),
            Data: Live(d.Data),
            Phone: phone,
            NeedOnline: !phone);
    }
}
