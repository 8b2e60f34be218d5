using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;


using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>
/// Darstellungszustand eines Übersetzen-Eintrags: ausgeblendet, angeschaltet oder mit erklärendem Label.
/// </summary>
public abstract record TranslateEntry
{
    /// <summary>
    /// These shared instances compare by value, so Hidden also equals any new HiddenEntry.
    /// </summary>
    public static readonly TranslateEntry Hidden = new HiddenEntry();
    public static readonly TranslateEntry Enabled = new EnabledEntry();

    public sealed record HiddenEntry : TranslateEntry;
    public sealed record EnabledEntry : TranslateEntry;
    public sealed record Explained(string LabelKey) : TranslateEntry;
}

/// <summary>
/// Die Sprachwahl-Ansicht: die zuletzt genutzten Sprachen und alle Sprachen.
/// </summary>
public sealed record LanguagePick(
    System.Collections.Generic.IReadOnlyList<CallTranslateLanguages.Language> Recent,
    System.Collections.Generic.IReadOnlyList<CallTranslateLanguages.Language> All);

/// <summary>
/// Der Zustand einer Übersetzen-Taste.
/// </summary>
/// <param name="Kind">die Art der Taste,</param>
/// <param name="Enabled">ob die Taste angeschaltet ist,</param>
/// <param name="TurnOn">ob ein Tipp einschaltet statt ausschaltet.</param>
public sealed record TranslateButtonUi(
    PhoneTranslateButton Kind,
    bool Enabled,
    bool TurnOn);

/// <summary>
/// Ein Übersetzungsangebot des Gastes.
/// </summary>
/// <param name="Id">die Id des Angebots,</param>
/// <param name="Kind"><see cref="Switch"/> oder <see cref="SameKind"/>,</param>
/// <param name="Lang">die angebotene Sprache,</param>
/// <param name="From">die Ausgangssprache (null, wenn unbekannt),</param>
/// <param name="Collapsed">ob das Angebot eingeklappt angezeigt wird,</param>
/// <param name="SeenAtMs">der Empfangszeitpunkt in Millisekunden (null, wenn nicht gesetzt).</param>
public sealed record TranslateOffer(
    string Id,
    string Kind,
    string Lang,
    string? From = null,
    bool Collapsed = false,
    long? SeenAtMs = null)
{
    public const string Switch = "switch";
    public const string SameKind = "same";

    /// <summary>Nach dieser Zeit in Millisekunden wird das Angebot eingeklappt.</summary>
    public const long CollapseMs = 30_000;

    public bool Same => Kind == SameKind;

    /// <summary>Liest ein Angebot aus einem JSON-Objekt; null bei fehlender Id, Art oder Sprache.</summary>
    public static TranslateOffer? Parse(JsonElement? o)
    {
        // A null element or a non-object value gives null instead of throwing.
        if (o is not JsonElement obj || obj.ValueKind != JsonValueKind.Object)
            return null;

        var id = PhoneJson.Str(obj, "id")?.Trim();
        var kind = PhoneJson.Str(obj, "kind");
        var lang = PhoneJson.Str(obj, "lang")?.Trim();
        // The kind must match "switch" or "same" exactly, since it is not trimmed. An id or lang
        // that is blank after trimming counts as missing.
        if (string.IsNullOrEmpty(id) || kind is not (Switch or SameKind) || string.IsNullOrEmpty(lang))
            return null;

        // A from value that is blank after trimming becomes null, meaning unknown.
        var from = PhoneJson.Str(obj, "from")?.Trim();
        // SeenAtMs is never read from JSON, so a parsed offer always starts with it null.
        return new TranslateOffer(id, kind, lang,
            string.IsNullOrEmpty(from) ? null : from,
            PhoneJson.Bool(obj, "collapsed") ?? false);
    }
}

/// <summary>
/// Eine Warnung zur Übersetzung, etwa das nahende Ende der maximalen Dauer.
/// </summary>
/// <param name="Kind">die Art der Warnung,</param>
/// <param name="InSec">die verbleibenden Sekunden.</param>
public sealed record TranslateWarn(string Kind, int InSec)
{
    public const string MaxDuration = "max_duration";

    /// <summary>Liest eine Warnung aus einem JSON-Objekt; null bei fehlender Art oder ungültiger Zeit.</summary>
    public static TranslateWarn? Parse(JsonElement? o)
    {
        if (o is not JsonElement obj || obj.ValueKind != JsonValueKind.Object)
            return null;

        // Any non-empty kind is accepted, not only MaxDuration.
        var kind = PhoneJson.Str(obj, "kind");
        if (string.IsNullOrEmpty(kind))
            return null;

        // A missing or non-numeric value, NaN, infinity or a negative number rejects the warning.
        // Zero is accepted.
        if (PhoneJson.Double(obj, "inSec") is not double inSec || !double.IsFinite(inSec) || inSec < 0d)
            return null;

        // The cast drops any fraction, so an inSec of 2.9 gives 2.
        return new TranslateWarn(kind, (int)inSec);
    }
}

/// <summary>
/// Die Textschlüssel der Angebotsfrage samt Sprachen.
/// </summary>
/// <param name="QuestionKey">der Schlüssel der Frage,</param>
/// <param name="YesKey">der Schlüssel der Zusage,</param>
/// <param name="NoKey">der Schlüssel der Absage,</param>
/// <param name="ContinuesKey">der Schlüssel des Hinweises, dass weiter übersetzt wird,</param>
/// <param name="Lang">die angebotene Sprache,</param>
/// <param name="From">die Ausgangssprache (null, wenn unbekannt).</param>
public sealed record TranslateOfferTexts(
    string QuestionKey,
    string YesKey,
    string NoKey,
    string ContinuesKey,
    string Lang,
    string? From);
