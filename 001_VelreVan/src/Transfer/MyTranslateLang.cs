namespace VelreVan.Transfer;

/// <summary>
/// One agent's effective cold-transfer language — the agent's own code, else the company default.
/// </summary>
/// <param name="Lang">The effective code (agent's own, else the company default); empty when
/// neither is set.</param>
/// <param name="By">Who set it: "agent", "company" (fell back), or "" (unset).</param>
/// <param name="Effective">The resolved language name for display.</param>
/// <param name="Default">The company default code.</param>
/// <param name="DefaultSource">Where the default came from.</param>
/// <param name="Editable">True when this agent has their own; false when falling back.</param>
public sealed record MyTranslateLang(string Lang, string By, string Effective, string Default,
    string DefaultSource, bool Editable);
