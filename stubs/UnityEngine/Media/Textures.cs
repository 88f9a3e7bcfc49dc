// Stand-in for Unity's textures, sprites, materials and sky (pixels kept in memory, no GPU): see the README.md at the repository root.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>Base of all textures: a width x height RGBA image, rows stored bottom-up as in Unity.</summary>
    public class Texture : Object
    {
        byte[] px;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>The pixels, RGBA, 4 bytes each, row 0 at the bottom; allocated on first use.</summary>
        internal byte[] Pixels => px ??= new byte[width * height * 4];
        internal void Resize(int w, int h, byte[] pixels = null) { width = w; height = h; px = pixels; }

        internal static byte[] FlipRows(byte[] src, int w, int h, int comp)
        {
            var dst = new byte[src.Length];
            int row = w * comp;
            for (int y = 0; y < h; y++) Buffer.BlockCopy(src, y * row, dst, (h - 1 - y) * row, row);
            return dst;
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored, so no mipmaps are made, unlike Unity, which builds a
        /// mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(Math.Max(1, width), Math.Max(1, height));
            format = textureFormat;
        }

        /// <summary>Decodes PNG or JPG data into this texture, which takes the image's size.</summary>
        public bool LoadImage(byte[] data)
        {
            bool png = data != null && data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpg = data != null && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            try
            {
                var img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                Resize(img.Width, img.Height, FlipRows(img.Data, img.Width, img.Height, 4));
                format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
                return true;
            }
            catch (Exception) { return false; }
        }

        public byte[] EncodeToPNG()
        {
            bool rgb = format == TextureFormat.RGB24;
            return Encode(rgb ? 3 : 4, (d, s) => new ImageWriter().WritePng(d, width, height,
                rgb ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));
        }

        public byte[] EncodeToJPG(int quality = 75) =>
            Encode(3, (d, s) => new ImageWriter().WriteJpg(d, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, s, quality));

        byte[] Encode(int comp, Action<byte[], Stream> write)
        {
            var src = Pixels;
            var data = new byte[width * height * comp];
            for (int i = 0, j = 0; i < src.Length; i += 4, j += comp)
                for (int c = 0; c < comp; c++) data[j + c] = src[i + c];
            using var ms = new MemoryStream();
            write(FlipRows(data, width, height, comp), ms);
            return ms.ToArray();
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = (y * width + x) * 4;
            var p = Pixels;
            p[i] = ToByte(color.r); p[i + 1] = ToByte(color.g); p[i + 2] = ToByte(color.b);
            p[i + 3] = format == TextureFormat.RGB24 ? (byte)255 : ToByte(color.a);
        }

        static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);

        /// <summary>
        /// Uploads nothing, because the pixels live only in memory and SetPixel or ReadPixels have
        /// already changed them; in Unity, Apply copies the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Copies a rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) return; // the screen: nothing is rendered
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            byte[] s = rt.Pixels, d = Pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= rt.width || fy >= rt.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    Buffer.BlockCopy(s, (fy * rt.width + fx) * 4, d, (ty * width + tx) * 4, 4);
                    if (format == TextureFormat.RGB24) d[(ty * width + tx) * 4 + 3] = 255;
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth argument is ignored and no depth buffer is made, unlike Unity.
        /// </summary>
        public RenderTexture(int width, int height, int depth) => Resize(width, height);

        /// <summary>
        /// Each call makes a new texture, whereas Unity hands one out from a pool of temporary
        /// textures and ReleaseTemporary gives it back; here ReleaseTemporary only blanks the
        /// pixels.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
        /// <summary>Frees the pixels (they come back blank if used again).</summary>
        public void Release() => Resize(width, height);
    }

    public static class Graphics
    {
        /// <summary>Scales source's pixels into dest (bilinear). A null dest is the screen: nothing is drawn.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            byte[] s = source.Pixels, d = dest.Pixels;
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            for (int y = 0; y < dh; y++)
            {
                float fy = Math.Clamp((y + 0.5f) * sh / dh - 0.5f, 0, sh - 1);
                int y0 = (int)fy, y1 = Math.Min(y0 + 1, sh - 1); float ty = fy - y0;
                for (int x = 0; x < dw; x++)
                {
                    float fx = Math.Clamp((x + 0.5f) * sw / dw - 0.5f, 0, sw - 1);
                    int x0 = (int)fx, x1 = Math.Min(x0 + 1, sw - 1); float tx = fx - x0;
                    for (int c = 0; c < 4; c++)
                    {
                        float top = s[(y0 * sw + x0) * 4 + c] * (1 - tx) + s[(y0 * sw + x1) * 4 + c] * tx;
                        float bot = s[(y1 * sw + x0) * 4 + c] * (1 - tx) + s[(y1 * sw + x1) * 4 + c] * tx;
                        d[(y * dw + x) * 4 + c] = (byte)Math.Round(top * (1 - ty) + bot * ty);
                    }
                }
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered, so the capture is an opaque black screen-sized texture.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            var p = tex.Pixels;
            for (int i = 3; i < p.Length; i += 4) p[i] = 255;
            return tex;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored and not kept, unlike Unity's Sprite,
        /// which stores both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader, whereas Unity returns null when no shader of that name is
        /// found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A material keeps the values set on it so that the host can show them.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Does nothing, as there is no lighting to recompute; Unity updates the environment
        /// lighting here.
        /// </summary>
        public static void UpdateEnvironment() { }
    }
}
