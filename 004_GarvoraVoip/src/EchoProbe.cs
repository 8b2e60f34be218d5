namespace Garvora.Voip;

/// <summary>Shape of the outbound probe: how many chirp bursts, their
/// period and chirp length, the lead-in and tail around the bursts, and the
/// chirp amplitude.</summary>
public sealed record EchoProbeSpec(
    int Bursts,
    int PeriodMs,
    int ChirpMs,
    int LeadMs,
    int TailMs,
    double Amplitude);

/// <summary>Live probe state: whether received audio is flowing, whether
/// the chirp was heard, how long the received stream has been quiet, and
/// whether the outbound signal has finished.</summary>
public sealed record EchoProbeLive(
    bool RxFlowing,
    bool Heard,
    long QuietMs,
    bool SignalDone);

/// <summary>A finished probe capture: the received mono audio
/// (<see cref="Rec"/>) at <see cref="SampleRate"/> with its frame
/// <see cref="Step"/>, the expected burst positions, and the verdicts.</summary>
public sealed record EchoProbeCapture(
    int SampleRate,
    int Step,
    float[] Rec,
    IReadOnlyList<double> BurstFrames,
    bool Heard,
    bool RxFlowing);
