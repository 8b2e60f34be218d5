/*
 * Echo probe media steps: arm with a spec, start, read live values, finish with a capture, or
 * cancel.
 */
using System.Threading.Channels;

namespace Garvora.Voip;

public interface IEchoProbeMedia {
    Task<bool> EchoArmAsync(EchoProbeSpec spec);
    Task<EchoProbeLive> EchoLiveAsync();
    Task EchoStartAsync();
    Task<EchoProbeCapture> EchoFinishAsync();
    void EchoCancel();
}
