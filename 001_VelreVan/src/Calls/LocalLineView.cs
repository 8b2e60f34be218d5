/*
 * Pairs a local line with its status and an optional code and reason from the last attempt, then
 * maps that status to a localization label key for display.
 */
using Garvora.Voip.Local;

namespace VelreVan.Calls;

/// <summary>Как строка личной зоны представлена человеку: ключ подписи для
/// локализации и код последней попытки.</summary>
public sealed record LocalLineView(
    LocalLine Line, LocalLineStatus Status, int? Code = null, string? Reason = null)
{
    public string Id => Line.Id;
    public bool Registered => Status == LocalLineStatus.Registered;

    /// <summary>
    /// Any status not listed here falls back to "SaLineRegistering".
    /// </summary>
    public string LabelKey => Status switch
    {
        LocalLineStatus.Disabled => "SaLineDisabled",
        LocalLineStatus.NeedPassword => "SaLineNeedPassword",
        LocalLineStatus.NoRegister => "SaLineNoRegister",
        LocalLineStatus.Registered => "SaLineRegistered",
        LocalLineStatus.Failed => "SaLineFailed",
        LocalLineStatus.AuthFailed => "SaLineAuthFailed",
        _ => "SaLineRegistering",
    };
}
