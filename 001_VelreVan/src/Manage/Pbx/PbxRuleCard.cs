
/*
 * Seven rule cards, numbered 0 (Translate) to 6 (Hours) in listed order.
 */
namespace VelreVan.Manage.Pbx;

public enum PbxRuleCard
{
    Translate,

    Intercom,

    Recording,

    Presence,

    Connection,

    Security,

    Hours,
}
