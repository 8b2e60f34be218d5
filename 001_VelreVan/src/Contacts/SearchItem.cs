/*
 * Search entries compare Numbers element by element, and hashing uses only Key and Name, which
 * stays consistent with that equality.
 */
namespace VelreVan.Contacts;

using System.Linq;

public sealed record SearchItem(string Key, string Name, IReadOnlyList<string> Numbers)
{
    public bool Equals(SearchItem? o) =>
        o is not null && Key == o.Key && Name == o.Name && Numbers.SequenceEqual(o.Numbers);

    public override int GetHashCode() => HashCode.Combine(Key, Name);
}
