using System;
using System.IO;
using System.Reflection;
using Servers;
using UnityEngine;
using Xunit;

// The engine stand-in and the game's singletons are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh engine world in a temporary data folder for each test.</summary>
public static class TestWorld
{
    /// <summary>A fresh world; with a data folder given, the same install started again (its saves kept).</summary>
    public static string Reset(string scene = "init", string dataPath = null)
    {
        dataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataPath);
        EngineLoop.Reset(dataPath, scene);
        // What the game caches in statics lives as long as the process; a new install starts without it.
        foreach (var field in new[] { (typeof(EconomyHelper), "CachedResponse"), (typeof(MyPlayer), "_me"), (typeof(Profile), "cachedProfile"), (typeof(GameManager), "_GlobalSettings"), (typeof(ClanHelper), "cachedResponse") })
            field.Item1.GetField(field.Item2, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        GameRoom.CurrentRoom = null;
        ((System.Collections.IDictionary)typeof(HighscoreHelper).GetField("HighscoreCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        foreach (var cache in new[] { (typeof(ClanHelper), "requestCache"), (typeof(Profile), "ProfilePictureCache") })
            ((System.Collections.IDictionary)cache.Item1.GetField(cache.Item2, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        return dataPath;
    }

    /// <summary>
    /// A backend stand-in with the shared config published, and the game started from the init scene until the
    /// player is logged in and the login chain has finished. The caller disposes the backend.
    /// </summary>
    public static BackendServer StartLoggedIn()
    {
        var backend = new BackendServer();
        InitScene.PublishSharedConfig(backend);
        backend.Start();
        Reset();
        InitScene.Build(backend.Url);
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn && backend.State.Players.ContainsKey(Backend.Instance.myDevice)
            && backend.State.Players[Backend.Instance.myDevice].Profile.ContainsKey("facebook"), 20), "the game did not log in");
        return backend;
    }

    /// <summary>A screen's component, with the references its prefab would hold wired, made active.</summary>
    public static T Screen<T>(Action<T> inspector = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.AddComponent<RectTransform>();
        T component = Prefab.Wire(go.AddComponent<T>());
        if (inspector != null) inspector(component);
        go.SetActive(true);
        return component;
    }
}
