using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrigadeModMenu
{
    internal static partial class HudRecording
    {
        /// <summary>
        /// The picture table LoadOnce reads: the count, then for each picture its name, width,
        /// height, pivot (normalised to the rect), pixels per unit, border and raw RGBA32 pixels.
        /// </summary>
        private static void WriteSprites(BinaryWriter o, List<Sprite> sprites)
        {
            o.Write(sprites.Count);
            foreach (var s in sprites)
            {
                var rect = s.rect;
                o.Write(s.name ?? "");
                o.Write((int)rect.width);
                o.Write((int)rect.height);
                V2(o, new Vector2(s.pivot.x / rect.width, s.pivot.y / rect.height));
                o.Write(s.pixelsPerUnit);
                var b = s.border;
                o.Write(b.x);
                o.Write(b.y);
                o.Write(b.z);
                o.Write(b.w);
                var px = Pixels(s);
                o.Write(px.Length);
                o.Write(px);
            }
        }

        /// <summary>
        /// The sprite's rect as raw RGBA32. The game's textures are not readable, so the texture is
        /// drawn into a temporary render texture and its pixels read back from there. A picture
        /// that can't be read gives no bytes, which LoadOnce turns into an empty slot.
        /// </summary>
        private static byte[] Pixels(Sprite s)
        {
            var prev = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                var tex = s.texture;
                var r = s.textureRect;
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                copy.Apply();
                var bytes = copy.GetRawTextureData();
                Object.Destroy(copy);
                return bytes;
            }
            catch (System.Exception e)
            {
                ModMenuMod.Log.Warning($"HUD picture {s.name}: {e.Message}");
                return new byte[0];
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
