using System.Text.Json;
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>
/// A translate hint the API sent with a call: the language to offer and the id of the
/// source that suggested it.
/// </summary>
public sealed record TranslateHint(string Lang, string SourceId)
{
    /// <summary>The known source behind SourceId, null when there is none.</summary>
    public PhoneTranslateHintSource? Source => PhoneTranslateHintSources.Of(SourceId);

    /// <summary>Reads the API's hint object, null when it carried no language.</summary>
    public static TranslateHint Parse(JsonElement? o)
    {
        // A missing hint object and one without a language both give null; SourceId may still be
        // null when the language is set.
        if (o is not { } hint) return null;
        var lang = PhoneJson.Str(hint, "lang");
        return string.IsNullOrEmpty(lang) ? null : new TranslateHint(lang, PhoneJson.Str(hint, "source"));
    }
}
