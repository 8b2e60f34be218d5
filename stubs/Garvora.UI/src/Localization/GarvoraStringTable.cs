// Stand-in for the maker's localization kit (Garvora.UI.Localization): a string table reads its
// texts from the embedded resources of the assembly that owns it (ResourceManager, base name as
// given). Where the project ships no entry for a key, the key itself is returned.
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

namespace Garvora.UI.Localization;

public sealed class GarvoraStringTable
{
    private readonly ResourceManager _resources;
    private bool _missing;

    public GarvoraStringTable(Assembly assembly, string baseName, string name)
    {
        Assembly = assembly;
        BaseName = baseName;
        Name = name;
        _resources = new ResourceManager(baseName, assembly);
    }

    public Assembly Assembly { get; }
    public string BaseName { get; }
    public string Name { get; }

    /// <summary>The text for the key in the current interface language.</summary>
    public string Get(string key) => Lookup(key, GarvoraLanguage.Culture) ?? key;

    /// <summary>The text for the key in the given language (the current one when null).</summary>
    public string Get(string key, string? language) =>
        Lookup(key, language is { Length: > 0 } ? GarvoraLanguage.CultureOf(language) : GarvoraLanguage.Culture) ?? key;

    /// <summary>Whether the table has its own entry for the key in exactly this language, without
    /// falling back to another one.</summary>
    public bool HasOwn(string key, string language)
    {
        if (_missing) return false;
        try
        {
            var culture = GarvoraLanguage.CultureOf(language);
            if (_resources.GetResourceSet(culture, true, false)?.GetString(key) != null) return true;
            // The neutral resources are the table's own texts in its neutral language.
            return string.Equals(NeutralLanguage, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)
                && _resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)?.GetString(key) != null;
        }
        catch (MissingManifestResourceException)
        {
            _missing = true;
            return false;
        }
    }

    /// <summary>The text for the key with each {name} replaced by its value, shown in the current culture.</summary>
    public string Format(string key, params (string Name, object? Value)[] values)
    {
        var text = Get(key);
        var culture = GarvoraLanguage.Culture;
        var sb = new StringBuilder(text);
        foreach (var (name, value) in values)
            sb.Replace("{" + name + "}", value is IFormattable f ? f.ToString(null, culture) : value?.ToString() ?? "");
        return sb.ToString();
    }

    /// <summary>The text for the key as a composite format ({0}, {1}...) of the arguments.</summary>
    public string FormatPositional(string key, params object?[] args)
    {
        var text = Get(key);
        try { return string.Format(GarvoraLanguage.Culture, text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>The languages this table has texts for: its neutral language (the one its keys
    /// read in when it ships no text) and each language it ships resources for.</summary>
    public IEnumerable<string> Languages()
    {
        yield return NeutralLanguage;
        if (_missing) yield break;
        try { _resources.GetResourceSet(CultureInfo.InvariantCulture, true, false); }
        catch (MissingManifestResourceException) { _missing = true; yield break; }
        foreach (var c in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            if (c.Equals(CultureInfo.InvariantCulture) || c.TwoLetterISOLanguageName == NeutralLanguage) continue;
            ResourceSet? set;
            try { set = _resources.GetResourceSet(c, true, false); }
            catch (MissingManifestResourceException) { continue; }
            if (set != null) yield return c.Name;
        }
    }

    private string NeutralLanguage =>
        Assembly.GetCustomAttribute<NeutralResourcesLanguageAttribute>()?.CultureName is { Length: > 0 } n ? n : "en";

    private string? Lookup(string key, CultureInfo culture)
    {
        if (_missing) return null;
        try { return _resources.GetString(key, culture); }
        catch (MissingManifestResourceException)
        {
            _missing = true;
            return null;
        }
    }
}

/// <summary>The string tables the program registered; the language list is built from them.</summary>
public static class GarvoraStrings
{
    private static readonly List<GarvoraStringTable> _tables = [];

    public static IReadOnlyList<GarvoraStringTable> Tables
    {
        get { lock (_tables) return _tables.ToArray(); }
    }

    public static void Register(GarvoraStringTable table)
    {
        lock (_tables) if (!_tables.Contains(table)) _tables.Add(table);
        GarvoraLanguages.Reset();
    }
}
