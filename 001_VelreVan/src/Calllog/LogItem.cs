using VelreVan.Api;

namespace VelreVan.Calllog;

// Позиция журнала: запись АТС либо интент этого телефона до её появления.
// AtMs — дата позиции, по ней идёт сортировка при слиянии.
public abstract record LogItem
{
    public abstract long AtMs { get; }
    public abstract string Key { get; }

    public sealed record Server(PhonePbxLogEntry Entry) : LogItem
    {
        /// <summary>
        /// A server entry with no start time sorts as 0, so it lands after every dated item in the
        /// newest-first merge.
        /// </summary>
        public override long AtMs => Entry.StartedAtMs ?? 0;
        public override string Key => Entry.CallId;
    }

    public sealed record Local(LocalCall Call) : LogItem
    {
        public const string Prefix = "local-";
        public override long AtMs => Call.StartedAtMs;
        /// <summary>
        /// The prefix keeps a local key from colliding with a server CallId that happens to equal
        /// the local Id.
        /// </summary>
        public override string Key => Prefix + Call.Id;
    }
}
