using System;
using System.Collections.Generic;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;

namespace VelreVan.Diag;

/// <summary>
/// Обёртка над контрактом журнала ядра: транслирует ошибки в телеметрию.
///
/// <para><b>Назначение.</b> Каждая запись передаётся обёрнутому
/// <see cref="ICoreLog"/>. Кроме того, каждая ошибка
/// (<see cref="CoreLogLevel.Error"/> с исключением), кроме
/// <see cref="PhoneTelemetryNoise">сетевых помех</see>, ставится в
/// <see cref="ErrorTelemetry"/>.</para>
///
/// <para>Сетевые шумы <b>проглатываются</b>: запись штормом одинаковых обрывов
/// не несёт ценности.</para>
///
/// <para><b>Защита.</b> Постановка в телеметрию обёрнута в <c>try/catch</c>:
/// потеря одного события не нарушает работу записи в журнал и не ломает
/// вызывающий код. Запись в журнал выполняется <b>до</b> телеметрии, чтобы даже
/// сбой телеметрии не потерял саму локальную запись.</para>
///
/// <para>Остальные уровни и ошибки без исключения в телеметрию не попадают.</para>
/// </summary>
public sealed class TelemetryLog : ICoreLog
{
    private readonly ICoreLog _inner;
    /// <summary>
    /// The factory is called for every captured error, so telemetry can become available later; a
    /// null result skips capture without error.
    /// </summary>
    private readonly Func<ErrorTelemetry?> _telemetry;

    /// <summary>Создаёт обёртку над журналом ядра.</summary>
    /// <param name="inner">Обёртываемый журнал ядра.</param>
    /// <param name="telemetry">Фабрика ядра телеметрии.</param>
    public TelemetryLog(ICoreLog inner, Func<ErrorTelemetry?> telemetry)
    {
        _inner = inner;
        _telemetry = telemetry;
    }

    /// <summary>Запись в журнал с постановкой в телеметрию.</summary>
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        // Порядок важен: локальная запись — первой и независимо от телеметрии.
        _inner.Write(level, category, message, error);

        // Only Error entries with an exception go to telemetry; noise is still written locally
        // above and is only kept out of telemetry.
        if (level != CoreLogLevel.Error || error is null ||
            PhoneTelemetryNoise.IsNoise(error))
            return;

        try
        {
            // The log category is sent as the "where" tag so telemetry events can be grouped by
            // where they were logged.
            _telemetry()?.Capture(error, "manual", true, "error",
                new Dictionary<string, string> { ["where"] = category });
        }
        catch (Exception te)
        {
            // Сбой постановки в телеметрию не должен ломать вызывающий код —
            // локальная запись уже сделана выше.
            _inner.Write(CoreLogLevel.Warning, "telemetry",
                $"событие не поставлено: {te.GetType().Name}");
        }
    }
}
