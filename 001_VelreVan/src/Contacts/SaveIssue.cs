/*
 * A closed set of save outcomes; the private constructor keeps every case nested here.
 */
namespace VelreVan.Contacts;

public abstract record SaveIssue
{
    private SaveIssue() { }

    public sealed record AlreadyInBase(SaveTarget Target) : SaveIssue;
    public sealed record NotInBase : SaveIssue;
    public sealed record QuickClientsOff : SaveIssue;
    public sealed record NoAccess : SaveIssue;
    public sealed record NotSaved : SaveIssue;
}
