// Stand-in for Unity's UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer,
// ParticleSystemRenderer and MeshFilter: renderers hold their material slots, shadow settings
// and an enabled flag, and give world bounds from their mesh. As in Unity, .material/.materials
// make this renderer's own copies ("name (Instance)") on first use, and MeshFilter.mesh makes
// this filter's own copy of the shared mesh. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) { _materials = new Material[1]; }
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        /// <summary>The first slot's material, copied for this renderer on first use.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0) { return null; }
                _materials[0] = Own(_materials[0]);
                return _materials[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>Every slot's material, each copied for this renderer on first use.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) { _materials[i] = Own(_materials[i]); }
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        Material Own(Material m)
        {
            if (m == null || ReferenceEquals(m.InstanceOwner, this)) { return m; }
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy.InstanceOwner = this;
            return copy;
        }

        /// <summary>The mesh whose bounds this renderer covers (null: a point at the transform).</summary>
        internal virtual Mesh BoundsMesh() => null;

        public Bounds localBounds
        {
            get
            {
                Mesh m = BoundsMesh();
                return m != null ? m.bounds : new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
            }
        }

        /// <summary>The world-space box round the mesh bounds carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh();
                if (m == null) { return new Bounds(transform.position, new Vector3(0f, 0f, 0f)); }
                Bounds b = m.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Vector3 min = b.min, max = b.max;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                    Vector3 w = toWorld.MultiplyPoint3x4(corner);
                    lo = new Vector3(Math.Min(lo.x, w.x), Math.Min(lo.y, w.y), Math.Min(lo.z, w.z));
                    hi = new Vector3(Math.Max(hi.x, w.x), Math.Max(hi.y, w.y), Math.Max(hi.z, w.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh BoundsMesh() => sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }

        /// <summary>This filter's own copy of the mesh ("name Instance"), made on first use; a new empty mesh if none is set.</summary>
        public Mesh mesh
        {
            get
            {
                if (_mesh == null)
                {
                    _mesh = new Mesh();
                    _mesh.InstanceOwner = this;
                }
                else if (!ReferenceEquals(_mesh.InstanceOwner, this))
                {
                    _mesh = _mesh.Copy(_mesh.name + " Instance");
                    _mesh.InstanceOwner = this;
                }
                return _mesh;
            }
            set => _mesh = value;
        }
    }
}
