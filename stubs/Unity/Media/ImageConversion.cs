// Engine stand-in for ImageConversion (LoadImage, EncodeToPNG, EncodeToJPG), handed on to SixLabors.ImageSharp.
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // Decodes PNG/JPG (or any format ImageSharp reads) into the texture, resizing it to the image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // This stub ignores markNonReadable; Unity makes the texture unreadable when it is
            // true.
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                using (Image<Rgba32> image = Image.Load<Rgba32>(data))
                {
                    int w = image.Width, h = image.Height;
                    var raw = new byte[w * h * 4];
                    image.CopyPixelDataTo(raw);
                    var pixels = new Color32[w * h];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            int i = (y * w + x) * 4;
                            pixels[(h - 1 - y) * w + x] = new Color32(raw[i], raw[i + 1], raw[i + 2], raw[i + 3]);
                        }
                    }
                    tex.SetSize(w, h, pixels);
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, (img, s) => img.SaveAsPng(s));

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
            => Encode(tex, (img, s) => img.SaveAsJpeg(s, new JpegEncoder { Quality = Mathf.Clamp(quality, 1, 100) }));

        private static byte[] Encode(Texture2D tex, System.Action<Image<Rgba32>, Stream> save)
        {
            int w = tex.width, h = tex.height;
            Color32[] pixels = tex.Pixels;
            var raw = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    raw[i] = c.r;
                    raw[i + 1] = c.g;
                    raw[i + 2] = c.b;
                    raw[i + 3] = tex.format == TextureFormat.RGB24 ? (byte)255 : c.a;
                }
            }
            using (Image<Rgba32> image = Image.LoadPixelData<Rgba32>(raw, w, h))
            using (var stream = new MemoryStream())
            {
                save(image, stream);
                return stream.ToArray();
            }
        }
    }
}
