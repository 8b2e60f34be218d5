using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Offline;

/// <summary>
/// A phone-side write that is queued to be synced later.  The payload is
/// stored as JSON, so reading it back yields the fields that were filled in.
/// </summary>
public sealed record QueuedWrite(
    string Kind,
    string Phone,
    string? Mode,
    string Label,
    string? Name,
    string? Note,
    string? CounterpartyId,
    string? Source)
{
    /// <summary>
    /// Reads a queue entry's payload back into its fields.  Returns null for a
    /// kind this type does not understand, or for a payload that is not valid
    /// JSON.
    /// </summary>
    public static QueuedWrite? Of(PendingAction a)
    {
        try
        {
            // The document is disposed at the end of this block, so every field is copied out as a
            // string before returning.
            using var doc = JsonDocument.Parse(a.Payload);
            var root = doc.RootElement;
            // For this kind, the contact fields sit under "body", while the label and source sit
            // at the root. If "body" is missing, no later check matches this kind, so null is
            // returned.
            if (a.Kind == "caller.save" && PhoneJson.Obj(root, "body") is { } body)
            {
                return new QueuedWrite(
                    a.Kind,
                    PhoneJson.Str(body, "phone") ?? "",
                    PhoneJson.Str(body, "mode"),
                    PhoneJson.Str(root, "label") ?? "",
                    PhoneJson.Str(body, "name"),
                    PhoneJson.Str(body, "note"),
                    PhoneJson.Str(body, "counterpartyId"),
                    PhoneJson.Str(root, "src"));
            }
            // For this kind the payload is flat. The name fills both Label and Name, and the
            // description becomes Note. Mode, counterparty and source stay null.
            if (a.Kind == "phonebook.number")
            {
                return new QueuedWrite(
                    a.Kind,
                    PhoneJson.Str(root, "phone") ?? "",
                    null,
                    PhoneJson.Str(root, "name") ?? "",
                    PhoneJson.Str(root, "name"),
                    PhoneJson.Str(root, "description"),
                    null,
                    null);
            }
            // Any other kind is treated as unknown.
            return null;
        }
        catch (JsonException)
        {
            // A payload that cannot be parsed gives null instead of throwing, so one bad entry
            // does not stop the reading of the queue.
            return null;
        }
    }
}
