using System.Text.Json;

namespace VelreVan.Intercom;

/// <summary>
/// One input to the knock rules: either a resolution recorded by this
/// channel (Accept, Later, RevokedByMe, CloseNote), or a reported event:
/// a <c>knock</c> rang, the clock ticked to <c>now</c>, an accept succeeded
/// or failed, or a knock was closed with a reason. <c>FromJson</c> reads the
/// kind from <c>t</c> and the other fields by name.
/// </summary>
public sealed record IntercomKnockEvent(string T) {
  /// <summary>Resolution: the human answered on this channel.</summary>
  public static readonly IntercomKnockEvent Accept = new("accept");

  /// <summary>Resolution: the human chose to handle this knock later.</summary>
  public static readonly IntercomKnockEvent Later = new("later");

  /// <summary>Resolution: the human revoked the knock on this channel.</summary>
  public static readonly IntercomKnockEvent RevokedByMe = new("revoked_by_me");

  /// <summary>This channel acknowledged a terminal line.</summary>
  public static readonly IntercomKnockEvent CloseNote = new("close_note");

  /// <summary>
  /// Set only for knock events; a knock that IntercomKnockInfo.Parse rejects arrives as null.
  /// </summary>
  public IntercomKnockInfo? Knock { get; init; }   // knock: the live knock

  public static IntercomKnockEvent Rang(IntercomKnockInfo knock, long now) =>
    new("knock") { Knock = knock, Now = now };

  public static IntercomKnockEvent Tick(long now) => new("tick") { Now = now };

  public static IntercomKnockEvent AcceptOk(string deviceId) =>
    new("accept_ok") { DeviceId = deviceId };

  public static IntercomKnockEvent AcceptFailed(string error) =>
    new("accept_failed") { Error = error };

  /// <summary>
  /// mine defaults to false, as it does when the flag is missing from JSON.
  /// </summary>
  public static IntercomKnockEvent Closed(string knockId, string reason, bool mine = false) =>
    new("closed") { KnockId = knockId, Reason = reason, Mine = mine };

  /// <summary>
  /// 0 when absent, as IntercomKnockInfo.Long reads it.
  /// </summary>
  public long Now { get; init; }              // knock, tick: the host's clock

  public string? DeviceId { get; init; }      // accept_ok: the device that answered
  public string? Error { get; init; }         // accept_failed: why

  public string? KnockId { get; init; }       // closed: the knock's id
  public string? Reason { get; init; }        // closed: why it closed

  /// <summary>
  /// Only a JSON true counts; "true" as a string or 1 reads as false.
  /// </summary>
  public bool Mine { get; init; }             // closed: this channel closed it

  /// <summary>
  /// Needs an object, because TryGetProperty throws otherwise. A missing t still yields an event,
  /// though it matches no named kind. Being a record, a parsed "accept" with no other fields equals
  /// Accept.
  /// </summary>
  public static IntercomKnockEvent FromJson(JsonElement e) =>
    new(IntercomDevice.Str(e, "t") ?? "") {
      Knock = e.TryGetProperty("knock", out JsonElement k) ? IntercomKnockInfo.Parse(k) : null,
      Now = IntercomKnockInfo.Long(e, "now"),
      DeviceId = IntercomDevice.Str(e, "deviceId"),
      Error = IntercomDevice.Str(e, "error"),
      KnockId = IntercomDevice.Str(e, "knockId"),
      Reason = IntercomDevice.Str(e, "reason"),
      Mine = e.TryGetProperty("mine", out JsonElement m) && m.ValueKind == JsonValueKind.True,
    };
}
