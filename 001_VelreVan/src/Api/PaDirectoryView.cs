using VelreVan.Offline;
using Garvora.Voip;
using Garvora.Core.Models;
using VelreVan.Api;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Api;

/// <summary>Представление PA-директории для локации: ключ, локация, снимок директории и
/// признак того, что снимок взят из кэша.</summary>
public sealed record PaDirectoryView(string Key, string LocationId,
    PaDirectoryModel.Snapshot Snapshot, bool FromCache);

/// <summary>Состояние PA-данных: ключ, ось данных, статус наблюдения pa.watch, готовность
/// наблюдения за звонками, живость директории, возраст данных и признаки устаревания и
/// live-расширений.</summary>
public sealed record PaDataState(
    string Key = null, string Axis = "legacy", string Watch = null,
    bool RingWatch = false, bool DirectoryLive = false, long? AgeMs = null,
    bool DataExpired = false, bool LiveExtras = false)
{
    /// <summary>Живая директория и рабочее ring-наблюдение одновременно.</summary>
    public bool PbxHealthy => DirectoryLive && RingWatch;

    /// <summary>Здоровая АТС плюс live-расширения.</summary>
    public bool PbxLive => PbxHealthy && LiveExtras;

    /// <summary>Копия с новым статусом наблюдения; ring-наблюдение активно только при статусе
    /// «active».</summary>
    public PaDataState WithWatch(string status) => this with { Watch = status, RingWatch = status == "active" };
}

/// <summary>Разбор времени локации по формату протокола.</summary>
public static class PaTime
{
    /// <summary>Unix-ms последнего изменения локации; строка вне формата или неразбираемая — null.
    /// Время без смещения считается UTC.</summary>
    public static long? Ms(string s) =>
        s is not null
        && PaWire.Time.IsMatch(s)
        && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset t)
            ? t.ToUnixTimeMilliseconds()
            : null;
}
