using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

// Sets the engine up as the host does, and makes the game's files with the project's own writers.
public static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gametests-" + Environment.ProcessId);
    public static readonly string Cache = Path.Combine(Root, "cache");

    // The managers read their paths once: every test shares one cache root, in device mode at first.
    static TestEnv()
    {
        Application.platform = RuntimePlatform.Android;
        Application.persistentDataPath = Cache;
        Application.dataPath = Path.Combine(Root, "none.apk");
        AssetBundleManager.GetLuaPath();
    }

    // A fresh loop with GameMain to run coroutines on (disabled, so its Start does not run).
    public static void Start(bool editor, string dataPath)
    {
        Engine.Reset();
        Application.platform = editor ? RuntimePlatform.LinuxEditor : RuntimePlatform.Android;
        Application.dataPath = dataPath;
        if (Directory.Exists(Cache))
        {
            Directory.Delete(Cache, true);
        }
        Directory.CreateDirectory(Cache);
        AssetFileManager.InitPathInfo();
        GameData.ClearManagers();
        new GameObject("main").AddComponent<GameMain>().enabled = false;
    }

    public static string Dir(string name)
    {
        string dir = Path.Combine(Root, name);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Short frames, and enough of them for the first web request of a run (about 2 s here).
    public static bool Run(IEnumerator routine)
    {
        bool done = false;
        GameMain.Instance.StartCoroutine(Wrap(routine, () => done = true));
        return Frames.Until(() => done, 20000, 0.01f);
    }

    private static IEnumerator Wrap(IEnumerator routine, Action done)
    {
        yield return routine;
        done();
    }

    public static byte[] Zip(Dictionary<string, byte[]> entries)
    {
        MemoryStream ms = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (KeyValuePair<string, byte[]> entry in entries)
            {
                using (Stream s = zip.CreateEntry(entry.Key).Open())
                {
                    s.Write(entry.Value, 0, entry.Value.Length);
                }
            }
        }
        return ms.ToArray();
    }

    // An APK: each file becomes the entry "assets/<name>".
    public static string Apk(string name, Dictionary<string, byte[]> files)
    {
        Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
        foreach (KeyValuePair<string, byte[]> file in files)
        {
            entries["assets/" + file.Key] = file.Value;
        }
        string path = Path.Combine(Root, name);
        Directory.CreateDirectory(Root);
        File.WriteAllBytes(path, Zip(entries));
        return path;
    }

    // A bundle with one asset per "name.ext".
    public static byte[] Bundle(params string[] assets)
    {
        Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
        foreach (string asset in assets)
        {
            entries[asset] = System.Text.Encoding.UTF8.GetBytes(asset);
        }
        return Zip(entries);
    }

    public static byte[] Versions(params string[] pathsAndMd5s)
    {
        MemoryStream ms = new MemoryStream();
        MyBinaryWriter w = new MyBinaryWriter(ms);
        w.Write('B');
        w.Write('I');
        w.Write('N');
        w.Write('D');
        w.WriteInt(pathsAndMd5s.Length / 2);
        foreach (string s in pathsAndMd5s)
        {
            w.WriteUTF(s);
        }
        w.Flush();
        return ms.ToArray();
    }

    public static byte[] Text(string s)
    {
        return System.Text.Encoding.UTF8.GetBytes(s);
    }
}
