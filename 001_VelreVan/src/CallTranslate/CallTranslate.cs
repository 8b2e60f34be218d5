using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using VelreVan.Api;
using VelreVan.Api.Model;

namespace VelreVan.CallTranslate;

/// <summary>
/// Recent is a read-only list, so a change means assigning a whole new list.
/// </summary>
[ExcludeFromCodeCoverage]
public interface ITranslateMemory
{
    string MyLang { get; set; }

    IReadOnlyList<string> Recent { get; set; }
}

public enum TranslateFix
{
    TurnOn,

    Retry,
}
