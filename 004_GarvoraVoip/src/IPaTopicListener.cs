using System.Text.Json.Nodes;

namespace Garvora.Voip;

// EVENT FANOUT (app-ws.md A.5): the registrar-twin topic wire is a
// SNAPSHOT-AND-SUBSCRIBE protocol - frames are gap-detected by `seq` and the
// subscriber's store must be repaired with a resnapshot on a seq jump. The
// REST snapshot is the recovery; this seam carries the frames. Callbacks ARRIVE
// ON THE PA DEMUXER ("app" lane — its only consumer rides B-u) and are
// Post()ed to the caller's owner loop, same contract as the rest of this
// module.
//
// FOLD OWNERSHIP (production wiring, app/Services/Topics). The application
// that consumes this module owns ONE Topics store, fed by TWO producers
// that MUST stay on the same routing contract:
//   - SIP/transaction events (source "sip/transaction",
//     app-ws.md A.3) — fed by the caller's PA NOTIFY/Watch event body,
//   - registrar-twin frames (source "pa", this seam) — from
//     PaClient.Watch ONLY.
// Until a PaClient exists no "pa" frame ever reaches the store.
public interface IPaTopicListener
{
    // Either kind. `snapshot` is the wire's t=snapshot flag: the store must
    // ignore an OLDER `rev` than the app currently shows (stale-rev
    // insurance, app-ws.md A.18) and accept a normal seq resync on `data`.
    void OnFrame(
        string topic,
        string epoch,
        string seq,
        string? rev,
        JsonObject data,
        bool snapshot);

    // Registrar-twin watch connectivity ("state" on open, "error" on drop).
    void OnWatch(string status) { }
}
