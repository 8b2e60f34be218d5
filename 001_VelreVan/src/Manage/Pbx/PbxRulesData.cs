using System.Collections.Generic;

namespace VelreVan.Manage.Pbx
{
    // Typed view of the PBX rule settings. A slice that failed to load is a null field
    // paired with its *Failed flag.
    public sealed record PbxRulesData(
        PbxTranslateInfo Translate = null,
        bool TranslateFailed = false,
        PbxRecordingPolicy Recording = null,
        PbxRecordButtonInfo RecordButton = null,
        bool RecordButtonFailed = false,
        PbxPresencePolicy Presence = null,
        bool PresenceFailed = false,
        PbxAaWatch AaWatch = null,
        PbxConnectionRules Connection = null,
        PbxSecurity Security = null,
        IReadOnlyList<PbxRuleOperator> Operators = null,
        bool CanonFailed = false,
        IReadOnlyList<PbxPerson> People = null,
        long? Rev = null);
}
