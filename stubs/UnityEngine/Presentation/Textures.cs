// Stand-in for Unity's UnityEngine.Texture, Texture2D and Sprite: a texture is its size and, for
// a Texture2D, a pixel array that SetPixel/GetPixel read and write (Apply has nothing to upload).
// A Sprite names a texture. Nothing is drawn.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        protected int _width;
        protected int _height;

        public virtual int width
        {
            get => _width;
            set => _width = value;
        }

        public virtual int height
        {
            get => _height;
            set => _height = value;
        }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height)
        {
            if (width <= 0 || height <= 0) { throw new ArgumentException("Texture2D size must be positive."); }
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
            name = "";
        }

        // The size is fixed at construction, as Unity's Reinitialize would be needed to change it.
        public override int width { get => _width; set => throw new InvalidOperationException("Texture2D.width cannot be set; create a new texture."); }
        public override int height { get => _height; set => throw new InvalidOperationException("Texture2D.height cannot be set; create a new texture."); }

        // Coordinates wrap like Unity's default Repeat mode.
        int Index(int x, int y)
        {
            x %= _width; if (x < 0) { x += _width; }
            y %= _height; if (y < 0) { y += _height; }
            return y * _width + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[Index(x, y)] = new Color32(ToByte(color.r), ToByte(color.g), ToByte(color.b), ToByte(color.a));
        }

        public Color GetPixel(int x, int y)
        {
            Color32 c = _pixels[Index(x, y)];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        public void Apply() { }

        static byte ToByte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
    }
}
