// Stand-in for the Unity engine (UnityEngine): textures as CPU pixel arrays, render textures, Blit, PNG loading (StbImageSharp), sprites.
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal Color[] Pixels = new Color[0];
        internal int W, H;

        public int width => W;
        public int height => H;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h, Color fill)
        {
            W = Mathf.Max(0, w);
            H = Mathf.Max(0, h);
            Pixels = new Color[W * H];
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = fill;
        }

        internal Color Sample(float u, float v)
        {
            if (W == 0 || H == 0) return new Color(0f, 0f, 0f, 0f);
            // Always nearest-pixel with clamped coordinates, ignoring filterMode and wrapMode;
            // Unity's GPU sampling honours both.
            return Pixels[Mathf.Clamp((int)(v * H), 0, H - 1) * W + Mathf.Clamp((int)(u * W), 0, W - 1)];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height, new Color(0.804f, 0.804f, 0.804f, 0.804f));
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                _white.Resize(4, 4, Color.white);
                return _white;
            }
        }

        private void Readable()
        {
            if (!_readable) throw new System.InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public bool Reinitialize(int width, int height)
        {
            Resize(width, height, new Color(0f, 0f, 0f, 0f));
            return true;
        }

        public Color[] GetPixels()
        {
            Readable();
            return (Color[])Pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != Pixels.Length) throw new System.ArgumentException("Texture2D.SetPixels: the array size does not match the texture size.");
            Pixels = (Color[])colors.Clone();
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture, Unity reads from the screen; this stub copies
            // nothing.
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int rx = (int)source.x + i, ry = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (rx >= 0 && ry >= 0 && rx < rt.W && ry < rt.H && dx >= 0 && dy >= 0 && dx < W && dy < H) Pixels[dy * W + dx] = rt.Pixels[ry * rt.W + rx];
                }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Only the readable flag changes here; Unity also uploads the pixels to the GPU and
            // rebuilds mipmaps when asked.
            if (makeNoLongerReadable) _readable = false;
        }

        internal void MarkNonReadable() => _readable = false;
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            Resize(width, height, new Color(0f, 0f, 0f, 0f));
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = Pool.Find(p => p != null && p.W == width && p.H == height && p.depth == depthBuffer && p.format == format);
            if (rt == null) return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            Pool.Remove(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp)) Pool.Add(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest is ignored here; Unity renders to the screen instead.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.H; y++)
                for (int x = 0; x < dest.W; x++) dest.Pixels[y * dest.W + x] = source.Sample((x + 0.5f) / dest.W, (y + 0.5f) / dest.H);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (System.Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Reinitialize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.Pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new System.ArgumentException("Could not create sprite: the rect is outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
