namespace VelreVan.Check;

public enum RelayMediaSetup
{
    /// The phone is registered on a proxy and currently has relay configuration.
    /// This is still not proof that the UDP path works.
    Open,
    /// There is a registered proxy path, but no TURN server.
    NoRelay,
    /// <summary>
    /// Refused has no description, unlike its neighbours; its exact meaning is set by the probe
    /// code.
    /// </summary>
    Refused,
    /// No registered proxy path. No network probe is attempted.
    NoPath,
}

public enum RelayMediaKind
{
    Ok,
    /// Our packets were allowed out, but none came back.
    OneWay,
    /// <summary>
    /// Blocked sits beside OneWay, which covers packets that went out but never came back.
    /// </summary>
    Blocked,
    NoRelay,
    NoPath,
    Refused,
    Error,
}
