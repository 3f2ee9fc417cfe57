// Stand-in for the Unity engine (UnityEngine.Texture, Texture2D, RenderTexture): textures keep a real pixel buffer in memory;
// nothing reaches a graphics device.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        // Blank placeholder (resources and bundles hold no image files): 256x256 opaque white.
        internal Texture2D() : this(256, 256) { for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color32(255, 255, 255, 255); }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = Math.Max(0, width); this.height = Math.Max(0, height);
            _pixels = new Color32[this.width * this.height];
        }

        private void Check(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > width || y + h > height) throw new ArgumentException("Texture rectangle is out of bounds");
        }
        // Coordinates outside the texture are clamped to its edge.
        private Color Pixel(int x, int y) { return _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        public Color GetPixelBilinear(float u, float v)
        {
            if (_pixels.Length == 0) return Color.clear;
            if (filterMode == FilterMode.Point) return Pixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0;
            return Color.Lerp(Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), tx), Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), tx), fy - y0);
        }
        public Color[] GetPixels() { return GetPixels(0, 0, width, height); }
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            Check(x, y, w, h);
            var result = new Color[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) result[j * w + i] = _pixels[(y + j) * width + x + i];
            return result;
        }
        public void SetPixels(int x, int y, int w, int h, Color[] colors)
        {
            Check(x, y, w, h);
            if (colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++) _pixels[(y + j) * width + x + i] = colors[j * w + i];
        }
        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }
        /// <summary>
        /// An empty body in this stub, since pixels are read straight from the buffer. In Unity,
        /// Apply uploads the changed pixels to the graphics card.
        /// </summary>
        public void Apply() { }

        // No JPEG codec here: the picture is written, losslessly, as PNG.
        public byte[] EncodeToJPG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { Color32 c = _pixels[y * width + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            BE(ihdr, 0, width); BE(ihdr, 4, height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        private static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static void Chunk(Stream s, string kind, byte[] data)
        {
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, body, 0);
            data.CopyTo(body, 4);
            uint crc = 0xFFFFFFFF;
            foreach (byte v in body)
            {
                crc ^= v;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var head = new byte[4]; var tail = new byte[4];
            BE(head, 0, data.Length); BE(tail, 0, (int)~crc);
            s.Write(head, 0, 4); s.Write(body, 0, body.Length); s.Write(tail, 0, 4);
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored in this stub, whereas Unity keeps both and uses them for
        /// the depth buffer and colour format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        /// <summary>
        /// Always returns true here with nothing allocated, whereas Unity's Create makes the
        /// texture on the graphics device.
        /// </summary>
        public bool Create() { return true; }
        /// <summary>
        /// An empty body in this stub, whereas Unity frees the texture's graphics resources here.
        /// </summary>
        public void Release() { }
    }
}
