namespace VelreVan.Api;

/// <summary>Облікові цифри вибірки історії.</summary>
/// <param name="Offered">Виклики, що дійшли до черги.</param>
/// <param name="Answered">Відповіли.</param>
/// <param name="Missed">Пропущені.</param>
/// <param name="Abandoned">Покинуті.</param>
/// <param name="SlaPct">SLA, %; без оцінки — null.</param>
/// <param name="AsaSec">ASA, с; без оцінки — null.</param>
/// <param name="CsatAvg">Середня оцінка CSAT; без оцінок — null.</param>
/// <param name="CsatCount">Число оцінок CSAT.</param>
public sealed record BoardHistoryDigits(int Offered = 0, int Answered = 0, int Missed = 0,
    int Abandoned = 0, double? SlaPct = null, double? AsaSec = null, double? CsatAvg = null,
    int CsatCount = 0)
{
    /// <summary>Порожні цифри.</summary>
    public static readonly BoardHistoryDigits Empty = new();
}
