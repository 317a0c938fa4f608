// Stand-in for Unity's UnityEngine.Material: a property bag on a Shader. Values are kept per
// property id (floats, colours/vectors, texture scale and offset, float arrays);
// a property the material never set reads as the shader's declared default. Keywords and the
// render queue (default: the shader's) are kept too. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        Shader _shader;
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();   // colours are kept as vectors, as Unity does
        readonly Dictionary<int, Vector4> _scaleOffset = new Dictionary<int, Vector4>(); // (scale.x, scale.y, offset.x, offset.y)
        readonly Dictionary<int, float[]> _floatArrays = new Dictionary<int, float[]>();
        readonly List<string> _keywords = new List<string>();
        int _queue = -1;

        /// <summary>The renderer (or text) whose .material made this copy; lets it hand the same copy out again.</summary>
        internal Object InstanceOwner;

        public Material(Shader shader)
        {
            if (shader == null) { throw new ArgumentNullException(nameof(shader)); }
            _shader = shader;
            name = "";
        }

        /// <summary>A copy of every value, keyword and the queue of the source.</summary>
        public Material(Material source)
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }
            _shader = source._shader;
            name = source.name;
            CopyFrom(source);
        }

        public Shader shader
        {
            get => _shader;
        }

        public int renderQueue
        {
            get => _queue >= 0 ? _queue : (_shader != null ? _shader.renderQueue : 2000);
            // -1 goes back to the shader's queue.
            set => _queue = value < 0 ? -1 : Math.Min(value, 5000);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        // Instantiate(material) is the copy constructor.
        internal override Object InstantiateAsset() => new Material(this);

        void CopyFrom(Material s)
        {
            foreach (var kv in s._floats) { _floats[kv.Key] = kv.Value; }
            foreach (var kv in s._vectors) { _vectors[kv.Key] = kv.Value; }
            foreach (var kv in s._scaleOffset) { _scaleOffset[kv.Key] = kv.Value; }
            foreach (var kv in s._floatArrays) { _floatArrays[kv.Key] = (float[])kv.Value.Clone(); }
            _keywords.AddRange(s._keywords);
            _queue = s._queue;
        }

        // ------------------------------------------------------------ has

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>True if the shader declares the property or a value was set on this material.</summary>
        public bool HasProperty(int nameID)
        {
            if (_shader != null && _shader.Declared(nameID) != null) { return true; }
            return _floats.ContainsKey(nameID) || _vectors.ContainsKey(nameID)
                || _scaleOffset.ContainsKey(nameID) || _floatArrays.ContainsKey(nameID);
        }

        Vector4 Default(int id)
        {
            Shader.Prop p = _shader != null ? _shader.Declared(id) : null;
            return p != null ? p.Default : new Vector4(0f, 0f, 0f, 0f);
        }

        // ------------------------------------------------------------ floats and ints

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) { _floats[nameID] = value; }
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float v) ? v : Default(nameID).x;

        // Unity keeps SetInt values as floats.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int nameID, float[] values)
        {
            if (values == null) { throw new ArgumentNullException(nameof(values)); }
            // The first set fixes the array's size; later sets copy what fits, as Unity does.
            if (_floatArrays.TryGetValue(nameID, out float[] have))
            {
                Array.Copy(values, have, Math.Min(values.Length, have.Length));
                return;
            }
            _floatArrays[nameID] = (float[])values.Clone();
        }

        public float[] GetFloatArray(string name) => GetFloatArray(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => _floatArrays.TryGetValue(nameID, out float[] v) ? (float[])v.Clone() : null;

        // ------------------------------------------------------------ colours and vectors

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) { _vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a); }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            Vector4 v = _vectors.TryGetValue(nameID, out Vector4 have) ? have : Default(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) { _vectors[nameID] = value; }
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out Vector4 v) ? v : Default(nameID);

        // ------------------------------------------------------------ textures

        Vector4 ScaleOffset(int id) => _scaleOffset.TryGetValue(id, out Vector4 so) ? so : new Vector4(1f, 1f, 0f, 0f);

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 so = ScaleOffset(nameID);
            _scaleOffset[nameID] = new Vector4(value.x, value.y, so.z, so.w);
        }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) { Vector4 so = ScaleOffset(nameID); return new Vector2(so.x, so.y); }

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 so = ScaleOffset(nameID);
            _scaleOffset[nameID] = new Vector4(so.x, so.y, value.x, value.y);
        }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { Vector4 so = ScaleOffset(nameID); return new Vector2(so.z, so.w); }

        // ------------------------------------------------------------ keywords

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) { _keywords.Add(keyword); }
        }

        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        /// <summary>The enabled keywords, in the order they were enabled.</summary>
        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
        }
    }
}
