// Game stand-in: loaded sounds; nothing is heard, a sound only keeps whether it plays.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumSoundType { Sound, Music, Ambient, Weather, SoundGlitchunaffected, AmbientGlitchunaffected, MusicGlitchunaffected }

    public class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public bool RelativePosition;
        public bool ShouldLoop;
        public bool DisposeOnFinish = true;
        public float Pitch = 1, Volume = 1, Range = 32, ReferenceDistance = 3;
        public EnumSoundType SoundType;
        public SoundParams() { }
        public SoundParams(AssetLocation location) { Location = location; }
    }

    public interface ILoadedSound : IDisposable
    {
        SoundParams Params { get; }
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        void Start();
        void Stop();
        void FadeIn(float seconds, Action<ILoadedSound> onFadedIn);
        void FadeOutAndStop(float seconds);
    }

    public class LoadedSound(SoundParams p) : ILoadedSound
    {
        public SoundParams Params => p;
        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }
        public void Start() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
        /// <summary>
        /// Ignores seconds and calls onFadedIn at once, unlike the game, which raises the volume
        /// over that time before calling back.
        /// </summary>
        public void FadeIn(float seconds, Action<ILoadedSound> onFadedIn) { IsPlaying = true; onFadedIn?.Invoke(this); }
        public void FadeOutAndStop(float seconds) => IsPlaying = false;
        public void Dispose() { IsPlaying = false; IsDisposed = true; }
    }
}
