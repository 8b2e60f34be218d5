using System.Collections.Generic;

namespace VelreVan.Home;

/// <summary>Screen reader description by state. Template key and variable preservation — conversion to actual sentences is handled by the app (which has its own UI language resources).</summary>
public sealed record PresenceA11y(string TemplateKey, IReadOnlyDictionary<string, string> Vars);
