/*
 * Holds an immutable snapshot of an account's self-serve state, built from loose inputs by Of, and
 * WithFlag returns changed copies instead of mutating it.
 */
namespace VelreVan.SelfServe;

public sealed record PhoneSsContext(
    PhoneSsAccountKind Kind,
    IReadOnlySet<PhoneSsCapability> Capabilities,
    PhoneSsCommerceMode Commerce,
    IReadOnlySet<PhoneSsCommerceRoute> Routes,
    IReadOnlySet<PhoneSsFlag> Flags,
    PhoneSsPbxState? Pbx)
{
    /// <summary>
    /// Null sequences become empty sets and duplicates collapse. Of(kind) alone gives empty
    /// capabilities, routes and flags, commerce None and no PBX state.
    /// </summary>
    public static PhoneSsContext Of(
        PhoneSsAccountKind kind,
        IEnumerable<PhoneSsCapability>? caps = null,
        PhoneSsCommerceMode? commerce = null,
        IEnumerable<PhoneSsCommerceRoute>? routes = null,
        IEnumerable<PhoneSsFlag>? flags = null,
        PhoneSsPbxState? pbx = null) => new(
            kind,
            (caps ?? []).ToHashSet(),
            commerce ?? PhoneSsCommerceMode.None,
            (routes ?? []).ToHashSet(),
            (flags ?? []).ToHashSet(),
            pbx);

    public bool Has(PhoneSsCapability c) => Capabilities.Contains(c);

    public PhoneSsContext WithFlag(PhoneSsFlag flag, bool on)
    {
        // Copies the flag set so the original context stays unchanged. The with expression shares
        // the other sets with the copy.
        HashSet<PhoneSsFlag> next = Flags.ToHashSet();
        if (on)
        {
            next.Add(flag);
        }
        else
        {
            next.Remove(flag);
        }
        return this with { Flags = next };
    }
}
