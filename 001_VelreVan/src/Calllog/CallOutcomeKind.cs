/*
 * Lists the call outcome categories used by the call log.
 */
namespace VelreVan.Calllog;

public enum CallOutcomeKind
{
    Special,
    YouAnswered,
    Colleague,
    PhoneOffline,
    CallerHungUp,
    BusyNotOffered,
    NotReached,
    Status,
}
