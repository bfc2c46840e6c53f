/*
 * Reads the process command line: Awake logs the full argument list, and two static helpers test
 * for a flag. The second helper also extracts a value written as "name:value".
 */
using System;
using System.Linq;
using UnityEngine;

public class CommandLineHelper : MonoBehaviour
{
    public static bool IsTestClient { get; private set; }
    public MultiplayerTestClient botClient;


    void Awake()
    {
        var args = Environment.GetCommandLineArgs();
        Debug.Log("Command line: " + (args != null ? string.Join(",", args) : "null"));
    }

    public static bool HasCommandlineArgument(string arg)
    {
        var args = Environment.GetCommandLineArgs();
        return args != null && args.Contains(arg);
    }

    /// <summary>
    /// Takes the first argument that starts with the given prefix and returns the text after its
    /// last ':'. For example, "-region:eu" gives "eu". An argument with no colon is returned whole,
    /// and no match gives an empty string.
    /// </summary>
    public static bool HasCommandlineArgument(string arg, out string value)
    {
        var args = Environment.GetCommandLineArgs();
        foreach (var argument in args)
        {
            if (argument.StartsWith(arg))
            {
                value = argument.Split(':').Last();
                return true;
            }
        }
        value = string.Empty;
        return false;
    }
}
