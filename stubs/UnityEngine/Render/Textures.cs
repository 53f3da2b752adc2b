// Stand-in for Unity's textures, render textures, sprites, fonts, PNG encoding and NativeArray (engine stand-in: CPU pixel buffers).
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }

    /// <summary>
    /// width x height pixels, row 0 at the bottom: RGBA bytes for 8-bit formats, four floats for float ones.
    /// A clear is kept as one colour until a pixel is needed, so clearing a frame costs nothing.
    /// </summary>
    public class Texture : Object
    {
        internal readonly int w, h;
        readonly bool hdr;
        byte[] bytes;
        float[] floats;
        bool pending = true;
        Color fill;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        internal Texture(int width, int height, bool hdr) { w = width; h = height; this.hdr = hdr; }

        public int width => w;
        public int height => h;

        internal void Fill(Color c) { pending = true; fill = hdr ? c : (Color)(Color32)c; }

        internal void Free() { bytes = null; floats = null; pending = true; fill = default; }

        internal void Ready()
        {
            if (hdr) floats ??= new float[w * h * 4]; else bytes ??= new byte[w * h * 4];
            if (!pending) return;
            pending = false;
            if (hdr) for (int i = 0; i < floats.Length; i += 4) { floats[i] = fill.r; floats[i + 1] = fill.g; floats[i + 2] = fill.b; floats[i + 3] = fill.a; }
            else
            {
                Color32 c = fill;
                MemoryMarshal.Cast<byte, int>(bytes.AsSpan()).Fill(BitConverter.ToInt32([c.r, c.g, c.b, c.a]));
            }
        }

        Color Get(int i) => hdr
            ? new Color(floats[4 * i], floats[4 * i + 1], floats[4 * i + 2], floats[4 * i + 3])
            : new Color32(bytes[4 * i], bytes[4 * i + 1], bytes[4 * i + 2], bytes[4 * i + 3]);

        internal void Set(int i, Color c)
        {
            if (hdr) { floats[4 * i] = c.r; floats[4 * i + 1] = c.g; floats[4 * i + 2] = c.b; floats[4 * i + 3] = c.a; return; }
            Color32 b = c;
            bytes[4 * i] = b.r; bytes[4 * i + 1] = b.g; bytes[4 * i + 2] = b.b; bytes[4 * i + 3] = b.a;
        }

        /// <summary>dst = src scaled to dst's size (nearest pixel), or lerp(src, to, t) when 'to' is given.</summary>
        internal static void Draw(Texture src, Texture dst, Texture to = null, float t = 0f)
        {
            if (src.pending && (to == null || to.pending)) { dst.Fill(to == null ? src.fill : Color.Lerp(src.fill, to.fill, t)); return; }
            src.Ready(); to?.Ready(); dst.Ready();
            if (to == null && !src.hdr && !dst.hdr && src.w == dst.w && src.h == dst.h) { src.bytes.CopyTo(dst.bytes, 0); return; }
            for (int y = 0; y < dst.h; y++)
                for (int x = 0; x < dst.w; x++)
                {
                    Color c = src.Get(y * src.h / dst.h * src.w + x * src.w / dst.w);
                    if (to != null) c = Color.Lerp(c, to.Get(y * to.h / dst.h * to.w + x * to.w / dst.w), t);
                    dst.Set(y * dst.w + x, c);
                }
        }

        /// <summary>Copies a rw x rh block of src at (sx, sy) to (dx, dy) here; parts outside either texture are skipped.</summary>
        internal void CopyFrom(Texture src, int sx, int sy, int rw, int rh, int dx, int dy)
        {
            if (src.pending && sx == 0 && sy == 0 && dx == 0 && dy == 0 && rw >= w && rh >= h) { Fill(src.fill); return; }
            src.Ready(); Ready();
            for (int y = 0; y < rh; y++)
                for (int x = 0; x < rw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = dx + x, ty = dy + y;
                    if (fx >= 0 && fy >= 0 && fx < src.w && fy < src.h && tx >= 0 && ty >= 0 && tx < w && ty < h)
                        Set(ty * w + tx, src.Get(fy * src.w + fx));
                }
        }

        /// <summary>The pixels as 8-bit RGBA, rows from the bottom (what a readback returns).</summary>
        internal byte[] Rgba()
        {
            Ready();
            if (!hdr) return (byte[])bytes.Clone();
            var b = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                Color32 c = Get(i);
                b[4 * i] = c.r; b[4 * i + 1] = c.g; b[4 * i + 2] = c.b; b[4 * i + 3] = c.a;
            }
            return b;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        /// <summary>
        /// Both the format and the mip chain are ignored: every Texture2D here holds 8-bit RGBA
        /// with a single level, whereas Unity allocates the requested format and mips.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height, false) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                white.Fill(new Color(1f, 1f, 1f, 1f));
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Ready();
            Set(y * w + x, color);
        }

        /// <summary>
        /// Empty here: the CPU pixels are the only copy, so SetPixel changes are seen at once,
        /// whereas Unity needs Apply to upload them to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Reads from RenderTexture.active, or the screen when none is active.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) =>
            CopyFrom(RenderTexture.active != null ? RenderTexture.active : Camera.ScreenTarget,
                (int)source.x, (int)source.y, (int)source.width, (int)source.height, destX, destY);

        /// <summary>
        /// Gives a copy of the pixels, so changes to it don't reach the texture, unlike Unity,
        /// whose returned array views the texture's own data.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => NativeArray<T>.Over(Rgba());
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int antiAliasing = 1;

        /// <summary>
        /// Depth and readWrite are ignored; any format but ARGB32 is stored as floats.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : base(width, height, format != RenderTextureFormat.ARGB32) { }

        /// <summary>
        /// Allocates nothing and always succeeds; storage appears on first pixel use.
        /// </summary>
        public bool Create() => true;

        public void Release() => Free();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; }
        public Rect rect { get; }
        public Rect textureRect => rect;
        public bool packed => false;
    }

    public sealed class Font : Object
    {
        public bool dynamic => true;

        /// <summary>
        /// The size is ignored and only the first name is kept; no OS font is loaded, unlike Unity.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new() { name = fontNames.Length > 0 ? fontNames[0] : "Arial" };
    }

    public static class ImageConversion
    {
        /// <summary>A PNG of 8-bit RGBA pixels given bottom row first (as Unity's are); thread-safe.</summary>
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height)
        {
            // The format argument is ignored: the input is always read as 8-bit RGBA, four bytes
            // per pixel, while Unity encodes according to the given format.
            int w = (int)width, h = (int)height, stride = w * 4;
            // PNG rows run top-down, each after a filter byte (0: none).
            var raw = new byte[(stride + 1) * h];
            for (int y = 0; y < h; y++) Buffer.BlockCopy(array, (h - 1 - y) * stride, raw, y * (stride + 1) + 1, stride);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            var png = new MemoryStream();
            png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            var head = new byte[13];
            Be(head, 0, (uint)w); Be(head, 4, (uint)h);
            head[8] = 8; head[9] = 6; // 8 bits per channel, RGBA
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", []);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[data.Length + 12];
            Be(b, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            Be(b, 8 + data.Length, Crc.Of(b.AsSpan(4, data.Length + 4)));
            s.Write(b);
        }

        static void Be(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    }

    /// <summary>CRC-32 (PNG chunks; also the stable hash behind StringToHash and PropertyToID).</summary>
    internal static class Crc
    {
        static readonly uint[] Table = Make();

        static uint[] Make()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        internal static uint Of(ReadOnlySpan<byte> data)
        {
            uint c = ~0u;
            foreach (byte b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            return ~c;
        }

        internal static int Of(string s) => (int)Of(System.Text.Encoding.UTF8.GetBytes(s));
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 4 }
}

namespace Unity.Collections
{
    /// <summary>A managed array standing in for native memory.</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        internal NativeArray(T[] array) => items = array;
        /// <summary>Bytes seen as T (shared when T is byte).</summary>
        internal static NativeArray<T> Over(byte[] data) => new((object)data as T[] ?? MemoryMarshal.Cast<byte, T>(data).ToArray());
        public void CopyTo(T[] array) => Array.Copy(items, array, items.Length);
    }
}
