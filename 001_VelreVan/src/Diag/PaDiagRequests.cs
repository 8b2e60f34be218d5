using System.Text.Json.Nodes;
using VelreVan.Board;
using Garvora.Voip;

namespace VelreVan.Diag;

/// <summary>Слушатель diag-запросов АТС: только device.changed, из него — объект diag.request, который передаётся в очередь отчётов.
/// Подписка под ключом "pa-diag" ставится, только если канал поддерживает pa-files-v1 и pa-rpc-v1.</summary>
public sealed class PaDiagRequests : IPaTopicListener
{
    /// <summary>
    /// Subscription key. Passing it again with an empty set removes the subscription.
    /// </summary>
    public const string WatchKey = "pa-diag";

    private readonly IPaPhoneChannel _channel;
    private readonly PaDiagQueue _queue;
    private bool _watching;

    public PaDiagRequests(IPaPhoneChannel channel, PaDiagQueue queue)
    {
        _channel = channel;
        _queue = queue;
    }

    /// <summary>Звать при изменении возможностей канала: включает или снимает подписку.</summary>
    public void Sync()
    {
        // Both capabilities are needed. Losing either removes the subscription.
        var want = _channel.Has("pa-files-v1") && _channel.Has("pa-rpc-v1");
        // This only acts on a change, so repeated Sync calls don't re-subscribe.
        if (want == _watching) return;
        _watching = want;
        _channel.WatchLine(WatchKey, want ? new HashSet<string>(StringComparer.Ordinal) { "device.changed" } : [], this);
    }

    public void OnFrame(string topic, string? epoch, string? seq, string? rev, JsonObject data, bool snapshot)
    {
        if (topic != "device.changed")
            return;
        if (data["diag"]?["request"] is not JsonObject r)
            return;
        // Exchange wall time is preferred for expiry checks. UTC phone time is the fallback when
        // it is unknown.
        _queue.OnRequestFrame(r, _channel.PbxWallMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
}
