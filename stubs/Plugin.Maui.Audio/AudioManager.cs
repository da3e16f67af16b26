// Stand-in for Plugin.Maui.Audio's audio manager and player: there is no sound device here, so a
// player plays nothing and only keeps its settings and whether it is playing.
namespace Plugin.Maui.Audio;

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public interface IAudioPlayer : IDisposable
{
    bool Loop { get; set; }
    double Volume { get; set; }
    bool IsPlaying { get; }
    void Play();
    void Stop();
}

public class AudioManager : IAudioManager
{
    public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);
}

sealed class AudioPlayer(Stream audioStream) : IAudioPlayer
{
    public bool Loop { get; set; }
    public double Volume { get; set; } = 1;
    public bool IsPlaying { get; private set; }

    public void Play() => IsPlaying = true;

    public void Stop() => IsPlaying = false;

    public void Dispose()
    {
        IsPlaying = false;
        audioStream.Dispose();
    }
}
