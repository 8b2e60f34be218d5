using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Manage.Pbx;

/// <summary>Окно «рабочие часы» маршрутного правила: дни недели и диапазон времени.</summary>
public sealed class PbxHoursWindow : IEquatable<PbxHoursWindow>
{
    public PbxHoursWindow(IReadOnlyList<int> days, string from, string to)
    {
        // The list is stored by reference. Changing it later changes equality and the hash, so
        // pass a list that won't be modified.
        Days = days;
        From = from;
        To = to;
    }

    public IReadOnlyList<int> Days { get; }
    public string From { get; }
    public string To { get; }

    /// <summary>Матч-условие в кодах контракта: день-недели + диапазон.</summary>
    public JsonObject Match() => new()
    {
        ["kind"] = "time",
        ["days"] = new JsonArray(Days.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray()),
        ["from"] = From,
        ["to"] = To,
    };

    /// <summary>
    /// Day order matters, so [1,2] and [2,1] differ. Times compare as plain strings, so "9:00" and
    /// "09:00" differ too.
    /// </summary>
    public bool Equals(PbxHoursWindow? o) => o is not null && Days.SequenceEqual(o.Days)
        && From == o.From && To == o.To;
    public override bool Equals(object? obj) => Equals(obj as PbxHoursWindow);
    /// <summary>
    /// The days are joined in order, e.g. [1,5] gives "1,5", so the hash stays consistent with the
    /// sequence comparison in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(string.Join(",", Days), From, To);
    public override string ToString() => $"[{string.Join(",", Days)}] {From}–{To}";
}

/// <summary>Кому уходит вызов по правилу: сотрудник/группа вызова,
/// голосовая почта; All — широковещательная рассылка.</summary>
public abstract record PbxRouteWho
{
    /// <summary>Сотрудник по внутреннему номеру.</summary>
    public sealed record Staff(string Ext) : PbxRouteWho;
    /// <summary>Группа вызова по номеру.</summary>
    public sealed record Group(string Ext) : PbxRouteWho;
    /// <summary>Широковещательная рассылка на всех ответственных.</summary>
    public sealed record All : PbxRouteWho;
    /// <summary>Голосовая почта.</summary>
    public sealed record Voicemail : PbxRouteWho;
}
