// Engine stand-in for textures: Texture, Texture2D, RenderTexture, Sprite, Material, Graphics.Blit and GL.Clear.
// Textures hold real RGBA32 pixels, rows bottom-up as in the engine; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color32[] m_Pixels;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // The pixels, allocated on first use (a render texture is created when drawn into).
        internal Color32[] Pixels => m_Pixels ??= new Color32[m_Width * m_Height];

        internal void SetSize(int w, int h, Color32[] pixels)
        {
            m_Width = w;
            m_Height = h;
            m_Pixels = pixels;
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored here and only the top level exists, whereas Unity also builds the
        /// smaller mip levels when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            SetSize(width, height, new Color32[width * height]);
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        /// <summary>
        /// An empty body, so the pixels stay readable even with makeNoLongerReadable, which in
        /// Unity frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies a rectangle of RenderTexture.active to (destX, destY), a row at a time; there is no screen to read without one.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) return;
            Color32[] src = rt.Pixels, dst = Pixels;
            int sx0 = (int)source.x, sy0 = (int)source.y;
            int x0 = Math.Max(0, Math.Max(-sx0, -destX)), x1 = Math.Min((int)source.width, Math.Min(rt.width - sx0, width - destX));
            if (x1 <= x0) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                int sy = sy0 + y, dy = destY + y;
                if (sy < 0 || sy >= rt.height || dy < 0 || dy >= height) continue;
                int d = dy * width + destX + x0;
                Array.Copy(src, sy * rt.width + sx0 + x0, dst, d, x1 - x0);
                if (format == TextureFormat.RGB24)
                    for (int i = d; i < d + x1 - x0; i++) dst[i].a = 255;
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            SetSize(width, height, null);
            this.depth = depth;
            this.format = format;
        }

        public bool Create()
        {
            _ = Pixels;
            return true;
        }

        public void Release() => m_Pixels = null;

        public bool IsCreated() => m_Pixels != null;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format);
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Unity keeps temporary textures in a pool for reuse; here the pixels are released, and
        /// GetTemporary allocates a new texture on each call.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        private Sprite() { }

        /// <summary>
        /// The pivot is dropped, whereas Unity's sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect };
    }

    public class Material : Object { }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Samples source at uv * scale + offset for each pixel of dest (nearest); dest becomes the active target.
        // The source columns are worked out once; where they are the row as it stands, the row is copied whole,
        // and a row sampled from the same source row as the one before is a copy of that one.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null || source.width <= 0 || source.height <= 0) return;
            Color32[] src = source.Pixels, dst = dest.Pixels;
            if (ReferenceEquals(source, dest)) src = (Color32[])src.Clone();
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            int[] columns = new int[dw];
            bool wholeRows = sw == dw;
            for (int x = 0; x < dw; x++)
            {
                columns[x] = Wrap((int)Math.Floor(((x + 0.5f) / dw * scale.x + offset.x) * sw), sw, source.wrapMode);
                wholeRows &= columns[x] == x;
            }
            for (int y = 0, lastSy = -1; y < dh; y++)
            {
                int sy = Wrap((int)Math.Floor(((y + 0.5f) / dh * scale.y + offset.y) * sh), sh, source.wrapMode);
                if (sy == lastSy)
                {
                    Array.Copy(dst, (y - 1) * dw, dst, y * dw, dw);
                    continue;
                }
                lastSy = sy;
                if (wholeRows)
                {
                    Array.Copy(src, sy * sw, dst, y * dw, dw);
                    continue;
                }
                for (int x = 0; x < dw; x++)
                    dst[y * dw + x] = src[sy * sw + columns[x]];
            }
        }

        private static int Wrap(int i, int n, TextureWrapMode mode)
            => mode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt != null) Array.Fill(rt.Pixels, (Color32)backgroundColor);
        }
    }
}
