/*
 * Records what was chosen to play for a call: the file path, a source kind from the four
 * constants, the asset id, and the requested signal, while Describe turns these into a log line.
 */
using System.IO;

namespace VelreVan.Ring.Signals;

/// <summary>Что выбрали к звонку и KIND источника. Path null — нечего проигрывать: KIND none.</summary>
public sealed record RingSelection(string? Path, string Kind, string? AssetId = null, string? Wanted = null)
{
    /// <summary>
    /// Kind values; when Path is null, the kind is None.
    /// </summary>
    public const string Pbx = "pbx";
    public const string Fallback = "fallback";
    public const string System = "system";
    public const string None = "none";

    /// <summary>
    /// The global prefix is needed because, inside this record, System names the string constant
    /// and Path names the property.
    /// </summary>
    private string? FileName => Path is { } p ? global::System.IO.Path.GetFileName(p) : null;

    /// <summary>Человекочитаемо — журнал и диагностика.</summary>
    public string Describe() => (Kind, Wanted) switch
    {
        (Pbx, _) => $"сигнал АТС {AssetId} → {FileName}",
        (Fallback, _) => $"сигнал АТС {Wanted}: своего файла нет — запасной {AssetId} → {FileName}",
        (_, { } w) when Kind == System => $"сигнал АТС {w}: файла нет — звонок Windows {FileName}",
        (_, null) when Kind == System => $"сигнала АТС нет — звонок Windows {FileName}",
        (_, { } w) => $"сигнал АТС {w}: файла нет, звонка Windows нет",
        _ => "сигнала АТС нет, звонка Windows нет — звук только у toast",
    };
}
