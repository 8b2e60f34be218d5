using System.Text.Json;
using VelreVan.Tasks;

namespace VelreVan.Offline;

/// Что человек увидел о своей записи — видом и именем объекта, не текстом письма с ошибкой и не строкой пути из прежней версии.
public sealed record OutboxItem(OutboxWhat What, string Name = "");

public static class OutboxItems
{
    public static OutboxItem Of(PendingAction a)
    {
        try
        {
            switch (a.Kind)
            {
                case "callback.set": return new(OutboxWhat.Callback);
                case "plan.save": return new(OutboxWhat.Plan);
                case "connection.save":
                {
                    // Malformed JSON throws JsonException, which is caught below and yields
                    // Change.
                    using var doc = JsonDocument.Parse(a.Payload);
                    // This is Schedule only when change and change.schedule are both objects;
                    // otherwise it is Connection.
                    return new(doc.RootElement.TryGetProperty("change", out var ch) && ch.ValueKind == JsonValueKind.Object && ch.TryGetProperty("schedule", out var s) && s.ValueKind == JsonValueKind.Object ? OutboxWhat.Hours : OutboxWhat.Connection);
                }
                // When QueuedWrite.Of gives null, the break falls through to the generic Change
                // item. An empty label falls back to the phone.
                case "caller.save": if (QueuedWrite.Of(a) is {} cw) return new(cw.Mode switch { "note" => OutboxWhat.Note, "link" => OutboxWhat.CrmLink, _ => OutboxWhat.Contact }, cw.Label.Length > 0 ? cw.Label : cw.Phone); break;
                case "phonebook.number": if (QueuedWrite.Of(a) is { } bw) return new(OutboxWhat.BookName, bw.Name is { Length: > 0 } n ? n : bw.Phone); break;
            }
        }
        catch (JsonException) { }
        return new(OutboxWhat.Change); // разбор не удался — статьёй связанный, а не ложным именем
    }

    public static OutboxItem Of(TaskOutboxEntry a) => new(OutboxWhat.Task);
}
