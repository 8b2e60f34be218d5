using System.Collections.Generic;

namespace VelreVan.CallTranslate;

/// <summary>
/// The small local memory the core reads and writes, delivered by the device
/// boundary: the person's own language and their recent languages.
/// </summary>
public interface ITranslateMemory
{
    string? MyLang { get; set; }
    /// <summary>
    /// The user's most recent languages.
    /// </summary>
    IReadOnlyList<string> Recent { get; set; }
}
