namespace VelreVan.Api;

/// <summary>POST /asterisk/linecheck — originate a phone to its own line.</summary>
/// <param name="CommandId">Optional idempotency key; retrying a POST that already succeeded cannot double-place the call.</param>
public sealed record PhoneLinecheck(string CommandId, string Extension, PhoneRingPlan? RingPlan = null);
