using System.Text.Json.Nodes;

namespace VelreVan.NumberCard;

/// <summary>
/// The durable queues the card's post-call effects travel through.
/// </summary>
/// <param name="Book">Send one booking to the server by its id and idempotency key.</param>
/// <param name="Crm">Send buffered CRM events to the server; the key spans the batch.</param>
public sealed record NumberCardQueue(
	Func<string, string, Task<bool>> Book,
	Func<JsonObject, string, Task<bool>> Crm);
