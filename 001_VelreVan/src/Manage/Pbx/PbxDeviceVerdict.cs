namespace VelreVan.Manage.Pbx;

/// <summary>
/// The three-line summary of a phone's PBX registration: what the phone says, what the PBX sees, and the verdict.
/// </summary>
/// <param name="PhoneSays">What the phone reports about its own registration.</param>
/// <param name="PbxSees">What the PBX reports about the phone's registration.</param>
/// <param name="Verdict">The resulting verdict line.</param>
public sealed record PbxDeviceVerdict(PbxDeviceLine PhoneSays, PbxDeviceLine PbxSees, PbxDeviceLine Verdict);
