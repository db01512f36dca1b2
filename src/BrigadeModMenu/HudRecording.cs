/*
 * Records a Unity UI tree to a binary file and later rebuilds copies of it as new GameObjects
 * using sprites taken from that file. Save walks the tree depth-first through WriteNode, and a
 * Writer gives each distinct sprite an index. The file holds a header tag and Application.version,
 * then the sprite table written by WriteSprites, then the node stream. LoadOnce reads the file
 * back, turns the pixel data into textures and sprites, fills ByName and keeps the node bytes in
 * _nodes. Build and ReadNode replay those bytes in exactly the field order WriteNode wrote, so the
 * two must change together. Dump writes a plain-text outline instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrigadeModMenu
{
    // v8: the HUD's layout tree, plus every text's string-table entry; v7 recordings stay readable.
    internal static partial class HudRecording
    {
        /// <summary>
        /// Sprites rebuilt by LoadOnce, keyed by name; when two entries share a name the first is
        /// kept, and the map is cleared on Save and on every reload.
        /// </summary>
        private static readonly Dictionary<string, Sprite> ByName = new();
        private static readonly Dictionary<string, TMP_FontAsset> Fonts = new();
        /// <summary>
        /// A name looked up once is not searched again, even when nothing was found (stored as
        /// null) or the material has since been collected.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new();
        /// <summary>
        /// Files with this tag carry a table string and a key string after each text block; files
        /// with OldMagic do not.
        /// </summary>
        private const string Magic = "BMMHUD8";
        private const string OldMagic = "BMMHUD7";
        /// <summary>
        /// Set from the header by LoadOnce; tells ReadNode whether to read the two key strings
        /// after each text block.
        /// </summary>
        private static bool _hasKeys;
        /// <summary>
        /// Indexed by the sprite ids in the node stream; an entry is null where the stored pixel
        /// data was invalid.
        /// </summary>
        private static List<Sprite> _sprites;
        /// <summary>
        /// Node stream that follows the sprite table; null until LoadOnce succeeds and again after
        /// Save.
        /// </summary>
        private static byte[] _nodes;

        internal static string Path => System.IO.Path.Combine(Paths.ConfigPath, "BrigadeModMenu_hud.bin");

        /// <summary>
        /// Returns true only for the current tag with a matching game version; an OldMagic file
        /// reports false here even though LoadOnce can still read it, and any read error also gives
        /// false.
        /// </summary>
        public static bool IsCurrent()
        {
            try
            {
                if (!File.Exists(Path)) return false;
                using var r = new BinaryReader(File.OpenRead(Path));
                return r.ReadString() == Magic && r.ReadString() == Application.version;
            }
            catch
            {
                return false;
            }
        }

        public static void Save(Transform root, IEnumerable<string> extraSprites)
        {
            // The nodes go to memory first, because the sprite table they refer to must come
            // before them in the file and is complete only after the whole tree is walked.
            var body = new MemoryStream();
            var w = new Writer(new BinaryWriter(body));
            // Icons live outside the HUD (shop items, team cards); the list names the ones to keep.
            var wanted = new HashSet<string>(extraSprites);
            // The extra sprites get the lowest ids; Remove makes each name count once even when
            // several loaded sprites share it, and names with no loaded sprite are skipped.
            if (wanted.Count > 0)
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && wanted.Remove(s.name)) w.Sprite(s);
            var count = 0;
            WriteNode(w, root, ref count);
            // Pushes buffered bytes into body so ToArray below holds the whole node stream.
            w.Out.Flush();

            using var file = new BinaryWriter(File.Create(Path));
            file.Write(Magic);
            file.Write(Application.version);
            WriteSprites(file, w.Sprites);
            file.Write(body.ToArray());
            ModMenuMod.Log.Msg($"recorded the mission HUD for the layout editor ({count} objects, {w.Sprites.Count} pictures)");
            // Drops the loaded state so the next LoadOnce reads the file just written.
            _nodes = null;
            _sprites = null;
            ByName.Clear();
        }

        // True when a wanted picture is absent from the recording but loaded in the game now.
        public static bool MissesLoaded(ICollection<string> wanted)
        {
            // Also false when the recording cannot be loaded, so callers cannot tell that case
            // from a complete recording.
            if (wanted.Count == 0 || !LoadOnce()) return false;
            var missing = new HashSet<string>();
            foreach (var name in wanted)
                if (!ByName.ContainsKey(name)) missing.Add(name);
            if (missing.Count == 0) return false;
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && missing.Contains(s.name)) return true;
            return false;
        }

        /// <summary>
        /// Gives every distinct sprite one id, which is its position in Sprites: the first sprite
        /// met gets 0, the same sprite again returns 0, the next new one gets 1.
        /// </summary>
        private sealed class Writer
        {
            public readonly BinaryWriter Out;
            public readonly Dictionary<IntPtr, int> SpriteIds = new();
            public readonly List<Sprite> Sprites = new();

            public Writer(BinaryWriter w)
            {
                Out = w;
            }

            public int Sprite(Sprite s)
            {
                // -1 stands for no sprite; the range check in ReadNode turns it into a null
                // sprite.
                if (s == null) return -1;
                // Keyed by the native pointer, so separate wrapper objects for the same sprite
                // share one id.
                if (SpriteIds.TryGetValue(s.Pointer, out var id)) return id;
                id = Sprites.Count;
                Sprites.Add(s);
                SpriteIds[s.Pointer] = id;
                return id;
            }
        }

        /// <summary>
        /// Writes one node, then its active children, in pre-order: name, RectTransform flag with
        /// five vectors, scale, rotation, image block, text block, alpha, RectMask2D flag, Mask
        /// flag with its setting, child count. count tallies every node written.
        /// </summary>
        private static void WriteNode(Writer w, Transform t, ref int count)
        {
            count++;
            var o = w.Out;
            var r = t.GetComponent<RectTransform>();
            o.Write(t.name);
            o.Write(r != null);
            if (r != null)
            {
                V2(o, r.anchorMin);
                V2(o, r.anchorMax);
                V2(o, r.pivot);
                V2(o, r.anchoredPosition);
                V2(o, r.sizeDelta);
            }
            // Only the x and y scale and the z rotation are stored; ReadNode rebuilds them with
            // scale z 1 and rotation x and y 0.
            V2(o, new Vector2(t.localScale.x, t.localScale.y));
            o.Write(t.localEulerAngles.z);

            var img = t.GetComponent<Image>();
            // The flag is written in both cases so the reader knows whether an image block
            // follows; a disabled Image is recorded as absent.
            o.Write(img != null && img.enabled);
            if (img != null && img.enabled)
            {
                o.Write(w.Sprite(img.sprite));
                o.Write((int)img.type);
                Col(o, img.color);
                o.Write((int)img.fillMethod);
                o.Write(img.fillAmount);
                o.Write(img.fillOrigin);
                o.Write(img.fillClockwise);
                o.Write(img.preserveAspect);
                o.Write(img.pixelsPerUnitMultiplier);
                o.Write(img.fillCenter);
            }

            var text = t.GetComponent<TMP_Text>();
            o.Write(text != null && text.enabled);
            if (text != null && text.enabled)
            {
                o.Write(text.text ?? "");
                // Font and material are stored by name only; ReadNode finds them again among the
                // assets loaded at rebuild time.
                o.Write(text.font != null ? text.font.name : "");
                o.Write(text.fontSharedMaterial != null ? text.fontSharedMaterial.name : "");
                o.Write(text.fontSize);
                o.Write(text.enableAutoSizing);
                o.Write(text.fontSizeMin);
                o.Write(text.fontSizeMax);
                Col(o, text.color);
                o.Write((int)text.alignment);
                o.Write((int)text.fontStyle);
                o.Write((int)text.textWrappingMode);
                o.Write((int)text.overflowMode);
                o.Write(text.characterSpacing);
                o.Write(text.lineSpacing);
                o.Write(text.richText);
                // The game keeps the key with the text, so the text can be translated again on rebuild.
                var table = "";
                var key = "";
                try
                {
                    var loc = t.GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>();
                    var l = loc != null ? loc.StringReference : null;
                    if (l != null)
                    {
                        table = l.TableReference.TableCollectionName ?? "";
                        key = l.TableEntryReference.Key;
                        // A reference held only by numeric id is stored as "#" plus the id, e.g.
                        // KeyId 4711 becomes "#4711", which Localized parses back.
                        if (string.IsNullOrEmpty(key) && l.TableEntryReference.KeyId != 0)
                            key = "#" + l.TableEntryReference.KeyId;
                    }
                }
                catch
                {
                }
                o.Write(table);
                o.Write(key ?? "");
            }

            var canvas = t.GetComponent<CanvasGroup>();
            // A node without a CanvasGroup is recorded as fully opaque.
            o.Write(canvas != null ? canvas.alpha : 1f);
            o.Write(t.GetComponent<RectMask2D>() != null);
            var mask = t.GetComponent<Mask>();
            o.Write(mask != null);
            if (mask != null) o.Write(mask.showMaskGraphic);

            // Children whose own active flag is off are left out with their subtrees, and the
            // count written is the filtered one, so the reader reads exactly these.
            var kids = new List<Transform>();
            for (var i = 0; i < t.childCount; i++)
                if (t.GetChild(i).gameObject.activeSelf) kids.Add(t.GetChild(i));
            o.Write(kids.Count);
            foreach (var k in kids) WriteNode(w, k, ref count);
        }

        private static void V2(BinaryWriter o, Vector2 v)
        {
            o.Write(v.x);
            o.Write(v.y);
        }

        private static void Col(BinaryWriter o, Color c)
        {
            o.Write(c.r);
            o.Write(c.g);
            o.Write(c.b);
            o.Write(c.a);
        }

        // A readable outline of the HUD tree, for checking the recorded layout by eye.
        public static void Dump(Transform root)
        {
            var sb = new StringBuilder();
            Walk(root, 0, sb);
            // The outline goes next to the recording, with the same name and a .txt extension.
            File.WriteAllText(System.IO.Path.ChangeExtension(Path, ".txt"), sb.ToString());
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            // Stops below depth 18, so with the root at 0 at most 19 levels are printed; an
            // inactive object hides its whole subtree.
            if (depth > 18 || !t.gameObject.activeSelf) return;
            var r = t.GetComponent<RectTransform>();
            sb.Append(' ', depth * 2).Append(t.name);
            if (r != null)
                sb.Append(FormattableString.Invariant($" a({r.anchorMin.x:0.##},{r.anchorMin.y:0.##})-({r.anchorMax.x:0.##},{r.anchorMax.y:0.##}) p({r.pivot.x:0.##},{r.pivot.y:0.##}) pos({r.anchoredPosition.x:0},{r.anchoredPosition.y:0}) size({r.sizeDelta.x:0},{r.sizeDelta.y:0}) s{t.localScale.x:0.##}"));
            var img = t.GetComponent<Image>();
            if (img != null && img.enabled) sb.Append(FormattableString.Invariant($"  img[{img.sprite?.name} {img.type} a={img.color.a:0.##}]"));
            var txt = t.GetComponent<TMP_Text>();
            // Line breaks in the text become spaces so each object stays on one outline line.
            if (txt != null && txt.enabled) sb.Append($"  text[\"{(txt.text ?? "").Replace('\n', ' ')}\"]");
            var cg = t.GetComponent<CanvasGroup>();
            if (cg != null) sb.Append(FormattableString.Invariant($"  alpha={cg.alpha:0.##}"));
            sb.AppendLine();
            for (var i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, sb);
        }

        public static Sprite Named(string name)
        {
            // Null when nothing can be loaded, the name is not in the recording, or the rebuilt
            // sprite was collected.
            return LoadOnce() && ByName.TryGetValue(name, out var s) && s != null && !s.WasCollected ? s : null;
        }

        // A fresh copy of the recorded HUD, with the game's own sprites and text; every call builds new objects.
        public static RectTransform Build(RectTransform parent)
        {
            // Each call reads _nodes with a new reader, so repeated calls produce independent
            // copies.
            if (!LoadOnce()) return null;
            using var r = new BinaryReader(new MemoryStream(_nodes));
            return ReadNode(r, parent, true);
        }

        private static bool LoadOnce()
        {
            // Sprites made from the recording can be collected; if any was, the file is read again.
            if (_nodes != null && _sprites != null && _sprites.TrueForAll(s => s is null || !s.WasCollected)) return true;
            try
            {
                if (!File.Exists(Path)) return false;
                using var r = new BinaryReader(File.OpenRead(Path));
                var magic = r.ReadString();
                // Any other tag, including an empty or damaged file, makes the recording count as
                // absent.
                if (magic != Magic && magic != OldMagic) return false;
                _hasKeys = magic == Magic;
                // The version is not compared here, so a recording from another game version still
                // loads; IsCurrent is the check for that.
                r.ReadString(); // version
                // Each sprite entry: name, width, height, pivot, pixels per unit, four border
                // values, then a byte count and the raw bytes.
                var count = r.ReadInt32();
                var sprites = new List<Sprite>(count);
                // The map is filled again with the fresh sprites, none of the collected ones kept.
                ByName.Clear();
                for (var i = 0; i < count; i++)
                {
                    var name = r.ReadString();
                    int w = r.ReadInt32(), h = r.ReadInt32();
                    var pivot = new Vector2(r.ReadSingle(), r.ReadSingle());
                    var ppu = r.ReadSingle();
                    var border = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var px = r.ReadBytes(r.ReadInt32());
                    // RGBA32 uses 4 bytes per pixel, so a 32×16 sprite needs 2048 bytes; a
                    // mismatch or a non-positive size adds a null so later ids still match their
                    // indices.
                    if (w <= 0 || h <= 0 || px.Length != w * h * 4)
                    {
                        sprites.Add(null);
                        continue;
                    }

                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    // Pinning gives LoadRawTextureData a fixed address for the managed byte array
                    // during the copy.
                    var pin = GCHandle.Alloc(px, GCHandleType.Pinned);
                    try
                    {
                        tex.LoadRawTextureData(pin.AddrOfPinnedObject(), px.Length);
                    }
                    finally
                    {
                        pin.Free();
                    }

                    tex.Apply();
                    // HideAndDontSave keeps these objects out of the hierarchy, out of saving and
                    // out of unused-asset unloading.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    // Restoring the border lets sliced images keep their nine-slice edges.
                    var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, ppu, 0, SpriteMeshType.FullRect, border);
                    sprite.name = name;
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                    sprites.Add(sprite);
                    if (!ByName.ContainsKey(name)) ByName[name] = sprite;
                }

                // Everything after the sprite table is the node stream, kept in memory so Build
                // can replay it any number of times.
                var m = new MemoryStream();
                r.BaseStream.CopyTo(m);
                _sprites = sprites;
                _nodes = m.ToArray();
                return true;
            }
            catch (Exception e)
            {
                ModMenuMod.Log.Warning("recorded HUD: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Mirrors WriteNode field by field; every node gets a RectTransform, even one recorded
        /// without it, and pictures and texts do not take clicks.
        /// </summary>
        private static RectTransform ReadNode(BinaryReader r, Transform parent, bool isRoot)
        {
            var go = new GameObject(r.ReadString());
            var rt = go.AddComponent<RectTransform>();
            // worldPositionStays false means the local values set below are used as they are.
            rt.SetParent(parent, false);
            var hasRect = r.ReadBoolean();
            var am = default(Vector2);
            var ax = default(Vector2);
            var pivot = default(Vector2);
            var pos = default(Vector2);
            var size = default(Vector2);
            if (hasRect)
            {
                am = V2(r);
                ax = V2(r);
                pivot = V2(r);
                pos = V2(r);
                size = V2(r);
            }

            var scale = V2(r);
            var zRot = r.ReadSingle();
            // The root is stretched to fill its parent with zero offsets, and its recorded rect,
            // scale and rotation are ignored; a node without a recorded rect keeps the defaults.
            if (isRoot)
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            else if (hasRect)
            {
                rt.anchorMin = am;
                rt.anchorMax = ax;
                rt.pivot = pivot;
                rt.anchoredPosition = pos;
                rt.sizeDelta = size;
                rt.localScale = new Vector3(scale.x, scale.y, 1);
                rt.localEulerAngles = new Vector3(0, 0, zRot);
            }

            if (r.ReadBoolean())
            {
                var id = r.ReadInt32();
                var img = go.AddComponent<Image>();
                // An id of -1 or one past the table's end gives no sprite.
                img.sprite = id >= 0 && id < _sprites.Count ? _sprites[id] : null;
                img.type = (Image.Type)r.ReadInt32();
                img.color = Col(r);
                img.fillMethod = (Image.FillMethod)r.ReadInt32();
                img.fillAmount = r.ReadSingle();
                img.fillOrigin = r.ReadInt32();
                img.fillClockwise = r.ReadBoolean();
                img.preserveAspect = r.ReadBoolean();
                img.pixelsPerUnitMultiplier = r.ReadSingle();
                img.fillCenter = r.ReadBoolean();
                img.raycastTarget = false;
            }

            if (r.ReadBoolean())
            {
                var txt = go.AddComponent<TextMeshProUGUI>();
                // The text is kept aside until after translation, since the font choice below
                // depends on the final string.
                var text = r.ReadString();
                var font = Font(r.ReadString());
                var material = MaterialNamed(r.ReadString());
                txt.fontSize = r.ReadSingle();
                txt.enableAutoSizing = r.ReadBoolean();
                txt.fontSizeMin = r.ReadSingle();
                txt.fontSizeMax = r.ReadSingle();
                txt.color = Col(r);
                txt.alignment = (TextAlignmentOptions)r.ReadInt32();
                txt.fontStyle = (FontStyles)r.ReadInt32();
                txt.textWrappingMode = (TextWrappingModes)r.ReadInt32();
                txt.overflowMode = (TextOverflowModes)r.ReadInt32();
                txt.characterSpacing = r.ReadSingle();
                txt.lineSpacing = r.ReadSingle();
                txt.richText = r.ReadBoolean();
                txt.raycastTarget = false;
                // The recording holds each text's table and key, so the text is looked up again
                // in the current language; without a match the recorded text stays.
                if (_hasKeys)
                {
                    // e.g. a key "#42" looks up entry id 42 in the named table; a null result
                    // keeps the recorded text.
                    text = Localized(r.ReadString(), r.ReadString()) ?? text;
                }
                text = Ours(go.name, text);
                txt.text = text;
                // The recorded font stays where it can draw the text; otherwise the language's font is used.
                if (font != null && Lang.CanDraw(font, text))
                {
                    txt.font = font;
                    txt.fontSharedMaterial = material != null && SameAtlas(material, font)
                        ? material : font.material;
                }
                else
                {
                    // Falls back to the recorded font if Lang.FontFor gives none; if both are null
                    // the component keeps its default font.
                    var f = Lang.FontFor(text) ?? font;
                    if (f != null)
                    {
                        txt.font = f;
                        txt.fontSharedMaterial = f.material;
                    }
                }
            }

            var alpha = r.ReadSingle();
            // Values of 0.999 and above count as opaque, so no CanvasGroup is added for them.
            if (alpha < 0.999f) go.AddComponent<CanvasGroup>().alpha = alpha;
            if (r.ReadBoolean()) go.AddComponent<RectMask2D>();
            if (r.ReadBoolean())
            {
                // The setting is read in any case to keep the stream aligned; a Mask is added only
                // where this node has an Image.
                var graphic = r.ReadBoolean();
                if (go.GetComponent<Image>() != null)
                    go.AddComponent<Mask>().showMaskGraphic = graphic;
            }

            var n = r.ReadInt32();
            for (var i = 0; i < n; i++) ReadNode(r, rt, false);
            return rt;
        }

        // Looks up a text in the game's string tables, in the current language.
        private static string Localized(string table, string key)
        {
            // Null for an empty table or key, a missing table or entry, or any exception, so the
            // caller keeps its own text.
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(key)) return null;
            try
            {
                var tables = UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase;
                var strings = tables.GetTable(table, null);
                if (strings == null) return null;
                // "#" followed by digits is an id lookup; a key such as "#abc" fails the parse and
                // is looked up by name.
                var entry = key.StartsWith("#") && long.TryParse(key.Substring(1), out var id)
                    ? strings.GetEntry(id)
                    : strings.GetEntry(key);
                var value = entry?.Value;
                // An empty entry, or one still holding "{...}" placeholders, leaves the caller's text.
                return string.IsNullOrEmpty(value) || value.Contains("{") ? null : value;
            }
            catch
            {
                return null;
            }
        }

        // The recorded "Teammate n" labels, shown in the player's language.
        private static string Ours(string name, string text)
        {
            // e.g. "Teammate 3" on a PlayerName_Text node becomes Lang.T("Teammate") + " 3"; other
            // nodes and texts pass through unchanged.
            if (name == "PlayerName_Text" && text.StartsWith("Teammate "))
                return Lang.T("Teammate") + text.Substring("Teammate".Length);
            return text;
        }

        private static bool SameAtlas(Material material, TMP_FontAsset font)
        {
            try
            {
                // Compares native pointers, so the material counts only when it samples the font's
                // own atlas texture; any exception gives false.
                return font.atlasTexture != null && material.mainTexture != null
                    && material.mainTexture.Pointer == font.atlasTexture.Pointer;
            }
            catch
            {
                return false;
            }
        }

        // A loaded font asset by name, cached.
        private static TMP_FontAsset Font(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A cached font is reused while alive; otherwise the loaded fonts are searched again,
            // and a name that is not found is not cached.
            if (Fonts.TryGetValue(name, out var f) && f != null && !f.WasCollected) return f;
            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (font != null && font.name == name) return Fonts[name] = font;
            return null;
        }

        private static Material MaterialNamed(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Materials.TryGetValue(name, out var m)) return m != null && !m.WasCollected ? m : null;
            Material found = null;
            foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
                if (mat != null && mat.name == name)
                {
                    found = mat;
                    break;
                }
            return Materials[name] = found;
        }

        private static Vector2 V2(BinaryReader r)
        {
            return new Vector2(r.ReadSingle(), r.ReadSingle());
        }

        private static Color Col(BinaryReader r)
        {
            return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
    }
}
