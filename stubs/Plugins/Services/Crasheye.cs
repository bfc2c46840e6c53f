// Stand-in for the Crasheye crash reporter: the extra data is kept in ExtraData for tests; nothing is reported.
using System.Collections.Generic;

public static class Crasheye
{
    public static readonly Dictionary<string, string> ExtraData = new Dictionary<string, string>();

    public static void AddExtraData(string key, string value)
    {
        lock (ExtraData) ExtraData[key] = value;
    }

    public static void CleanExtraData()
    {
        lock (ExtraData) ExtraData.Clear();
    }
}
