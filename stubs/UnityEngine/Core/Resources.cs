// Stand-in for UnityEngine.Resources: loads files from src/Resources; art that has no file is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text); }
        public string text { get { return System.Text.Encoding.UTF8.GetString(m_Bytes); } }
        public byte[] bytes { get { return m_Bytes; } }
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new Dictionary<(string, Type), Object>();
        static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg" };

        internal static void Clear() { s_Loaded.Clear(); }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Loaded.TryGetValue((path, systemTypeInstance), out var cached) && cached != null) return cached;
            var obj = Find(path, systemTypeInstance);
            if (obj != null) { obj.name = Path.GetFileName(path); s_Loaded[(path, systemTypeInstance)] = obj; }
            return obj;
        }

        static Object Find(string path, Type type)
        {
            string file = null;
            string root = EngineLoop.ResourcesPath;
            string dir = root == null ? null : Path.Combine(root, Path.GetDirectoryName(path) ?? "");
            if (dir != null && Directory.Exists(dir))
                file = Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path));
            bool image = file != null && s_ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());
            if (file != null && !image && type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file));
            // A Texture, Sprite, GameObject, AudioClip or ScriptableObject comes back even with no
            // file, where Unity gives null. Only Texture, Sprite or Object match here, so
            // Load<Texture2D> gives null, unlike Unity.
            if (type == typeof(Texture) || type == typeof(Sprite) || image && type == typeof(Object))
            {
                var tex = new Texture2D(2, 2);
                if (image) tex.LoadImage(File.ReadAllBytes(file));
                return type == typeof(Sprite) ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : tex;
            }
            if (type == typeof(GameObject))
            {
                var go = new GameObject(Path.GetFileName(path));
                GameObject.s_All.Remove(go);
                go.m_Scene = null;
                return go;
            }
            if (type == typeof(AudioClip)) return AudioClip.Create(Path.GetFileName(path), 1, 1, 44100, false);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) return ScriptableObject.CreateInstance(type);
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
