/*
 * Three consent states; an unset value reads as Granted, the zero member.
 */
namespace VelreVan.Discovery;

public enum CloudConsent
{
    Granted,

    Denied,

    Unknown,
}
