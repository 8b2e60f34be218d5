namespace VelreVan.Intercom;

using Garvora.Voip.Intercom;

/// <summary>Вход в интерком на первой странице: виден ли, почему недоступен, состояние пары и имя устройства.</summary>
public sealed record IntercomEntry(bool Visible, string? ExplainKey, IntercomPairState Pair, string? Label);
