/*
 * Why a consult call is made: transfer, park or adding a participant.
 */
namespace VelreVan.Calls;

public enum ConsultPurpose
{
    Transfer,
    Park,
    AddParticipant,
}
