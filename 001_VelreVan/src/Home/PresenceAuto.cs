using System.Text.Json.Serialization;

namespace VelreVan.Home;

/// <summary>
/// Backward-compatible Automation bool alone is "Armed" for engine decisions:
/// do not start SIP solely because the legacy field is true.
/// Old nullable persisted Active is source-only historical evidence.
/// New v26 settings persist current Armed/Revision without legacy Active.
/// </summary>
public sealed record PresenceAuto(
   bool Armed,
   bool? Active = null,
   long Revision = 0);
