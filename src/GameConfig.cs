using UnityEngine;

/// <summary>
/// Game settings. In the editor (LocalMode) assets come from Resources; elsewhere from the download
/// cache and the built-in files.
/// </summary>
public class GameConfig
{
    public static string ProjName = "game";
    public static string Platform = "android";
    public static string Version = "1.0.0";
    // The update server; the default is the stand-in on this machine.
    public static string UpdateURL = "http://127.0.0.1:8080";

    public static bool LocalMode
    {
        get { return Application.isEditor; }
    }

    public static string cachePath
    {
        get { return Application.persistentDataPath; }
    }

    public static string dataPath
    {
        get { return Application.dataPath; }
    }

    public static string GetLuaPath()
    {
        if (LocalMode)
        {
            return dataPath + "/Lua/";
        }
        return cachePath + "/lua/";
    }
}
