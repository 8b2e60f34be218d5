namespace VelreVan.Discovery;

/// <summary>
///     Discriminated union for how a discovered account is turned into an Auth session.
/// </summary>
/// <remarks>
///     A provider is addressed by <b>name</b>. Email + password is the sole case that carries a login and a secret,
///     and the only one that can be wiped.
/// </remarks>
public abstract record DiscoveryCredential
{
    /// <summary>Email + password. The only variant that carries a secret and can be wiped.</summary>
    public sealed record Password : DiscoveryCredential
    {
        private readonly char[] _secret;
        /// <summary>
        /// Volatile so Reveal on another thread sees a Wipe.
        /// </summary>
        private volatile bool   _wiped;

        public Password(string email, ReadOnlySpan<char> password)
        {
            Email   = email;
            // Copies into an owned array so Wipe clears this copy, never the caller's buffer.
            _secret = password.ToArray();
        }

        public string Email { get; }

        /// <summary>
        ///     A string copy of the password. Null once wiped.
        /// </summary>
        public string Reveal()
        {
            // Each call returns a new string that Wipe cannot clear afterwards.
            return _wiped ? null : new string(_secret);
        }

        public void Wipe()
        {
            global::System.Array.Clear(_secret);
            _wiped = true;
        }

        public override string ToString()
        {
            // Masks both fields so logging never prints the email or secret.
            return "Password(email=***, password=***)";
        }
    }

    /// <summary>A named OAuth/token provider — resolved by name, the caller never holds a secret for it.</summary>
    public sealed record Provider(string Name) : DiscoveryCredential;

    /// <summary>Nothing supplied.</summary>
    public sealed record None : DiscoveryCredential;
}
