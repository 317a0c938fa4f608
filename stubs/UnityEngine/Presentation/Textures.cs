// Stand-in for Unity's UnityEngine.Texture, Texture2D and Sprite: bare assets (a bundle may hold
// a Texture2D of a given size); a Sprite only types icon fields. Nothing is drawn.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            if (width <= 0 || height <= 0) { throw new ArgumentException("Texture2D size must be positive."); }
            name = "";
        }
    }

    public sealed class Sprite : Object
    {
    }
}
