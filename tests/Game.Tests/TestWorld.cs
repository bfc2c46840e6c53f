using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in and the game's singletons are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh engine world in a temporary data folder for each test.</summary>
public static class TestWorld
{
    public static string Reset(string scene = "init")
    {
        string dataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataPath);
        EngineLoop.Reset(dataPath, scene);
        return dataPath;
    }
}
