namespace VelreVan.Tasks;

/// <summary>
/// Второй визуальный отображатель задачи (верхняя плашка карточки) —
/// <b>независимо</b> от основного статуса.
///
/// <para>Закрытая иерархия записей: варианты без данных доступны как
/// singleton-константы <c>Instance</c> (<c>TaskBadge.Searching.Instance</c>,
/// <c>TaskBadge.WaitsHours.Instance</c>, <c>TaskBadge.Preparing.Instance</c>,
/// <c>TaskBadge.PreparingAfterCall.Instance</c>, <c>TaskBadge.NeedsManual.Instance</c>);
/// варианты с данными — <c>TaskBadge.Calling(name,me)</c>, <c>TaskBadge.Taken(name,me)</c>,
/// <c>TaskBadge.NotBefore(AtMs)</c>.</para>
/// </summary>
public abstract record TaskBadge
{
    /// <summary>Идёт звонок: <see cref="Name"/> — имя, <see cref="Me"/> — звонит сам оператор.</summary>
    public sealed record Calling(string Name, bool Me) : TaskBadge;

    /// <summary>Задача взята: <see cref="Name"/> — кем, <see cref="Me"/> — взял сам оператор.</summary>
    public sealed record Taken(string Name, bool Me) : TaskBadge;

    /// <summary>Поиск номера; singleton-константа <see cref="Instance"/>.</summary>
    public sealed record Searching : TaskBadge
    {
        /// <summary>
        /// Records compare by value, so any new Searching() equals Instance; the public constructor
        /// still allows other objects, so compare with == or a type pattern, never by reference.
        /// </summary>
        public static readonly Searching Instance = new();
    }

    /// <summary>Ожидание часов работы; singleton-константа <see cref="Instance"/>.</summary>
    public sealed record WaitsHours : TaskBadge
    {
        /// <summary>
        /// Shared instance saves an allocation for a badge that carries no data; equality with
        /// other WaitsHours objects holds regardless.
        /// </summary>
        public static readonly WaitsHours Instance = new();
    }

    /// <summary>Задача подготавливается; singleton-константа <see cref="Instance"/>.</summary>
    public sealed record Preparing : TaskBadge
    {
        /// <summary>
        /// Same pattern as Searching: one shared object, with value equality covering any other
        /// instance.
        /// </summary>
        public static readonly Preparing Instance = new();
    }

    /// <summary>Подготовка после звонка; singleton-константа <see cref="Instance"/>.</summary>
    public sealed record PreparingAfterCall : TaskBadge
    {
        /// <summary>
        /// Kept as its own type, distinct from Preparing, so a type pattern can tell the two apart.
        /// </summary>
        public static readonly PreparingAfterCall Instance = new();
    }

    /// <summary>Требуется ручная обработка; singleton-константа <see cref="Instance"/>.</summary>
    public sealed record NeedsManual : TaskBadge
    {
        /// <summary>
        /// Same shared-instance pattern as the other badges without data.
        /// </summary>
        public static readonly NeedsManual Instance = new();
    }

    /// <summary>Не раньше момента <see cref="AtMs"/> (в миллисекундах).</summary>
    public sealed record NotBefore(long AtMs) : TaskBadge;
}
