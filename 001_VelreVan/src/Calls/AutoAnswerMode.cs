/*
 * Auto-answer has two settings: off, or answer all calls.
 */
namespace VelreVan.Calls;

public enum AutoAnswerMode
{
    Off,
    All,
}
