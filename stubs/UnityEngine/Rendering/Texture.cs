// Stand-in for UnityEngine's textures: Texture2D keeps its pixels in memory (rows from the bottom,
// as Unity does) and EncodeToPNG writes a real PNG of them; a RenderTexture holds nothing.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's textures with one Color32 array per Texture2D: the SetPixels32 overloads
    /// copy into it, ReadPixels writes opaque black into it, and EncodeToPNG passes it to
    /// PngEncoder, which flips the rows and wraps them in zlib-compressed PNG chunks.
    /// </summary>
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        BGRA32 = 14
    }

    public enum TextureWrapMode
    {
        /// <summary>
        /// Unity also defines Mirror and MirrorOnce; this stub has only Repeat and Clamp.
        /// </summary>
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        public virtual int width
        {
            get { return 0; }
        }

        public virtual int height
        {
            get { return 0; }
        }

        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>
    /// An in-memory image. Pixel (x, y) sits at index y * width + x, row 0 being the bottom row.
    /// </summary>
    public class Texture2D : Texture
    {
        private int pixelWidth;
        private int pixelHeight;
        private Color32[] pixels;
        private TextureFormat format;

        /// <summary>
        /// mipChain is ignored and only one level of pixels is kept; in Unity, passing true
        /// allocates a full mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            format = textureFormat;
        }

        public override int width
        {
            get { return pixelWidth; }
        }

        public override int height
        {
            get { return pixelHeight; }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > pixelWidth || y + blockHeight > pixelHeight)
            {
                throw new ArgumentException("Texture rectangle is out of bounds");
            }
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            }
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * pixelWidth + x, blockWidth);
            }
        }

        /// <summary>Uploads to the GPU in Unity; the pixels are already where they are read from here.</summary>
        public void Apply()
        {
        }

        /// <summary>Reallocates the texture; as in Unity, the old contents are not kept.</summary>
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            // hasMipMap is ignored, just as mipChain is in the constructor.
            Allocate(width, height);
            this.format = format;
            return true;
        }

        /// <summary>
        /// Copies a screen rectangle into the texture at (destX, destY). Nothing is ever rendered
        /// here, so the screen reads as opaque black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = Mathf.FloorToInt(source.width);
            int h = Mathf.FloorToInt(source.height);
            Color32 blank = new Color32(0, 0, 0, 255);
            for (int row = 0; row < h; row++)
            {
                int ty = destY + row;
                if (ty < 0 || ty >= pixelHeight)
                {
                    continue;
                }
                for (int col = 0; col < w; col++)
                {
                    int tx = destX + col;
                    if (tx >= 0 && tx < pixelWidth)
                    {
                        pixels[ty * pixelWidth + tx] = blank;
                    }
                }
            }
        }

        /// <summary>A PNG file of the pixels: RGB for formats without alpha, RGBA otherwise.</summary>
        public byte[] EncodeToPNG()
        {
            return PngEncoder.Encode(pixels, pixelWidth, pixelHeight, HasAlpha(format));
        }

        private void Allocate(int w, int h)
        {
            if (w < 0 || h < 0)
            {
                throw new ArgumentException("Texture dimensions must not be negative");
            }
            pixelWidth = w;
            pixelHeight = h;
            pixels = new Color32[w * h];
        }

        private static bool HasAlpha(TextureFormat f)
        {
            return f != TextureFormat.RGB24;
        }
    }

    /// <summary>A render target (the engine hands them to image effects); nothing is rendered into it.</summary>
    public class RenderTexture : Texture
    {
    }

    /// <summary>Writes 8-bit PNG files (IHDR, one zlib IDAT, IEND, each with its CRC).</summary>
    internal static class PngEncoder
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        public static byte[] Encode(Color32[] pixels, int width, int height, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            int stride = width * channels + 1;
            byte[] raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                // PNG rows go top to bottom; the texture's row 0 is the bottom one.
                int srcRow = height - 1 - row;
                int o = row * stride;
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[srcRow * width + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    if (alpha)
                    {
                        raw[o++] = c.a;
                    }
                }
            }

            byte[] compressed;
            using (MemoryStream zipped = new MemoryStream())
            {
                using (ZLibStream z = new ZLibStream(zipped, CompressionLevel.Optimal, true))
                {
                    z.Write(raw, 0, raw.Length);
                }
                compressed = zipped.ToArray();
            }

            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);

                byte[] header = new byte[13];
                WriteBigEndian(header, 0, (uint)width);
                WriteBigEndian(header, 4, (uint)height);
                header[8] = 8;
                header[9] = (byte)(alpha ? 6 : 2);
                header[10] = 0;
                header[11] = 0;
                header[12] = 0;
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", compressed);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] len = new byte[4];
            WriteBigEndian(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);

            byte[] typeAndData = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
            {
                typeAndData[i] = (byte)type[i];
            }
            Buffer.BlockCopy(data, 0, typeAndData, 4, data.Length);
            s.Write(typeAndData, 0, typeAndData.Length);

            byte[] crc = new byte[4];
            WriteBigEndian(crc, 0, Crc32(typeAndData));
            s.Write(crc, 0, 4);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++)
            {
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
