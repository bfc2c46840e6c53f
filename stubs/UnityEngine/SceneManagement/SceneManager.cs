// Stand-in for UnityEngine.SceneManagement: scenes by name, empty when loaded; loads finish at the end of a frame and raise the events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        internal string name;
        internal int buildIndex;
    }

    public struct Scene
    {
        readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }

        public string name { get { return m_Data?.name; } }
        public int buildIndex { get { return m_Data == null ? -1 : m_Data.buildIndex; } }

        public static bool operator ==(Scene a, Scene b) { return a.m_Data == b.m_Data; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Data != b.m_Data; }
        public override bool Equals(object other) { return other is Scene s && s == this; }
        public override int GetHashCode() { return m_Data == null ? 0 : m_Data.GetHashCode(); }
    }

    public static class SceneManager
    {
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static SceneData s_Active, s_Loading;
        internal static readonly SceneData DontDestroyScene = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1 };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData ActiveSceneData { get { if (s_Active == null) Reset("init"); return s_Active; } }
        // Where a new object goes: the scene being loaded while its sceneLoaded handlers run (they make its contents), else the active one.
        internal static SceneData NewObjectScene { get { return s_Loading ?? ActiveSceneData; } }

        public static Scene GetActiveScene() { return new Scene(ActiveSceneData); }

        // Like Unity, a load is not immediate: it finishes at the end of the current (or next) frame.
        public static void LoadScene(string sceneName) { s_Pending.Add((sceneName, LoadSceneMode.Single, null)); }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_Pending.Add((sceneName, mode, op));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var d = s_Loaded.FirstOrDefault(s => s.name == sceneName);
            if (d == null || s_Loaded.Count == 1) { Debug.LogError("Unloading the scene '" + sceneName + "' is not possible."); return null; }
            // Unloads at once and hands back a finished operation; in Unity the unload finishes on
            // a later frame.
            var op = new AsyncOperation();
            Unload(d);
            op.Complete();
            return op;
        }

        static void Unload(SceneData d)
        {
            foreach (var go in GameObject.s_All.Where(g => g.transform.m_Parent == null && g.m_Scene == d).ToArray())
                Lifecycle.DestroyNow(go);
            s_Loaded.Remove(d);
            if (s_Active == d) s_Active = s_Loaded.FirstOrDefault();
        }

        static SceneData NewScene(string name)
        {
            // A name not yet in the build list is added to it here; Unity refuses to load a scene
            // missing from the build settings.
            int index = EngineLoop.BuildScenes.IndexOf(name);
            if (index < 0) { EngineLoop.BuildScenes.Add(name); index = EngineLoop.BuildScenes.Count - 1; }
            var d = new SceneData { name = name, buildIndex = index };
            s_Loaded.Add(d);
            return d;
        }

        // End of frame: async loads move on one step a frame (progress 0.9 while allowSceneActivation is false), plain loads finish.
        internal static void EndOfFrame()
        {
            foreach (var p in s_Pending.ToArray())
            {
                if (p.op != null)
                {
                    if (p.op.progress < 0.9f) { p.op.progress = 0.9f; continue; }
                    if (!p.op.allowSceneActivation) continue;
                }
                s_Pending.Remove(p);
                Load(p.name, p.mode);
                p.op?.Complete();
            }
        }

        static void Load(string name, LoadSceneMode mode)
        {
            var old = s_Active;
            if (mode == LoadSceneMode.Single)
                foreach (var d in s_Loaded.ToArray()) Unload(d);
            var scene = NewScene(name);
            if (mode == LoadSceneMode.Single)
            {
                s_Active = scene;
                Time.s_LevelLoadTime = Time.time;
                Raise(activeSceneChanged, h => ((UnityAction<Scene, Scene>)h)(new Scene(old), new Scene(scene)));
            }
            s_Loading = scene;
            try { Raise(sceneLoaded, h => ((UnityAction<Scene, LoadSceneMode>)h)(new Scene(scene), mode)); }
            finally { s_Loading = null; }
            if (mode == LoadSceneMode.Single)
                foreach (var mb in Lifecycle.s_Behaviours.ToArray())
                    if (mb.isActiveAndEnabled) Messages.Send(mb, "OnLevelWasLoaded", scene.buildIndex);
        }

        // Each handler is called on its own; an exception is logged and the others still run.
        static void Raise(System.Delegate handlers, System.Action<System.Delegate> call)
        {
            if (handlers == null) return;
            foreach (var h in handlers.GetInvocationList())
            {
                try { call(h); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Reset(string sceneName)
        {
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_Active = NewScene(sceneName);
        }
    }
}
