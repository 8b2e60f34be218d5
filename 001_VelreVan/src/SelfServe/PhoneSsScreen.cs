/*
 * Defines a fixed set of self-serve screens as records and looks them up by id through one shared
 * list.
 */
namespace VelreVan.SelfServe;

/// <summary>
/// Identifizierter Selfserve-Screen: id · Surface (nativer Screen, eingebettete
/// Fläche, Systembrowser) · Kopftitel-Key.
/// </summary>
public sealed record PhoneSsScreen(string Id, string Surface, string LabelKey)
{
    public static readonly PhoneSsScreen Start = new("start", "native", "ssStartTitle");
    public static readonly PhoneSsScreen Signup = new("signup", "native", "ssCompanyTitle");
    public static readonly PhoneSsScreen Home = new("home", "native", "tabHome");
    public static readonly PhoneSsScreen Order = new("order", "native", "ssOfferTitle");
    /// <summary>
    /// Checkout is the only screen opened in the system browser, and Manage the only embedded web
    /// one; all others are native.
    /// </summary>
    public static readonly PhoneSsScreen Checkout = new("checkout", "systemBrowser", "ssTopUpTitle");
    public static readonly PhoneSsScreen Manage = new("manage", "embeddedWeb", "ssManageTitle");
    public static readonly PhoneSsScreen Wall = new("wall", "native", "brdWallTitle");
    public static readonly PhoneSsScreen Console = new("console", "native", "brdConsoleTitle");
    public static readonly PhoneSsScreen Account = new("account", "native", "ssAccountTitle");

    /// <summary>
    /// Static fields initialize in declaration order, so this list must stay below the screen
    /// fields or it would hold nulls.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsScreen> All =
        [Start, Signup, Home, Order, Checkout, Manage, Wall, Console, Account];

    /// <summary>
    /// Matches ids case-sensitively and returns the first hit in All, or null for an unknown id
    /// such as "Home".
    /// </summary>
    public static PhoneSsScreen? Of(string id) => All.FirstOrDefault(s => s.Id == id);
}
