namespace VelreVan.Manage.Pbx;

/// <summary>
/// The device's OWN diagnostic run: what the polled operators.deviceDiag request records.
/// </summary>
public sealed record PbxDeviceRun(string? At, string? Mode, string? Verdict, string? RequestId, IReadOnlyList<string> Problems, int Steps, int Failed);

/// <summary>
/// One problem found on the device. <paramref name="Side"/> stays a raw token.
/// </summary>
public sealed record PbxDeviceProblem(string Code, string Severity, string Side);
