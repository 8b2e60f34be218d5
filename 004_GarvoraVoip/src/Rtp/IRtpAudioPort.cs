/*
 * Audio port started with capture and playout callbacks on 16-bit sample arrays; it reports errors
 * through OnError.
 */
namespace Garvora.Voip.Rtp;

public interface IRtpAudioPort
{
    Action<string>? OnError { get; set; }
    int SampleRate { get; }

    void Start(Action<short[]> capture, Action<short[]> playout);
    void Stop();
}
