namespace VelreVan.Calllog
{
    /// <summary>Zeitangaben, die sich aus dem <c>callId</c> eines Anrufs lesen lassen.</summary>
    public static class PbxCallTime
    {
        /// <summary>Erlaubte Abweichung des Zeitstempels im <c>callId</c> von der Anrufzeit.</summary>
        public const long SlackMs = 60_000;

        /// <summary>
        /// Der Zeitstempel (Sekunden, zehnstellig) im Vordersatz des <c>callId</c>, in
        /// Millisekunden; <c>null</c>, wenn er fehlt oder außerhalb des Bereichs liegt.
        /// </summary>
        public static long? OfCallId(string? callId) =>
            long.TryParse(callId?.Split('.')[0], out var when)
            && when is >= 1_000_000_000 and <= 9_999_999_999
                ? when * 1000
                : null;
    }
}
