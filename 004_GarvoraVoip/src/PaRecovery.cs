/*
 * Chooses the next step for an unanswered request. Deadline waits, resends or looks the operation
 * up once time runs out. OpGet turns the lookup result into done, indeterminate, resend or give
 * up, judging the age from the id.
 */
namespace Garvora.Voip;

/// <summary>Pure recovery decisions for unanswered requests.</summary>
public static class PaRecovery
{
    public static Step Deadline(string op, bool mutating, string id, long sentAtMs, long atMs)
    {
        // A mutating request sent at 1000 still waits at 5999. At 6000 it asks for OpGet on its id
        // rather than resending.
        long wait = mutating ? 5000 : 3000;
        if (atMs - sentAtMs < wait) return new Step.Wait();
        return mutating ? new Step.OpGet(id) : new Step.Resend();
    }

    public static Step OpGet(string op, string id, long atMs, bool found, string? state, string? code)
    {
        if (found)
            return state == "indeterminate" ? new Step.Indeterminate() : new Step.Done(state ?? "applied");
        if (code == "expired_id") return new Step.GiveUp("expired_id");

        // Age is measured from the time PaWire reads out of the id, not from sentAtMs.
        long age = atMs - PaWire.Uuidv7TimeMs(id);
        if (PaWire.Live.Contains(op))
        {
            if (age > 10000) return new Step.GiveUp("deadline_expired");
            return new Step.Resend();
        }
        if (age >= 60000) return new Step.GiveUp("expired_id");
        return new Step.Resend();
    }

    public abstract record Step
    {
        public sealed record Wait : Step;
        public sealed record Resend : Step;
        public sealed record OpGet(string Id) : Step;
        public sealed record Done(string State) : Step;
        public sealed record Indeterminate : Step;
        public sealed record GiveUp(string Code) : Step;
    }
}
