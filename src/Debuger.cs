/*
 * Static helpers that pass messages on to Unity's Debug log; LogLoader adds a "[Loader] " prefix
 * to its messages.
 */
using UnityEngine;

public class Debuger
{
    public static void Log(object message)
    {
        Debug.Log(message);
    }

    public static void LogError(object message)
    {
        Debug.LogError(message);
    }

    // Bundle loading and unloading.
    public static void LogLoader(object message)
    {
        Debug.Log("[Loader] " + message);
    }
}
