// Stand-in for Unity's UnityEngine.ParticleSystem: the main module's play-on-awake setting and
// Play. No particles are moved or drawn.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        // main module
        bool _playOnAwake = true;

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
        }

        public MainModule main => new MainModule(this);

        public void Play(bool withChildren = true)
        {
        }
    }
}
