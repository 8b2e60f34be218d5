namespace VelreVan.Calls;

/// <summary>Подсказка для линии: ее идентификатор и подсказка к приветствию.</summary>
public sealed record PhoneLineHint(string LineId, string GreetingHint);
