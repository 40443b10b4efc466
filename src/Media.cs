/*
 * Loads the character's model data from packed files in the plugin's Assets folder and serves
 * textures and icon sprites from files there on demand. Load must run before Model, and HasModel
 * is the only lookup that tolerates it not having run. Texture and Icon each cache their result by
 * name, so each file is read at most once per session. Textures also pick up hand-made mip levels
 * from sibling PNG files.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    public static class Media
    {
        public static string Assets
        {
            // Recomputed on every access from the plugin DLL's directory, so Plugin.Instance must
            // already be set.
            get { return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Assets"); }
        }

        /// <summary>
        /// Null until Load runs. Load replaces it whole, and later packs overwrite entries of the
        /// same role.
        /// </summary>
        private static Dictionary<string, ModelData> models;
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Deserialises one JSON file into T. The using block closes the stream even when parsing
        /// throws.
        /// </summary>
        public static T Read<T>(string path)
        {
            using (var f = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(f);
        }

        public static void Load()
        {
            var sw = Stopwatch.StartNew();
            // Unlike the two packs below, the base pack is loaded without an existence check.
            models = RMadaraPack.Load(Path.Combine(Assets, "RMadaraModels.bin"));
            var skinPack = Path.Combine(Assets, "RMadaraSkins.bin");
            // Entries are merged in order: base, then skins, then RMadaraSus.bin. The last pack
            // holding a role wins.
            if (File.Exists(skinPack))
                foreach (var kv in RMadaraPack.Load(skinPack)) models[kv.Key] = kv.Value;
            var sus = Path.Combine(Assets, "RMadaraSus.bin");
            if (File.Exists(sus))
                foreach (var kv in RMadaraPack.Load(sus)) models[kv.Key] = kv.Value;
            Plugin.Log.LogInfo("RMADARA_MEDIA models=" + string.Join(",", models.Keys.ToArray()) + " ms=" + sw.ElapsedMilliseconds);
        }

        public static bool HasModel(string role) { return models != null && models.ContainsKey(role); }

        public static ModelData Model(string role)
        {
            ModelData m;
            // An unknown role throws, naming the role, rather than returning null.
            if (!models.TryGetValue(role, out m))
                throw new InvalidDataException("Reanimated Madara model missing: " + role);
            return m;
        }

        // A texture named in the model data, looked for beside the other media
        // first and then under VFX. A missing file is cached as null.
        public static Texture2D Texture(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            Texture2D t;
            // A cached null is returned as is, so a file added after the first miss is not seen.
            if (textures.TryGetValue(file, out t)) return t;
            var path = Path.Combine(Assets, file);
            if (!File.Exists(path)) path = Path.Combine(Assets, "VFX", file);
            if (!File.Exists(path)) return textures[file] = null;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image. This
            // constructor gives a mip chain, which LoadAuthoredMips then fills.
            t = new Texture2D(2, 2);
            ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Repeat;
            LoadAuthoredMips(t, path);
            return textures[file] = t;
        }

        // Level n of the mip chain comes from `<file>.mipN.png` beside the
        // texture; a level of the wrong dimensions is skipped and logged.
        private static void LoadAuthoredMips(Texture2D t, string path)
        {
            if (t.mipmapCount < 2) return;
            // Drops the last four characters, the extension. For example "Assets/fire.png" becomes
            // "Assets/fire", so level 1 is read from "Assets/fire.mip1.png".
            var name = path.Substring(0, path.Length - 4);
            int loaded = 0;
            for (int m = 1; m < t.mipmapCount; m++)
            {
                var mp = name + ".mip" + m + ".png";
                // Stops at the first missing level, so levels after a gap are never read.
                if (!File.Exists(mp)) break;
                var level = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(level, File.ReadAllBytes(mp));
                // The expected size halves per level and floors at 1. A 256x128 texture needs
                // 32x16 at level 3, and 1x1 at level 8.
                int w = Mathf.Max(1, t.width >> m), h = Mathf.Max(1, t.height >> m);
                if (level.width == w && level.height == h)
                {
                    t.SetPixels32(level.GetPixels32(), m);
                    loaded++;
                }
                else Plugin.Log?.LogWarning("RMADARA_MIPS size mismatch " + mp);
                Object.Destroy(level);
            }
            if (loaded > 0)
            {
                // Passing false keeps Apply from regenerating mips over the levels just written.
                t.Apply(false);
                Plugin.Log?.LogInfo("RMADARA_MIPS " + Path.GetFileName(path) + " levels=" + loaded + " of " + (t.mipmapCount - 1) + " fmt=" + t.format);
            }
        }

        public static Sprite Icon(string role)
        {
            Sprite s;
            if (icons.TryGetValue(role, out s)) return s;
            var path = Path.Combine(Assets, "Icons", role + ".png");
            // With no icon file, a generated placeholder texture is used instead.
            var t = File.Exists(path) ? new Texture2D(2, 2) : PlaceholderIcons.Make(role);
            if (File.Exists(path)) ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Clamp;
            // Crops a centred square. For example, a 200x120 image gives r=120 and a rect starting
            // at (40, 0).
            var r = Mathf.Min(t.width, t.height);
            return icons[role] = Sprite.Create(t, new Rect((t.width - r) / 2, (t.height - r) / 2, r, r), Vector2.one * 0.5f);
        }
    }

    public static class PlaceholderIcons
    {
        public static Texture2D Make(string role)
        {
            // Draws a filled disc on a dark square. The disc's radius is sqrt(0.30), about 0.55 of
            // the half-width, roughly 35 px.
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    var dx = (x - 63.5f) / 63.5f; var dy = (y - 63.5f) / 63.5f;
                    var inDisc = dx * dx + dy * dy < 0.30f;
                    px[y * 128 + x] = inDisc ? new Color(0.9f, 0.15f, 0.12f) : new Color(0.12f, 0.05f, 0.05f);
                }
            t.SetPixels(px);
            t.Apply();
            // Icon caches the sprite it builds from this texture, so this warning appears once per
            // role.
            Plugin.Log.LogWarning("RMADARA_ICON missing " + role + " (placeholder used)");
            return t;
        }
    }
}
