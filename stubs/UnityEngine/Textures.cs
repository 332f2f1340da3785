// Stand-in for the Unity engine (textures that hold pixels, render textures, Graphics.Blit, sprites): plain, for running the mod outside the game.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color[] _px = Array.Empty<Color>();
        internal int _w, _h;
        public int width => _w;
        public int height => _h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        internal virtual bool Bytes => false;
        internal void Resize(int w, int h)
        {
            var n = new Color[Math.Max(0, w) * Math.Max(0, h)];
            for (int y = 0; y < Math.Min(h, _h); y++) for (int x = 0; x < Math.Min(w, _w); x++) n[y * w + x] = _px[y * _w + x];
            _px = n; _w = w; _h = h;
        }
        internal Color Store(Color c) => Bytes ? (Color)(Color32)c : c;
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Both mipChain and linear are ignored here, whereas Unity would allocate a mipmap chain
        /// and treat the pixel data as linear.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }
        internal override bool Bytes => format is TextureFormat.RGBA32;


        public Color GetPixel(int x, int y) => _w == 0 || _h == 0 ? default : _px[Wrap(y, _h) * _w + Wrap(x, _w)];
        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, n - 1) : ((i % n) + n) % n;

        public Il2CppStructArray<Color> GetPixels() => new((Color[])_px.Clone());
        public Il2CppStructArray<Color> GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Check(x, y, blockWidth, blockHeight);
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(_px, (y + j) * _w + x, r, j * blockWidth, blockWidth);
            return new(r);
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, _w, _h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Check(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) _px[(y + j) * _w + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _px.Length; i++) _px[i] = colors[i];
        }
        private void Check(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > _w || y + h > _h) throw new ArgumentException($"Texture rectangle ({x},{y},{w},{h}) out of bounds ({_w}x{_h})");
        }

        // Reads the active render texture's pixels in the rect into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j, px = sx + i, py = sy + j;
                    if (dx < 0 || dy < 0 || dx >= _w || dy >= _h) continue;
                    // With no active render texture this stub writes black, whereas Unity reads
                    // from the screen instead.
                    Color c = rt != null && px >= 0 && py >= 0 && px < rt._w && py < rt._h ? rt._px[py * rt._w + px] : Color.black;
                    _px[dy * _w + dx] = Store(c);
                }
        }
        /// <summary>
        /// Does nothing in this stub, because the pixels live only in this object; Unity uploads
        /// the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.format = format; Resize(width, height); }
        internal override bool Bytes => format is RenderTextureFormat.ARGB32 or RenderTextureFormat.Default;
        /// <summary>
        /// Always builds a new texture named TempBuffer, whereas Unity hands back a pooled texture
        /// when a matching one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new(width, height, depthBuffer, format) { name = "TempBuffer" };
        /// <summary>
        /// Only clears active if it points at this texture, whereas Unity also returns the texture
        /// to its pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (active == temp) active = null; }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled to its size (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            int w = dest._w, h = dest._h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Takes the nearest pixel whatever the source's filterMode, whereas Unity
                    // samples through a shader that honours the filter mode.
                    int sx = source._w == w ? x : x * source._w / Math.Max(1, w), sy = source._h == h ? y : y * source._h / Math.Max(1, h);
                    dest._px[y * w + x] = dest.Store(source._w == 0 || source._h == 0 ? Color.clear : source._px[sy * source._w + sx]);
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }
}
