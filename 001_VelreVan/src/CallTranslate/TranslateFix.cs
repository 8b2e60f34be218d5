/*
 * Two remedies for call translation; the default value is TurnOn.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using VelreVan.Api;

namespace VelreVan.CallTranslate;

public enum TranslateFix
{
    TurnOn,

    Retry,
}
