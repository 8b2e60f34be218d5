namespace VelreVan.I18n;

/// <summary>
/// Which bundled flag image stands for a language tag. No flag images ship with the program, so
/// no tag has a file and every language shows LanguageFlag's blank placeholder of the same size.
/// </summary>
public static class LanguageFlags
{
    public static string? ImageFile(string? languageTag) => null;
}
