// Stand-in for Unity's UnityEngine.Renderer, MeshRenderer, ParticleSystemRenderer and MeshFilter:
// renderers hold their material slots and shadow setting; as in Unity, .material/.materials make
// this renderer's own copies ("name (Instance)") on first use. A MeshFilter holds its shared mesh.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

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

        /// <summary>The first slot's material, copied for this renderer on first use.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0) { return null; }
                _materials[0] = Own(_materials[0]);
                return _materials[0];
            }
        }

        /// <summary>Every slot's material, each copied for this renderer on first use.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) { _materials[i] = Own(_materials[i]); }
                return (Material[])_materials.Clone();
            }
        }

        Material Own(Material m)
        {
            if (m == null || ReferenceEquals(m.InstanceOwner, this)) { return m; }
            var copy = new Material(m) { name = m.name + " (Instance)" };
            copy.InstanceOwner = this;
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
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
    }
}
