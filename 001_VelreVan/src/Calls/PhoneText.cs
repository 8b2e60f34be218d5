namespace VelreVan.Calls;

/// <summary>Текст телефона ключом локализации и именованными аргументами; текст
/// по ключу подбирает клиент.</summary>
public sealed record PhoneText(string Key, IReadOnlyList<KeyValuePair<string, string>> Args)
{
    /// <summary>
    /// Argument order is kept, and it takes part in equality and hashing.
    /// </summary>
    public static PhoneText Of(string key, params (string K, string V)[] args) =>
        new(key, args.Select(a => new KeyValuePair<string, string>(a.K, a.V)).ToList());

    /// <summary>Значение аргумента по имени; нет такого — <c>null</c>.</summary>
    public string Arg(string name) =>
        Args.FirstOrDefault(a => a.Key == name).Value;

    /// <summary>
    /// List fields would otherwise be compared by reference; here arguments are compared as an
    /// ordered sequence.
    /// </summary>
    public bool Equals(PhoneText? other) => other is not null && Key == other.Key &&
        Args.SequenceEqual(other.Args);

    /// <summary>
    /// This must agree with Equals: the key and each argument are combined in order.
    /// </summary>
    public override int GetHashCode() =>
        Args.Aggregate(Key.GetHashCode(StringComparison.Ordinal),
            (h, a) => HashCode.Combine(h, a.Key, a.Value));

    /// <summary>
    /// Example: "RecordNoticeBeep" with sec=15 gives "RecordNoticeBeep(sec=15)".
    /// </summary>
    public override string ToString() => Args.Count == 0
        ? Key : $"{Key}({string.Join(", ", Args.Select(a => $"{a.Key}={a.Value}"))})";
}
