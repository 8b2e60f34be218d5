/*
 * Decodes toast-notification launches for callback tasks into a task id and a button action, and
 * defines the action strings and the offer buttons. FromLaunch accepts the type "task" or any type
 * beginning "callback.task.". It reads the id from the "task" key, else from "taskId", and returns
 * null when the type doesn't match or the id is blank. Known action strings map to Kind; any other
 * or missing action means Open.
 */
namespace VelreVan.Tasks;

public static class TaskToastActions
{
    public const string Type = "task";
    public const string Take = "take";
    public const string Call = "call";
    public const string NotNow = "notnow";
    public const string Edit = "edit";

    /// <summary>
    /// Buttons are listed in display order. Edit is not offered here but is still recognised by
    /// KindOf.
    /// </summary>
    public static readonly IReadOnlyList<(string Action, string Key)> OfferButtons =
    [
        (Take, "TaskTake"),
        (Call, "TaskCall"),
        (NotNow, "TaskNotNow"),
    ];

    public static Click? FromLaunch(string? type, IReadOnlyDictionary<string, string> data, string? action)
    {
        type ??= "";
        if (type != Type && !type.StartsWith("callback.task.", StringComparison.Ordinal))
            return null;

        // The Type constant also serves as the primary data key for the id.
        var taskId = data.TryGetValue(Type, out var id) ? id
            : data.TryGetValue("taskId", out var id2) ? id2
            : null;
        return string.IsNullOrWhiteSpace(taskId)
            ? null
            : new Click(taskId!.Trim(), string.IsNullOrWhiteSpace(action) ? null : action!.Trim());
    }

    public static Kind KindOf(string? action) => action switch
    {
        Take => Kind.Take,
        Call => Kind.Call,
        NotNow => Kind.NotNow,
        Edit => Kind.Edit,
        _ => Kind.Open,
    };

    public enum Kind { Open, Take, Call, NotNow, Edit }

    public sealed record Click(string TaskId, string? Action)
    {
        /// <summary>
        /// Derived from Action each time it is read.
        /// </summary>
        public Kind Kind => KindOf(Action);
    }
}
