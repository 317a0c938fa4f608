// Stand-in for Unity's UnityEngine.ParticleSystem: the play state on the simulated clock
// (play on awake, loop/duration, pause, stop, with or without child systems), the main and
// emission settings, and a particle count from Emit() and the emission rate within the particle
// lifetime. No particles are moved or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public sealed class ParticleSystem : Component
    {
        enum State { Auto, Playing, Paused, Stopped }

        State _state = State.Auto;
        float _start = float.NaN;   // when it started playing (NaN: not yet)
        float _pausedAge;
        readonly List<float> _bursts = new List<float>(); // birth times of Emit() particles

        // main module
        float _duration = 5f;
        bool _loop = true;
        bool _playOnAwake = true;
        MinMaxCurve _startLifetime = 5f;
        MinMaxCurve _startSpeed = 5f;
        MinMaxCurve _startSize = 1f;
        MinMaxGradient _startColor = new Color(1f, 1f, 1f, 1f);
        MinMaxCurve _gravityModifier = 0f;
        int _maxParticles = 1000;
        // emission module
        bool _emissionEnabled = true;
        MinMaxCurve _rateOverTime = 10f;

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constant = max;
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // The mean value, which is what counts and lifetimes need here.
            internal float Mean => mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * 0.5f : constant;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                color = max;
                colorMin = min;
                colorMax = max;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public float duration { get => _ps._duration; set => _ps._duration = Math.Max(0.05f, value); }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        // Play on awake counts from the first moment the system is looked at while active.
        bool AutoPlaying()
        {
            if (_state != State.Auto || !_playOnAwake || !gameObject.activeInHierarchy) { return false; }
            if (float.IsNaN(_start)) { _start = Time.time; }
            return true;
        }

        float Age => _state == State.Paused ? _pausedAge : Time.time - _start;

        public bool isPlaying
        {
            get
            {
                if (!gameObject.activeInHierarchy) { return false; }
                if (_state != State.Playing && !AutoPlaying()) { return false; }
                // A one-shot system plays until its last particle has lived out its life.
                return _loop || Age < _duration + _startLifetime.Mean;
            }
        }

        public bool isEmitting => isPlaying && (_loop || Age < _duration);
        public bool isPaused => _state == State.Paused;
        public bool isStopped => !isPlaying && !isPaused;
        public float time => isPlaying || isPaused ? (_loop ? Age % _duration : Math.Min(Age, _duration)) : 0f;

        public int particleCount
        {
            get
            {
                float life = Math.Max(0f, _startLifetime.Mean);
                float now = Time.time;
                _bursts.RemoveAll(t => now - t >= life);
                float fromRate = 0f;
                if (isEmitting && _emissionEnabled)
                {
                    fromRate = Math.Max(0f, _rateOverTime.Mean) * Math.Min(Age, life);
                }
                return Math.Min(_maxParticles, _bursts.Count + (int)fromRate);
            }
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) { return new[] { this }; }
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps._state == State.Paused) { ps._start = Time.time - ps._pausedAge; }
                else if (ps._state != State.Playing && !(ps._state == State.Auto && !float.IsNaN(ps._start))) { ps._start = Time.time; }
                ps._state = State.Playing;
            }
        }

        public void Pause(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (!ps.isPlaying) { continue; }
                ps._pausedAge = Time.time - ps._start;
                ps._state = State.Paused;
            }
        }

        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps._state = State.Stopped;
                ps._start = float.NaN;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) { ps._bursts.Clear(); }
        }

        /// <summary>Adds count particles now, whether or not the system plays.</summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) { _bursts.Add(Time.time); }
        }
    }
}
