using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Manage.Pbx
{
    /// <summary>Wohin der Diagnose-Button springt: Ziel öffnen, Server, Browser mit Pfad, Warum-Schlüssel.</summary>
    public abstract record PbxDiagGo
    {
        public sealed record Open(PbxOpen To) : PbxDiagGo;
        /// <summary>
        /// Carries no data, so any two Server targets compare equal under record value equality.
        /// </summary>
        public sealed record Server : PbxDiagGo;
        /// <summary>
        /// Two Browser targets are equal exactly when their Path strings are equal.
        /// </summary>
        public sealed record Browser(string Path) : PbxDiagGo;

        /// <summary>
        /// Holds a lookup key, not display text, so the why target is named by key.
        /// </summary>
        public sealed record Why(string Key) : PbxDiagGo;
    }

    /// <summary>Zeile der Therapie-Kette je Urteil.</summary>
    public sealed record PbxChainRow(string Id, string LinkKey, PbxLevel Level, string TextKey, IReadOnlyDictionary<string, string> Params, string? Detail, PbxDiagFix? Fix, bool First = false)
    {
        /// <summary>Anzeige: bei TextKey «light» der Parameter «text»; sonst Nachschlagung über <paramref name="t"/>.</summary>
        public string Text(PbxText t) => TextKey == "light" ? Params.GetValueOrDefault("text") ?? "" : t(TextKey, Params.Select(kv => (kv.Key, (object)kv.Value)).ToArray());
    }

    /// <summary>Einzelner Selbsttest-Punkt.</summary>
    public sealed record PbxStCheck(string Id, string Status, string? Code, string? Detail);

    /// <summary>selftest.run-Ergebnis: Zeitpunkt, Urteil und Punkte.</summary>
    public sealed record PbxStOutcome(string? At, string Verdict, IReadOnlyList<PbxStCheck> Checks);
}
