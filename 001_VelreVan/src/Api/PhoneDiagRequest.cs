namespace VelreVan.Api {

    /// <summary>What a diagnostics request asks its phone for.</summary>
    public sealed record PhoneDiagRequest(
        string Id,
        long? AtMs = null,
        long? ExpiresAtMs = null,
        string Kind = PhoneDiagRequest.KindChecks) {
        /// <summary>
        /// Kind defaults to KindChecks; the string values are compared as given.
        /// </summary>
        public const string KindChecks = "checks";
        public const string KindLog = "log";
        /// A request whose <c>ExpiresAtMs</c> is not in the future has expired.
        public bool Expired(long nowMs) => ExpiresAtMs is { } e && nowMs >= e;
    }
}
