using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Intercom;

// The monitor row for a knock. The state rule lives in `IntercomKnockRules`;
// this owns the row itself: one record, one JSON shape, both directions here.
public sealed record IntercomKnockCard(
  IntercomKnockState State,
  string Id = "", string CodeId = "", string Label = "",
  string? Lang = null, long ExpiresAt = 0,
  string? DeviceId = null, string? NoteKey = null, string? ErrorKey = null
) {
  public static readonly IntercomKnockCard None = new(IntercomKnockState.None);

  // A knock that is still in progress.
  public bool Live => State is IntercomKnockState.Ringing or IntercomKnockState.Accepting;

  // Terminal, with a line explaining how it ended.
  public bool Note => State is IntercomKnockState.Taken or IntercomKnockState.Gone
                       or IntercomKnockState.Revoked;

  public JsonObject ToJson() {
    var o = new JsonObject { ["state"] = IntercomKnockRules.Name(State) };
    // None serialises as its state name alone, and FromJson maps that back to None.
    if (State == IntercomKnockState.None) return o;
    o["id"] = Id;
    o["codeId"] = CodeId;
    o["label"] = Label;
    // An empty lang or deviceId is omitted, but an empty noteKey or errorKey is still written.
    if (Lang is { Length: > 0 } lang) o["lang"] = lang;
    o["expiresAt"] = ExpiresAt;
    if (DeviceId is { Length: > 0 } dev) o["deviceId"] = dev;
    if (NoteKey is not null) o["noteKey"] = NoteKey;
    if (ErrorKey is not null) o["errorKey"] = ErrorKey;
    return o;
  }

  public static IntercomKnockCard FromJson(JsonElement e) {
    // A missing, unknown or None state discards every other field and yields None.
    if (e.ValueKind != JsonValueKind.Object ||
        IntercomKnockRules.StateOf(IntercomDevice.Str(e, "state")) is not { } state ||
        state == IntercomKnockState.None) return None;
    // Unlike IntercomKnockInfo.Parse, this does not turn an empty lang into null.
    return new IntercomKnockCard(
      state,
      IntercomDevice.Str(e, "id") ?? "",
      IntercomDevice.Str(e, "codeId") ?? "",
      IntercomDevice.Str(e, "label") ?? "",
      IntercomDevice.Str(e, "lang"),
      IntercomKnockInfo.Long(e, "expiresAt"),
      IntercomDevice.Str(e, "deviceId"),
      IntercomDevice.Str(e, "noteKey"),
      IntercomDevice.Str(e, "errorKey"));
  }
}
