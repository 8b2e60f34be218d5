using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

/// <summary>Перевод звонка ПБХ: статус возможности.</summary>
public sealed record PbxTranslateInfo(
    PbxTranslatePolicy Policy,
    PbxIntercomPolicy Intercom,
    bool Supported,
    string Reason,
    string Cloud,
    bool Dedicated,
    bool FeatureSupported,
    double? PricePerMinuteUsd,
    double? MonthChargedUsd,
    long? Rev)
{
    /// <summary>
    /// exact ordinal match on "yc"; a null or differently cased cloud gives false.
    /// </summary>
    public bool RuCloud => Cloud == "yc";
}

/// <summary>
/// Запись разговоров на АТС (pbx-4) - включить, кого, хранить сколько.
/// </summary>
public sealed record PbxRecordingPolicy(
    bool Enabled,
    string Scope,
    int RetentionDays)
{
    /// <summary>по умолчанию: выкл, все, 30 дней.</summary>
    public static readonly PbxRecordingPolicy Default = new(false, "all", 30);
}

/// <summary>
/// Запись кнопкой (pbx-6) - включить, кому доступна, как оповещать абонента.
/// </summary>
public sealed record PbxRecordButton(
    bool Enabled,
    string Access,
    IReadOnlyList<string> OperatorIds,
    string Notice)
{
    /// <summary>по умолчанию: выкл, всем, автооповещение абонента.</summary>
    public static readonly PbxRecordButton Default =
        new(false, "all", System.Array.Empty<string>(), "auto");

    /// <summary>равенство с поэлементным сравнением `OperatorIds`.</summary>
    public bool Same(PbxRecordButton o) =>
        Enabled == o.Enabled && Access == o.Access
        && System.Linq.Enumerable.SequenceEqual(OperatorIds, o.OperatorIds)
        && Notice == o.Notice;
}

/// <summary>Статус записи кнопкой (pbx-6) для страны клиента.</summary>
public sealed record PbxRecordButtonInfo(
    PbxRecordButton Settings,
    string Country,
    string Verdict,
    bool LawKnown,
    string NoticeMinimum,
    bool Dedicated,
    bool FeatureSupported,
    long? Rev)
{
    /// <summary>
    /// действующее уведомление абонента, по умолчанию голосом.
    /// </summary>
    public string EffectiveNotice { get; init; } = "voice";

    /// <summary>
    /// stays 0 unless set with init.
    /// </summary>
    public int BeepSec { get; init; }

    /// <summary>
    /// not in the positional constructor and has no initializer, so it stays null unless set with
    /// init.
    /// </summary>
    public string LawAsOf { get; init; }

    /// <summary>
    /// only the exact, case-sensitive verdict "forbidden" counts; null, an unknown verdict or
    /// different casing all read as not forbidden.
    /// </summary>
    public bool Forbidden => Verdict == "forbidden";
}
