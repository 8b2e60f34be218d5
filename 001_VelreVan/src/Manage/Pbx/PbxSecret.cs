using System;
using System.Text.Json;

namespace VelreVan.Manage.Pbx
{
    // Typed holder for a secret value — the underlying char[] lives on the heap so Wipe() can
    // actually zero it (Dispose wipes too); ToString returns the mask.
    // Reveal() is the single deliberate reveal point.
    public sealed class PbxSecret : IDisposable
    {
        // Mutable + lock-guarded so Wipe() can zero the underlying buffer, not just drop the
        // reference.
        private char[] _buf;
        private readonly object _gate = new object();

        public PbxSecret(ReadOnlySpan<char> value) => _buf = value.ToArray();

        public int Length { get { lock (_gate) return _buf.Length; } }
        /// <summary>
        /// An empty starting value also reads as wiped.
        /// </summary>
        public bool IsWiped { get { lock (_gate) return _buf.Length == 0; } }

        // Zero every character in place, then drop the buffer. Safe to call repeatedly.
        public void Wipe()
        {
            lock (_gate)
            {
                // Zeroing before swapping in the empty array leaves no characters in the old
                // buffer once it is dropped.
                Array.Clear(_buf, 0, _buf.Length);
                _buf = Array.Empty<char>();
            }
        }

        public void Dispose() => Wipe();

        internal void WriteTo(Utf8JsonWriter w, string name)
        {
            lock (_gate) w.WriteString(name, _buf.AsSpan()); // a chars-to-UTF8 copy; no string held
        }

        /// <summary>
        /// This copies into a new immutable string that Wipe cannot reach; after Wipe it returns an
        /// empty string.
        /// </summary>
        public string Reveal() { lock (_gate) return new string(_buf); }
        public override string ToString() => PbxManageRedactor.Mask;
    }
}
