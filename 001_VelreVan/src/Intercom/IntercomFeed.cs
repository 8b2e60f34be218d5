using System.Collections.Generic;

namespace VelreVan.Intercom
{
    // the conversation as both sides of the exchange: what each party said and how it was
    // rendered. a segment is one utterance; further text for the same "seg" is joined onto
    // its line instead of starting a new one, and only the newest 60 lines are kept.
    public sealed class IntercomFeed
    {
        public const int Max = 60;
        private readonly List<IntercomLine> _lines = new List<IntercomLine>();

        public IReadOnlyList<IntercomLine> Lines { get { return _lines; } }

        public void Add(bool mine, bool translated, int seg, string text, string lang)
        {
            // empty text is dropped, so it never creates a line; a null text would throw here.
            if (text.Length == 0)
            {
                return;
            }
            // the newest line with the same side and segment gets the text, so seg 3 from each
            // party stays on its own line.
            int at = _lines.FindLastIndex(l => l.Mine == mine && l.Seg == seg);
            if (at < 0)
            {
                _lines.Add(translated
                    ? new IntercomLine(mine, seg, "", text, lang)
                    : new IntercomLine(mine, seg, text, "", lang));
                // the oldest line drops once a 61st is added, so the feed holds at most Max lines.
                if (_lines.Count > Max)
                {
                    _lines.RemoveAt(0);
                }
                return;
            }
            IntercomLine l = _lines[at];
            // a translated part keeps the earlier language when lang is null; source text never
            // changes Lang.
            _lines[at] = translated
                ? l with { Translated = Join(l.Translated, text), Lang = lang ?? l.Lang }
                : l with { Source = Join(l.Source, text) };
        }

        public void Clear()
        {
            _lines.Clear();
        }

        private static string Join(string a, string b)
        {
            // leading spaces are trimmed only on a line's first text, e.g. "" + " hi" gives "hi",
            // then "hi" + " there" gives "hi there".
            return a.Length == 0 ? b.TrimStart() : a + b;
        }
    }
}
