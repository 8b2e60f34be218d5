namespace Garvora.Voip;

/// <summary>
/// Отдельная обёртка RFC 3261 §17 поверх чистого транспорта (§18). Снаружи — тот же
/// <see cref="ISipConnection"/>, под капотом — <see cref="SipTransactionLayer"/>.
/// </summary>
public sealed class TransactionalSipConnection : ISipConnection
{
    private readonly SipTransactionLayer _layer;
    private ISipConnection? _raw;

    private TransactionalSipConnection(SipTransactionLayer layer)
    {
        _layer = layer;
    }

    /// <summary>
    /// _raw is set at the end of Wrap, so these members work only on an instance that Wrap
    /// returned.
    /// </summary>
    public string LocalAddress => _raw!.LocalAddress;
    public int LocalPort => _raw!.LocalPort;
    public string Proto => _raw!.Proto;

    public void Send(SipMessage msg) => _layer.Send(msg);
    public void Ping() => _raw!.Ping();

    public void Close()
    {
        // The layer is closed before the transport under it.
        _layer.Close();
        _raw!.Close();
    }

    /// <summary>Транзакционный слой — для наблюдения и диагностики.</summary>
    public SipTransactionLayer Transactions => _layer;

    /// <summary>Завязанный поверх него «чистый» транспорт — для диагностики.</summary>
    public ISipConnection? Raw => _raw;

    /// <summary>
    /// Обернуть «чистый» транспорт транзакционным слоем. <c>openRaw</c> получает
    /// приёмник слоя и открывает транспорт.
    /// </summary>
    public static TransactionalSipConnection Wrap(
        SipConnectionSink sink,
        bool reliable,
        SipTimers timers,
        ITxScheduler scheduler,
        Func<SipConnectionSink, ISipConnection> openRaw)
    {
        var layer = new SipTransactionLayer(reliable: reliable, scheduler, timers);
        var self = new TransactionalSipConnection(layer);
        var viaSink = new SipConnectionSink(
            OnMessage: layer.Receive,
            OnPong: sink.OnPong,
            // Разрыв транспорта: сначала закрываем транзакционный слой, потом сообщаем наружу.
            OnClosed: ex =>
            {
                layer.Close();
                sink.OnClosed(ex);
            }
        );
        // Wire reads self._raw only when a message is sent, so it can be set before the transport
        // exists.
        layer.Wire = m => self._raw!.Send(m);
        layer.Up = sink.OnMessage;

        // OnAckTimeout is optional. With none set, the timeout is dropped.
        layer.OnAckTimeout = id => sink.OnAckTimeout?.Invoke(id);

        // Opened last, after the layer is wired, because the transport may start delivering
        // messages as soon as it opens.
        self._raw = openRaw(viaSink);
        return self;
    }
}
