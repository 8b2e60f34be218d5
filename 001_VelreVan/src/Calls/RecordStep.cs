/*
 * Pairs a recording session's next state with an optional event to show the user, and maps each
 * event kind to a display string key.
 */
using VelreVan.Api;

namespace VelreVan.Calls
{
    /// <summary>Шаг записи: новое состояние сессии и, возможно, событие для показа.</summary>
    public sealed record RecordStep(RecordSession Session, RecordEvent? Event = null);

    /// <summary>Событие записи для показа пользователю.</summary>
    public sealed record RecordEvent(string Kind, string? Why = null)
    {
        /// <summary>
        /// Shared instances for the fixed kinds; as a record, any new event with the same kind and
        /// no reason compares equal to them.
        /// </summary>
        public static readonly RecordEvent Declined = new("declined");
        public static readonly RecordEvent Stopped = new("stopped");
        public static readonly RecordEvent StopFailed = new("stopFailed");
        public static readonly RecordEvent AlreadyRecorded = new("alreadyRecorded");
        public static readonly RecordEvent NotAllowed = new("notAllowed");
        public static RecordEvent Failed(string why) => new("failed", why);

        /// <summary>
        /// Every kind not listed, including "failed", takes the last arm:
        /// Failed("notice_audio_missing") gives "RecordNoticeAudioMissing", and any other reason
        /// gives "RecordFailed".
        /// </summary>
        public string Key => Kind switch
        {
            "declined" => "RecordDeclined",
            "stopped" => "RecordStopped",
            "stopFailed" => "RecordStopFailed",
            "alreadyRecorded" => "RecordAlreadyAuto",
            "notAllowed" => "RecordNotAllowed",
            _ => Why == "notice_audio_missing" ? "RecordNoticeAudioMissing" : "RecordFailed",
        };
    }
}
