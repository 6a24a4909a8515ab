// Stand-in for Unity's textures (engine not available here): Texture2D with a real RGBA32 pixel
// array (PNG decoding through StbImageSharp, rows bottom-up as in Unity, the readable flag
// honoured), RenderTexture holding pixels, Graphics.Blit and Sprite.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        // The pixel store, rows bottom-up; kept even when the CPU copy is "dropped", as the GPU copy.
        internal Color32[] pixels = new Color32[0];
        internal int w, h;

        public virtual int width => w;
        public virtual int height => h;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int width, int height)
        {
            w = width; h = height;
            pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        bool readable = true, mipChain = true;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
            this.mipChain = mipChain;
        }

        public override bool isReadable => readable;
        public override int mipmapCount
        {
            get
            {
                if (!mipChain) return 1;
                int n = 1;
                for (int s = Math.Max(w, h); s > 1; s /= 2) n++;
                return n;
            }
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        // Decodes a PNG (or JPG) into this texture, which takes the image's size.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null) return false;
            Resize(image.Width, image.Height);
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;   // the file's top row is Unity's last row
                for (int x = 0; x < w; x++)
                {
                    int o = row + x * 4;
                    pixels[y * w + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            }
            format = TextureFormat.RGBA32;
            readable = !markNonReadable;
            return true;
        }

        void CheckReadable()
        {
            if (!readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != w * h) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data in the texture");
            pixels = (Color32[])colors.Clone();
        }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != w * h) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the texture");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Uploads nothing: pixel changes already sit in the one array that Blit reads, so a Blit
        /// shows SetPixels results even without Apply, unlike Unity, where the GPU copy changes
        /// only on Apply; updateMipmaps is ignored here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) readable = false;
        }

        // Reads from RenderTexture.active; both use bottom-up rows.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("ReadPixels: no RenderTexture is active.");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = from.pixels[fy * from.width + fx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture() { }
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        /// <summary>
        /// Always allocates a new texture and ignores depth, format and readWrite, unlike Unity,
        /// which hands out pooled textures; ReleaseTemporary here only empties the pixels.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.pixels = new Color32[0]; }
    }

    public static class Graphics
    {
        // Copies (nearest-sampled to the target size) whatever the source holds, readable or not.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Leaves RenderTexture.active as it was, unlike Unity, where dest becomes the active
            // render target after a Blit.
            if (source == null || dest == null) return;
            int dw = dest.width, dh = dest.height;
            if (dest.pixels.Length != dw * dh) dest.pixels = new Color32[dw * dh];
            if (source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                {
                    int sx = x * source.width / dw, sy = y * source.height / dh;
                    dest.pixels[y * dw + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // Unity keeps the pivot in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }
}
