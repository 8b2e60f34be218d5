namespace VelreVan.Intercom;

/// <summary>
/// Здоровье линии гостя. Чистая логика: пропуски ответной аудио-метрики
/// подряд или дисконнекты за окно помечают линию плохой (Poor).
/// </summary>
public sealed class IntercomLineHealth
{
    /// Подряд пропусков ответной аудио-метрики, после которых линия плохая.
    public const int LineCheckFails = 2;
    /// Дропов за окно, после которых линия плохая.
    public const int DropsMax = 2;
    public static readonly TimeSpan DropsWindow = TimeSpan.FromMinutes(2);
    /// Собеседник пропал из списка дольше этого → считается ушедшим.
    public static readonly TimeSpan PeerAwayAfter = TimeSpan.FromSeconds(10);

    private readonly List<long> _drops = new();
    private int _misses;
    private bool _skipDrop; // ожидаемый дроп после собственного сброса

    /// Линия признана плохой с прошлого Reset/Checked.
    public bool Poor { get; private set; }

    public void Miss()
    {
        // Poor latches: with LineCheckFails 2, two misses without Joined/Checked set it, and only
        // Checked or Reset clear it.
        if (++_misses >= LineCheckFails) Poor = true;
    }

    public void Drop(long atMs)
    {
        // Swallows exactly one drop.
        if (_skipDrop) { _skipDrop = false; return; } // ожидаемый дроп после Reset
        // Drops 120000 ms or more older than atMs are pruned. Drops at 0 and 119999 make Poor; at
        // 0 and 120000 they leave one.
        _drops.RemoveAll(t => atMs - t >= (long)DropsWindow.TotalMilliseconds);
        _drops.Add(atMs);
        if (_drops.Count >= DropsMax) Poor = true;
    }

    /// Гость у нас — ответная аудио-метрика должна появиться.
    public void Joined() => _misses = 0;

    /// Линия проверена — счёт с нуля.
    public void Checked()
    {
        _misses = 0;
        _drops.Clear();
        Poor = false;
    }

    /// Сброс накопленного, включая Poor. expectDrop — наш сброс сам роняет
    /// сигнальный сокет: следующий дроп не учитывается (Drop его глотает).
    public void Reset(bool expectDrop)
    {
        _misses = 0;
        _drops.Clear();
        Poor = false;
        _skipDrop = expectDrop;
    }

    /// Собеседник ушёл из списка слишком давно для любого штатного повтора.
    public static bool PeerAway(bool joined, bool present, long? lastSeenAtMs, long nowMs) =>
        joined && !present
               && (lastSeenAtMs is null || nowMs - lastSeenAtMs.Value
                   >= (long)PeerAwayAfter.TotalMilliseconds);
}
