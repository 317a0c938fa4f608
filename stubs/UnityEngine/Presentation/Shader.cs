// Stand-in for Unity's UnityEngine.Shader: a named list of declared properties (name, type,
// default) and a default render queue. There is no GPU code: Find builds shaders
// from a small table of the ones the game and the mods ask for ("Standard", "Custom/Water",
// "Custom/Piece", "Custom/Tar", "TextMeshPro/Distance Field", "Sprites/Default", ...), and a
// bundle may define more. PropertyToID hands out one stable id per property name.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // One declared ShaderLab property.
        internal sealed class Prop
        {
            public string Name;
            public int Id;
            public ShaderPropertyType Type;
            public Vector4 Default;
        }

        readonly List<Prop> _props = new List<Prop>();
        readonly int _queue;

        Shader(string shaderName, int queue)
        {
            name = shaderName;
            _queue = queue;
        }

        /// <summary>The queue a material of this shader draws in unless the material overrides it.</summary>
        public int renderQueue => _queue;

        /// <summary>No shader runs without a graphics device.</summary>
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => At(propertyIndex).Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => At(propertyIndex).Type;

        public int FindPropertyIndex(string propertyName)
        {
            for (int i = 0; i < _props.Count; i++)
            {
                if (_props[i].Name == propertyName) { return i; }
            }
            return -1;
        }

        Prop At(int i)
        {
            if (i < 0 || i >= _props.Count) { throw new ArgumentOutOfRangeException(nameof(i), "Property index is out of bounds for shader '" + name + "'."); }
            return _props[i];
        }

        internal Prop Declared(int id)
        {
            foreach (Prop p in _props)
            {
                if (p.Id == id) { return p; }
            }
            return null;
        }

        // ------------------------------------------------------------ property ids

        static readonly object IdLock = new object();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> IdNames = new List<string>();
        const int FirstId = 1000;

        public static int PropertyToID(string name)
        {
            if (name == null) { throw new ArgumentNullException(nameof(name)); }
            lock (IdLock)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = FirstId + IdNames.Count;
                    IdNames.Add(name);
                    Ids[name] = id;
                }
                return id;
            }
        }

        // ------------------------------------------------------------ the loaded shaders

        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        /// <summary>The shader of that name (built from the table on first use), or null if no such shader exists.</summary>
        public static Shader Find(string name)
        {
            if (name == null) { return null; }
            lock (Loaded)
            {
                // A shader destroyed by the engine's shutdown compares equal to null and is rebuilt.
                if (Loaded.TryGetValue(name, out Shader have) && have != null) { return have; }
                Shader s = Build(name);
                if (s != null)
                {
                    // Built-in shaders outlive a stand-in engine shutdown, as the player's do.
                    KeepAcrossShutdown(s);
                    Loaded[name] = s;
                }
                return s;
            }
        }

        /// <summary>Finds a shader, or defines an empty one of that name (an asset bundle's own shader).</summary>
        internal static Shader FindOrDefine(string name, int queue)
        {
            Shader s = Find(name);
            if (s != null) { return s; }
            lock (Loaded)
            {
                s = new Shader(name, queue);
                Loaded[name] = s;
                return s;
            }
        }

        /// <summary>Declares a property on a shader that a bundle defines (ignored if already declared).</summary>
        internal void DeclareIfMissing(string propName, ShaderPropertyType type, Vector4 def)
        {
            if (FindPropertyIndex(propName) < 0) { Add(propName, type, def); }
        }

        Shader Add(string propName, ShaderPropertyType type, Vector4 def)
        {
            _props.Add(new Prop { Name = propName, Id = PropertyToID(propName), Type = type, Default = def });
            return this;
        }

        Shader Col(string n, float r, float g, float b, float a) => Add(n, ShaderPropertyType.Color, new Vector4(r, g, b, a));
        Shader Vec(string n, float x, float y, float z, float w) => Add(n, ShaderPropertyType.Vector, new Vector4(x, y, z, w));
        Shader Flt(string n, float v) => Add(n, ShaderPropertyType.Float, new Vector4(v, 0f, 0f, 0f));
        Shader Rng(string n, float v) => Add(n, ShaderPropertyType.Range, new Vector4(v, 0f, 0f, 0f));
        Shader Tex(string n) => Add(n, ShaderPropertyType.Texture, new Vector4(0f, 0f, 0f, 0f));

        // The table of shaders that exist in this stand-in.
        static Shader Build(string name)
        {
            switch (name)
            {
                case "Standard":
                    return new Shader(name, (int)RenderQueue.Geometry)
                        .Col("_Color", 1f, 1f, 1f, 1f)
                        .Tex("_MainTex")
                        .Rng("_Cutoff", 0.5f)
                        .Rng("_Glossiness", 0.5f)
                        .Rng("_GlossMapScale", 1f)
                        .Rng("_Metallic", 0f)
                        .Tex("_MetallicGlossMap")
                        .Flt("_BumpScale", 1f)
                        .Tex("_BumpMap")
                        .Col("_EmissionColor", 0f, 0f, 0f, 1f)
                        .Tex("_EmissionMap")
                        .Flt("_Mode", 0f)
                        .Flt("_SrcBlend", 1f)
                        .Flt("_DstBlend", 0f)
                        .Flt("_ZWrite", 1f);
                case "Custom/Water":
                    // The game's ocean surface. _depth is a float array set by script, not a
                    // declared property.
                    return new Shader(name, (int)RenderQueue.Transparent)
                        .Col("_SurfaceColor", 0.18f, 0.42f, 0.5f, 0.8f)
                        .Col("_Absorption", 0.35f, 0.12f, 0.06f, 1f)
                        .Col("_ScatterColor", 0.04f, 0.24f, 0.28f, 1f)
                        .Col("_Emission", 0f, 0f, 0f, 1f)
                        .Col("_FoamColor", 0.9f, 0.95f, 1f, 1f)
                        .Rng("_Glossiness", 0.95f)
                        .Rng("_Refraction", 0.3f)
                        .Flt("_WaveScale", 1f)
                        .Vec("_WaveSpeed", 0.6f, 0.4f, 0f, 0f)
                        .Tex("_NormalTex")
                        .Tex("_FoamTex")
                        .Flt("_UseGlobalWind", 1f)
                        .Flt("_WaterTime", 0f);
                case "Custom/Piece":
                    return new Shader(name, (int)RenderQueue.Geometry)
                        .Col("_Color", 1f, 1f, 1f, 1f)
                        .Tex("_MainTex")
                        .Tex("_BumpMap")
                        .Rng("_Glossiness", 0.2f)
                        .Rng("_Metallic", 0f)
                        .Col("_EmissionColor", 0f, 0f, 0f, 1f);
                case "Custom/Tar":
                    return new Shader(name, (int)RenderQueue.Geometry)
                        .Col("_Color", 0.05f, 0.04f, 0.03f, 1f)
                        .Tex("_MainTex")
                        .Tex("_BumpMap")
                        .Flt("_BumpScale", 1f)
                        .Rng("_Glossiness", 0.8f)
                        .Rng("_Metallic", 0f);
                case "TextMeshPro/Distance Field":
                    return new Shader(name, (int)RenderQueue.Transparent)
                        .Col("_FaceColor", 1f, 1f, 1f, 1f)
                        .Rng("_FaceDilate", 0f)
                        .Col("_OutlineColor", 0f, 0f, 0f, 1f)
                        .Rng("_OutlineWidth", 0f)
                        .Rng("_OutlineSoftness", 0f)
                        .Col("_UnderlayColor", 0f, 0f, 0f, 0.5f)
                        .Tex("_MainTex")
                        .Flt("_GradientScale", 5f)
                        .Rng("_WeightNormal", 0f)
                        .Rng("_WeightBold", 0.5f)
                        .Flt("_ScaleRatioA", 1f);
                case "Sprites/Default":
                    return new Shader(name, (int)RenderQueue.Transparent)
                        .Tex("_MainTex")
                        .Col("_Color", 1f, 1f, 1f, 1f);
                default:
                    return null;
            }
        }
    }
}
