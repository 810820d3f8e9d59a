/*
 * Caches textures on disk between launches, under a folder named after the plugin assembly's last
 * write time, so each rebuilt assembly starts with an empty cache. Save records a key-to-name
 * mapping in memory and queues one background write per distinct name. WriteIndex must run after
 * the saves so that the mappings reach index.txt, because LoadAll finds files only through that
 * index. LoadAll reads and inflates the files in parallel, then builds the Texture2D objects one
 * by one on the calling thread and returns them keyed by the requested keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace BackroomsLevel0
{
    /// <summary>
    /// Disk cache of textures.  Save reads a texture back from the GPU and writes
    /// its raw RGBA pixels, together with its sampler settings, to a deflated .tex
    /// file on a background task.  LoadAll rebuilds the textures on the next
    /// launch, compressing again those that came from a compressed source.  An
    /// index file maps each key to its file.
    /// </summary>
    internal static class TexCache
    {
        private static string Dir
        {
            get
            {
                // The folder is worked out once and kept in dir, so the sweep of other folders
                // under the root runs only on the first access. If creating the folder fails, the
                // path is still returned and the later file operations fail inside their own try
                // blocks.
                if (dir != null) return dir;
                string root = Path.Combine(Paths.CachePath, "TheComplex");
                string tag = File.GetLastWriteTimeUtc(typeof(TexCache).Assembly.Location).Ticks.ToString("x")
                             + "_3.0.0";
                dir = Path.Combine(root, tag);
                try
                {
                    Directory.CreateDirectory(dir);
                    // Caches of other builds are deleted.
                    foreach (string d in Directory.GetDirectories(root))
                        if (!string.Equals(Path.GetFullPath(d), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                            try { Directory.Delete(d, true); } catch (Exception) { }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[TexCache] no cache folder: " + e.Message); }
                return dir;
            }
        }

        // Keys become file names: every character other than a letter, a digit
        // or '_' is replaced by '-'.
        private static string FileOf(string key)
        {
            var sb = new System.Text.StringBuilder();
            // Example: the key "wall/A 1" becomes "wall-A-1.tex". Distinct keys such as "a b" and
            // "a.b" map to the same file.
            foreach (char c in key) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '-');
            return Path.Combine(Dir, sb + ".tex");
        }

        // ----- save ----------------------------------------------------------
        static readonly List<Task> writes = new List<Task>();
        /// <summary>
        /// Maps each cache key to the saved name k (the texture name, or the key when the texture
        /// has none). FileOf turns that name into a path again on load, and several keys may share
        /// one name.
        /// </summary>
        static readonly Dictionary<string, string> newIndex = new Dictionary<string, string>();
        /// <summary>
        /// Names whose write has already been queued this session, so each file is written at most
        /// once per run.
        /// </summary>
        static readonly HashSet<string> savedFiles = new HashSet<string>();
        // One texture per saved name: a second texture under the same name is
        // not cached.
        static readonly Dictionary<string, int> savedIds = new Dictionary<string, int>();

        public static void WriteIndex()
        {
            // When nothing was saved this session, the index on disk is left as it is.
            if (newIndex.Count == 0) return;
            try
            {
                string path = Path.Combine(Dir, "index.txt");
                var all = new Dictionary<string, string>();
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        // Lines are split at the first '=', so a value may contain '=' but a key
                        // cannot. Lines with no '=' or with '=' at the start are skipped.
                        int eq = line.IndexOf('=');
                        if (eq > 0) all[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                // Mappings from this session replace older ones with the same key, and keys not
                // saved in this run are kept.
                foreach (var kv in newIndex) all[kv.Key] = kv.Value;

                var lines = new List<string>();
                foreach (var kv in all) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TexCache] index not written: " + e.Message); }
        }
        // ----- load ----------------------------------------------------------

        private const int Magic = 0x31435842;

        private sealed class Entry
        {
            public int W, H, Filter, WrapU, WrapV, Aniso;
            public bool Srgb, Mips, Compressed, Readable;
            public string Name;
            public byte[] Rgba;
        }

        public static Dictionary<string, Texture2D> LoadAll(IEnumerable<string> keys)
        {
            // key -> file name
            var index = new Dictionary<string, string>();
            try
            {
                // A missing or unreadable index is swallowed, which leaves index empty and makes
                // the result empty.
                foreach (string line in File.ReadAllLines(Path.Combine(Dir, "index.txt")))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) index[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            catch (Exception) { }

            var wanted = new List<string>(keys);
            var files = new List<string>();
            // Each distinct file is listed once, so a file shared by several keys is read and
            // decoded only once.
            foreach (string k in wanted)
                if (index.TryGetValue(k, out string f) && !files.Contains(f)) files.Add(f);

            // The files are read and inflated in parallel.
            var entries = new Entry[files.Count];
            // Each iteration writes only its own slot of entries, so no locking is needed. The
            // Texture2D work stays in the sequential loop below.
            Parallel.For(0, files.Count, i =>
            {
                try
                {
                    string p = FileOf(files[i]);
                    // A missing file, a wrong magic value, short pixel data or any exception
                    // leaves entries[i] null, and that file is skipped without a log.
                    if (!File.Exists(p)) return;
                    using (FileStream fs = File.OpenRead(p))
                    using (var ds = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress))
                    using (var br = new BinaryReader(ds))
                    {
                        // The fields are read in exactly the order Save writes them, so a change
                        // to either side needs the same change on the other.
                        if (br.ReadInt32() != Magic) return;
                        var e = new Entry();
                        e.W = br.ReadInt32(); e.H = br.ReadInt32();
                        e.Srgb = br.ReadBoolean(); e.Mips = br.ReadBoolean();
                        e.Compressed = br.ReadBoolean(); e.Readable = br.ReadBoolean();
                        e.Filter = br.ReadInt32(); e.WrapU = br.ReadInt32(); e.WrapV = br.ReadInt32();
                        e.Aniso = br.ReadInt32();
                        e.Name = br.ReadString();
                        // Raw RGBA32 uses four bytes per pixel. Example: 256×128 gives 131072
                        // bytes, and a truncated file returns fewer bytes and is dropped.
                        int len = e.W * e.H * 4;
                        e.Rgba = br.ReadBytes(len);
                        if (e.Rgba.Length == len) entries[i] = e;
                    }
                }
                catch (Exception) { }
            });

            var made = new Dictionary<string, Texture2D>();
            for (int i = 0; i < files.Count; i++)
            {
                var e = entries[i];
                if (e == null) continue;
                try
                {
                    // The last constructor argument means linear, so !e.Srgb restores the colour
                    // space the pixels were read back in.
                    var t = new Texture2D(e.W, e.H, TextureFormat.RGBA32, e.Mips, !e.Srgb)
                                { name = e.Name };
                    t.SetPixelData(e.Rgba, 0);
                    t.filterMode = (FilterMode)e.Filter;
                    t.wrapModeU = (TextureWrapMode)e.WrapU;
                    t.wrapModeV = (TextureWrapMode)e.WrapV;
                    t.anisoLevel = e.Aniso;
                    // Block compression works on 4×4 blocks, so only sizes that are multiples of 4
                    // are compressed again. Example: a 130×128 texture stays uncompressed RGBA32.
                    if (e.Compressed && ((e.W % 4) == 0) && ((e.H % 4) == 0))
                    {
                        // A compressed source is compressed again after the upload.
                        t.Apply(e.Mips, makeNoLongerReadable: false);
                        t.Compress(false);
                        t.Apply(updateMipmaps: false, makeNoLongerReadable: !e.Readable);
                    }
                    else t.Apply(e.Mips, makeNoLongerReadable: !e.Readable);
                    // The dictionary is keyed by file name, so keys that share a file receive the
                    // same Texture2D instance.
                    made[files[i]] = t;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[TexCache] '" + files[i] + "' could not be restored: " + ex.Message);
                }
            }
            var result = new Dictionary<string, Texture2D>();
            // Keys without an index entry, or whose file could not be restored, are left out of
            // the result.
            foreach (string k in wanted)
                if (index.TryGetValue(k, out string f) && made.TryGetValue(f, out Texture2D t))
                    result[k] = t;
            return result;
        }

        public static void Save(string key, Texture2D tex)
        {
            // Textures smaller than 4 pixels in either dimension are never cached.
            if (tex == null || tex.width < 4 || tex.height < 4) return;
            // The file is named after the texture (after the key when it has no name).
            string k = string.IsNullOrEmpty(tex.name) ? key : tex.name;
            // Example: two different textures both named "Wall" are saved. The first is kept,
            // while the second logs a warning and its key is not indexed. Saving the same texture
            // again under another key passes this check.
            if (savedIds.TryGetValue(k, out int other) && other != tex.GetInstanceID())
            {
                Plugin.Log.LogWarning("[TexCache] " + key + ": another texture is already saved as " + k + ": not cached.");
                return;
            }
            savedIds[k] = tex.GetInstanceID();
            newIndex[key] = k; // also when already saved: other keys may share the file
            if (!savedFiles.Add(k)) return;
            try
            {
                // Read back what the GPU holds through a temporary render target,
                // sRGB data as sRGB and linear data as linear.
                bool srgb = tex.isDataSRGB;
                // Copying through a render target reads what the GPU holds, even for non-readable
                // or compressed textures. The read/write mode matches the colour space so that the
                // bytes are not converted.
                var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                             RenderTextureFormat.ARGB32,
                             srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
                // The previously active render target is put back after ReadPixels, so the
                // caller's rendering state is unchanged.
                var prevRT = RenderTexture.active;
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false, !srgb);
                readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0, recalculateMipMaps: false);
                readable.Apply(false, false);
                RenderTexture.active = prevRT;
                RenderTexture.ReleaseTemporary(rt);
                byte[] rgba = readable.GetRawTextureData();
                UnityEngine.Object.Destroy(readable);
                // An all-black readback is not written.
                bool allBlack = true;
                // Only every 997th byte is checked. Example: a 64×64 texture has 16384 bytes, so
                // 17 bytes are checked (0, 997, … 15952). When the data is skipped, the key is
                // already in newIndex, so on load its file is missing and the key is left out.
                for (int z = 0; z < rgba.Length && allBlack; z += 997) if (rgba[z] != 0) allBlack = false;
                if (allBlack) return;
                // Only DXT1, DXT5 and BC7 sources are marked compressed; any other format is
                // restored as plain RGBA32.
                bool compressed = tex.format == TextureFormat.DXT1 || tex.format == TextureFormat.DXT5
                                  || tex.format == TextureFormat.BC7;
                // Every value the background task needs is copied into locals first, so the task
                // uses only these plain values and the rgba array, not the texture.
                int width = tex.width, height = tex.height;
                int filter = (int)tex.filterMode, wu = (int)tex.wrapModeU,
                    wv = (int)tex.wrapModeV, aniso = tex.anisoLevel;
                bool mips = tex.mipmapCount > 1, readWrite = tex.isReadable;
                string name = tex.name;
                string file = FileOf(k);
                writes.Add(Task.Run(() =>
                {
                    try
                    {
                        // Writing to a .part file and then renaming it means the final name only
                        // ever holds a complete file. The existing file is deleted first because
                        // File.Move fails when its target exists.
                        string part = file + ".part";
                        using (FileStream fs = File.Create(part))
                        using (var defl = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionLevel.Fastest))
                        using (var bw = new BinaryWriter(defl))
                        {
                            bw.Write(Magic);
                            bw.Write(width); bw.Write(height);
                            bw.Write(srgb); bw.Write(mips);
                            bw.Write(compressed); bw.Write(readWrite);
                            bw.Write(filter); bw.Write(wu); bw.Write(wv); bw.Write(aniso);
                            // A null texture name is replaced by the key, because BinaryWriter
                            // cannot write a null string.
                            bw.Write(name  ?? key);
                            bw.Write(rgba);
                        }
                        if (File.Exists(file)) File.Delete(file);
                        File.Move(part, file);
                    }
                    catch (Exception) { }
                }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[TexCache] '" + key + "' not cached: " + e.Message);
            }
        }

        /// <summary>
        /// Backing field for Dir; it stays null until the first access.
        /// </summary>
        private static string dir;
    }
}
