using VelreVan.UiModel;

namespace VelreVan.Check;

/// <summary>
/// The Permissions step body — the setup-surface step. Split from the main file so the partial keeps
/// one screenful of navigation; this file is a continuation, not a different responsibility.
/// </summary>
public sealed partial class PhoneCheckRunner
{
    /// <summary>At least one usable microphone is Ok; none means access is denied.</summary>
    private async Task<CheckResult> PermissionsStepAsync()
    {
        var mics = await probes.Microphones().ConfigureAwait(false);
        // A count of zero is treated as denied access, even when no microphone is attached at all.
        return mics > 0
            ? CheckResult.Ok(PhoneCheckStep.Permissions, $"mic: {mics}")
            : new CheckResult(PhoneCheckStep.Permissions, CheckStatus.Fail, "mic: 0", ["mic_denied"]);
    }
}
