/*
 * Declares call actions on the console: transcript, coach attach, coach detach.
 */
namespace VelreVan.Board;

public enum ConsoleCallActionKind
{
    Transcript,
    CoachAttach,
    CoachDetach,
}
