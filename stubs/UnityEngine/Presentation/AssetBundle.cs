// Stand-in for Unity's UnityEngine.AssetBundle: a bundle of assets loaded from memory or a file
// and handed out by path. The bytes are not Unity's binary format but this stand-in's own plain
// text format (UTF-8):
//
//   UnityStandInAssetBundle 1 [bundle name]      first line: magic word, format version, name
//   # comment                                    blank lines and '#' lines are skipped
//   asset <path> <Type>                          starts an asset; Type: Material | AudioClip | Texture2D
//     name <object name>                         rest of the line (default: file name without extension)
//     (Material)  shader <shader name>           rest of the line; a shader Shader.Find does not know
//                                                is defined from the properties listed below
//                 queue <int>
//                 float <prop> <v>
//                 color <prop> <r> <g> <b> <a>
//                 vector <prop> <x> <y> <z> <w>
//                 tiling <prop> <scale x> <scale y> <offset x> <offset y>
//                 keyword <KEYWORD>
//     (AudioClip) length <seconds>   frequency <hz> (default 44100)   channels <n> (default 1)
//     (Texture2D) size <width> <height>
//
// Property lines belong to the last `asset` line (indenting them is only for the eye). Numbers
// use '.' as the decimal point. Paths are matched without regard to case and are listed
// lower-cased by GetAllAssetNames, as Unity does; LoadAsset also takes the bare file name with
// or without its extension. A malformed file loads as null with an error, like a corrupt bundle.
// Each asset object is made on its first load and the same object is returned afterwards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        const string Magic = "UnityStandInAssetBundle";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // One asset as the file describes it.
        sealed class Entry
        {
            public string Path;       // lower-cased
            public string Type;
            public string Name;
            public readonly List<string[]> Lines = new List<string[]>(); // property lines, split
            public readonly List<string> Raw = new List<string>();       // the same lines, whole
            public Object Loaded;
        }

        readonly List<Entry> _entries = new List<Entry>();

        AssetBundle() { }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) { throw new ArgumentNullException(nameof(binary)); }
            return Parse(binary, "Memory");
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (path == null || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return Parse(File.ReadAllBytes(path), System.IO.Path.GetFileName(path));
        }

        static AssetBundle Parse(byte[] bytes, string source)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = null; }
            string[] lines = text != null ? text.Replace("\r", "").Split('\n') : new string[0];
            string[] head = lines.Length > 0 ? lines[0].Trim().TrimStart('\uFEFF').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            if (head.Length < 2 || head[0] != Magic || head[1] != "1")
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + source + "'.");
                return null;
            }
            var bundle = new AssetBundle { name = head.Length > 2 ? head[2] : source };
            Entry cur = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') { continue; }
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p[0] == "asset")
                {
                    if (p.Length != 3 || (p[2] != "Material" && p[2] != "AudioClip" && p[2] != "Texture2D"))
                    {
                        return Bad(source, i, "expected 'asset <path> <Material|AudioClip|Texture2D>'");
                    }
                    cur = new Entry { Path = p[1].ToLowerInvariant(), Type = p[2], Name = System.IO.Path.GetFileNameWithoutExtension(p[1]) };
                    bundle._entries.Add(cur);
                    continue;
                }
                if (cur == null) { return Bad(source, i, "a property line before the first asset"); }
                if (p[0] == "name") { cur.Name = line.Substring(4).Trim(); continue; }
                cur.Lines.Add(p);
                cur.Raw.Add(line);
            }
            // Every asset is checked now, so a bad value fails the load rather than a later LoadAsset.
            foreach (Entry e in bundle._entries)
            {
                string why = Check(e);
                if (why != null) { return Bad(source, -1, "asset '" + e.Path + "': " + why); }
            }
            return bundle;
        }

        static AssetBundle Bad(string source, int line, string why)
        {
            Debug.LogError("Failed to read data for the AssetBundle '" + source + "'" + (line >= 0 ? " (line " + (line + 1) + ")" : "") + ": " + why);
            return null;
        }

        // Checks an entry's lines without making objects; null when fine.
        static string Check(Entry e)
        {
            foreach (string[] p in e.Lines)
            {
                int want;
                switch (e.Type + ":" + p[0])
                {
                    case "Material:shader": want = 2; break;
                    case "Material:queue": want = 2; break;
                    case "Material:float": want = 3; break;
                    case "Material:color":
                    case "Material:vector":
                    case "Material:tiling": want = 6; break;
                    case "Material:keyword": want = 2; break;
                    case "AudioClip:length":
                    case "AudioClip:frequency":
                    case "AudioClip:channels": want = 2; break;
                    case "Texture2D:size": want = 3; break;
                    default: return "unknown line '" + string.Join(" ", p) + "'";
                }
                if (p.Length < want) { return "too few values in '" + string.Join(" ", p) + "'"; }
                if (p[0] == "shader" || p[0] == "keyword") { continue; }
                for (int k = (p[0] == "queue" || p[0] == "length" || p[0] == "frequency" || p[0] == "channels" || p[0] == "size") ? 1 : 2; k < want; k++)
                {
                    if (!float.TryParse(p[k], NumberStyles.Float, Inv, out _)) { return "not a number: '" + p[k] + "'"; }
                }
            }
            if (e.Type == "Material" && Find(e, "shader") == null) { return "a material needs a shader line"; }
            if (e.Type == "AudioClip" && (Find(e, "length") == null || Num(Find(e, "length"), 1) <= 0f)) { return "an audio clip needs a positive length"; }
            if (e.Type == "Texture2D" && (Find(e, "size") == null || Num(Find(e, "size"), 1) < 1f || Num(Find(e, "size"), 2) < 1f)) { return "a texture needs a size of at least 1 x 1"; }
            return null;
        }

        static string[] Find(Entry e, string key)
        {
            foreach (string[] p in e.Lines)
            {
                if (p[0] == key) { return p; }
            }
            return null;
        }

        static float Num(string[] p, int i) => float.Parse(p[i], NumberStyles.Float, Inv);

        // ------------------------------------------------------------ loading

        public string[] GetAllAssetNames()
        {
            var names = new string[_entries.Count];
            for (int i = 0; i < names.Length; i++) { names[i] = _entries[i].Path; }
            return names;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            if (name == null) { throw new ArgumentNullException(nameof(name)); }
            if (type == null) { throw new ArgumentNullException(nameof(type)); }
            Entry e = Match(name, type);
            return e != null ? Load(e) : null;
        }

        Entry Match(string name, Type type)
        {
            string want = name.ToLowerInvariant();
            // The full path first, then the file name with its extension, then without.
            foreach (Func<Entry, string> key in new Func<Entry, string>[]
            {
                e => e.Path,
                e => System.IO.Path.GetFileName(e.Path),
                e => System.IO.Path.GetFileNameWithoutExtension(e.Path)
            })
            {
                foreach (Entry e in _entries)
                {
                    if (key(e) == want && type.IsAssignableFrom(TypeOf(e))) { return e; }
                }
            }
            return null;
        }

        static Type TypeOf(Entry e)
        {
            switch (e.Type)
            {
                case "Material": return typeof(Material);
                case "AudioClip": return typeof(AudioClip);
                default: return typeof(Texture2D);
            }
        }

        Object Load(Entry e)
        {
            // A loaded asset that was destroyed since is made again, as a reload from the bundle would.
            if (e.Loaded != null) { return e.Loaded; }
            switch (e.Type)
            {
                case "Material": e.Loaded = MakeMaterial(e); break;
                case "AudioClip":
                {
                    float length = Num(Find(e, "length"), 1);
                    string[] f = Find(e, "frequency"), c = Find(e, "channels");
                    int freq = f != null ? (int)Num(f, 1) : 44100;
                    int ch = c != null ? (int)Num(c, 1) : 1;
                    e.Loaded = AudioClip.Create(e.Name, Math.Max(1, (int)Math.Round(length * freq)), ch, freq, false);
                    break;
                }
                default:
                {
                    string[] s = Find(e, "size");
                    e.Loaded = new Texture2D((int)Num(s, 1), (int)Num(s, 2)) { name = e.Name };
                    break;
                }
            }
            return e.Loaded;
        }

        static Material MakeMaterial(Entry e)
        {
            string shaderName = null;
            int queue = -1;
            foreach (string raw in e.Raw)
            {
                if (raw.StartsWith("shader ")) { shaderName = raw.Substring(7).Trim(); }
            }
            string[] q = Find(e, "queue");
            if (q != null) { queue = (int)Num(q, 1); }
            Shader shader = Shader.Find(shaderName);
            if (shader == null)
            {
                // The bundle carries its own shader: it declares what the material lists.
                shader = Shader.FindOrDefine(shaderName, queue >= 0 ? queue : (int)RenderQueue.Geometry);
                foreach (string[] p in e.Lines)
                {
                    switch (p[0])
                    {
                        case "float": shader.DeclareIfMissing(p[1], ShaderPropertyType.Float, new Vector4(Num(p, 2), 0f, 0f, 0f)); break;
                        case "color": shader.DeclareIfMissing(p[1], ShaderPropertyType.Color, new Vector4(Num(p, 2), Num(p, 3), Num(p, 4), Num(p, 5))); break;
                        case "vector": shader.DeclareIfMissing(p[1], ShaderPropertyType.Vector, new Vector4(Num(p, 2), Num(p, 3), Num(p, 4), Num(p, 5))); break;
                        case "tiling": shader.DeclareIfMissing(p[1], ShaderPropertyType.Texture, new Vector4(0f, 0f, 0f, 0f)); break;
                    }
                }
            }
            var m = new Material(shader) { name = e.Name };
            foreach (string[] p in e.Lines)
            {
                switch (p[0])
                {
                    case "queue": m.renderQueue = (int)Num(p, 1); break;
                    case "float": m.SetFloat(p[1], Num(p, 2)); break;
                    case "color": m.SetColor(p[1], new Color(Num(p, 2), Num(p, 3), Num(p, 4), Num(p, 5))); break;
                    case "vector": m.SetVector(p[1], new Vector4(Num(p, 2), Num(p, 3), Num(p, 4), Num(p, 5))); break;
                    case "tiling":
                        m.SetTextureScale(p[1], new Vector2(Num(p, 2), Num(p, 3)));
                        m.SetTextureOffset(p[1], new Vector2(Num(p, 4), Num(p, 5)));
                        break;
                    case "keyword": m.EnableKeyword(p[1]); break;
                }
            }
            return m;
        }
    }
}
