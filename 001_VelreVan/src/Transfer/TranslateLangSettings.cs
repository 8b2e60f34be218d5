using VelreVan.CallTranslate;

namespace VelreVan.Transfer;

/// <summary>
/// Writes back what the agent picked inside a call (MyTranslateLang) so the next call leads with it: the effective
/// language becomes MyLang, and an explicitly picked language is pushed onto the recent list.
/// </summary>
public static class TranslateLangSettings
{
    public static void Remember(ITranslateMemory memory, MyTranslateLang answer)
    {
        // Only a tag CallTranslateLanguages knows changes MyLang, and what is stored is its Code
        // rather than the raw tag.
        string? effective = CallTranslateLanguages.ByCode(answer.Effective)?.Code;
        if (effective is not null) memory.MyLang = effective;

        // Auto (empty) or an unknown tag pushes nothing onto the recent list.
        if (CallTranslateLanguages.ByCode(answer.Lang)?.Code is { } picked)
            memory.Recent = CallTranslateLogic.PushRecent(memory.Recent, picked);
    }
}
