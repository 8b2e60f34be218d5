// Stand-in for the maker's Garvora.Core library (not in the tree): the secret store contract.
namespace Garvora.Core.Platform;

/// <summary>Named secrets as strings. A missing name, or storage that can't be read, reads as null.</summary>
public interface ISecretStore
{
    string? Read(string name);

    /// <summary>Stores <paramref name="value"/> under <paramref name="name"/>; null removes it.</summary>
    void Write(string name, string? value);

    void Delete(string name);
}
