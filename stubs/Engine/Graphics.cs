// Stand-in for the Unity engine's textures, sprites, materials and GPU copies, written for this
// project's callers. Textures hold real RGBA pixels (row 0 at the bottom); a texture made by the
// game is not readable from script, as on a real GPU, so reading it takes a blit into a render
// texture and ReadPixels.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal Color32[] Pixels = Array.Empty<Color32>();
        public int width { get; protected set; }
        public int height { get; protected set; }

        internal Color32 At(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        /// <summary>False for textures the game loads: only the GPU holds their pixels.</summary>
        public bool isReadable { get; set; } = true;

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable");
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])Pixels.Clone();
        }

        /// <summary>Raw RGBA32 bytes, four a pixel, bottom row first.</summary>
        public void LoadRawTextureData(IntPtr data, int size)
        {
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            for (var i = 0; i < Pixels.Length && i * 4 + 3 < size; i++)
                Pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            var bytes = new byte[Pixels.Length * 4];
            for (var i = 0; i < Pixels.Length; i++)
            {
                bytes[i * 4] = Pixels[i].r; bytes[i * 4 + 1] = Pixels[i].g;
                bytes[i * 4 + 2] = Pixels[i].b; bytes[i * 4 + 3] = Pixels[i].a;
            }
            return bytes;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Copies a block of the active render texture into this one, at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("no active render texture");
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < width && ty < height) Pixels[ty * width + tx] = from.At((int)source.x + x, (int)source.y + y);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture? active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Draws the whole source over the whole destination (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.At(x * source.width / dest.width, y * source.height / dest.height);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new()
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
    }

    public class Material : Object
    {
        public Texture? mainTexture { get; set; }
    }
}
