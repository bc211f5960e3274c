// The host's part of the start, as the engine does it: platform and paths, GameMain on a new
// GameObject, then frames in real time.
// dotnet run --project player -- <dataPath> <persistentDataPath> [--editor] [--seconds N]
using System;
using System.IO;
using UnityEngine;

public class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: player <dataPath> <persistentDataPath> [--editor] [--seconds N]");
            return 1;
        }
        int secondsAt = Array.IndexOf(args, "--seconds");
        float seconds = secondsAt >= 0 ? float.Parse(args[secondsAt + 1]) : 10f;
        Application.platform = Array.IndexOf(args, "--editor") >= 0 ? RuntimePlatform.LinuxEditor : RuntimePlatform.Android;
        Application.dataPath = Path.GetFullPath(args[0]);
        Application.persistentDataPath = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(Application.persistentDataPath);

        new GameObject("GameMain").AddComponent<GameMain>();
        Engine.Run(seconds);
        return 0;
    }
}
