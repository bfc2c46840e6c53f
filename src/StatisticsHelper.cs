using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the messages of the last few seconds and gives their rate.
/// </summary>
public class StatisticsHelper
{
    const float windowSeconds = 10f;

    public class StatsData
    {
        public object data;
        public float time;

        public StatsData(object data)
        {
            this.data = data;
            time = Time.realtimeSinceStartup;
        }
    }

    public List<StatsData> messages = new List<StatsData>();

    /// <summary>
    /// Drops the messages older than the window.
    /// </summary>
    public void Update()
    {
        float oldest = Time.realtimeSinceStartup - windowSeconds;
        messages.RemoveAll(m => m.time < oldest);
    }

    public float PerSecond()
    {
        return messages.Count / windowSeconds;
    }
}
