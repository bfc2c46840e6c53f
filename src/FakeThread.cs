using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stands in for a worker thread on single-core devices: every action in the list runs once per
/// frame on the main thread. Created on first use and kept across scenes.
/// </summary>
public class FakeThread : MonoBehaviour
{
    static FakeThread _instance;
    public static FakeThread Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("FakeThread");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FakeThread>();
            }
            return _instance;
        }
    }

    public List<Action> actions = new List<Action>();

    void Update()
    {
        // A copy, so an action may add or remove actions.
        foreach (Action action in actions.ToArray())
        {
            action();
        }
    }
}
