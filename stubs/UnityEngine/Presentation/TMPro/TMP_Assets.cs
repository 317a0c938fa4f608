// Stand-in for TextMesh Pro's asset types (TMPro.TMP_Asset, TMP_FontAsset, TMP_SpriteAsset,
// TMP_SpriteCharacter): named Unity objects, so they live in the object registry and
// Resources.FindObjectsOfTypeAll finds the loaded fonts. A font asset's material is a
// "TextMeshPro/Distance Field" material named "<font> Material", made on first use. No glyphs.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : Object
    {
        Material _material;

        /// <summary>A stable hash of the asset's name, the key MaterialReferenceManager files it under.</summary>
        public int hashCode => SimpleHash(name);

        public Material material
        {
            get
            {
                if (_material == null) { _material = DefaultMaterial(); }
                return _material;
            }
        }

        protected virtual Material DefaultMaterial() => null;

        internal static int SimpleHash(string s)
        {
            int h = 0;
            if (s == null) { return h; }
            foreach (char c in s) { h = ((h << 5) + h) ^ c; }
            return h;
        }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        protected override Material DefaultMaterial()
        {
            Shader sdf = Shader.Find("TextMeshPro/Distance Field");
            return sdf != null ? new Material(sdf) { name = name + " Material" } : null;
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();

        protected override Material DefaultMaterial()
        {
            Shader s = Shader.Find("Sprites/Default");
            return s != null ? new Material(s) { name = name + " Material" } : null;
        }
    }

    public class TMP_SpriteCharacter
    {
    }
}
