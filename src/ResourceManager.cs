using System;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The resource calls Lua makes (see ResourceManagerWrap): files in the app and the download cache,
/// and assets through AssetBundleManager.
/// </summary>
public class ResourceManager
{
    public static Logger log = Logger.GetLogger(typeof(ResourceManager));
    private static ResourceManager instance;

    public static ResourceManager GetInstance()
    {
        if (instance == null)
        {
            instance = new ResourceManager();
        }
        return instance;
    }

    // Drops the preloaded objects and hands every loaded bundle to the unload queue.
    public static void ClearCache()
    {
        AssetBundleManager.ClearPreloadedGameObjects();
        AssetBundleManager.UnloadAllAssetBundles();
    }

    // The built-in copy, read from the APK when the built-in path is inside one.
    public static byte[] ReadFileFromApp(string path)
    {
        string fullPath = AssetFileManager.builtinPath + path;
        int pos = fullPath.IndexOf("!/");
        if (pos >= 0)
        {
            return LZMA.LoadFileFromAPK(fullPath.Substring(0, pos), fullPath.Substring(pos + 2));
        }
        return File.Exists(fullPath) ? File.ReadAllBytes(fullPath) : null;
    }

    // The download cache first, then the built-in copy.
    public byte[] FindResource(string filename)
    {
        return AssetFileManager.LoadFileSync(filename);
    }

    public static byte[] ReadFileFromCachePath(string path)
    {
        return AssetFileManager.LoadDownloadFile(path);
    }

    public static void SaveFileToCachePath(string path, byte[] contents)
    {
        string fullPath = AssetFileManager.downloadPath + path;
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        File.WriteAllBytes(fullPath, contents);
    }

    public static void RemoveFileFromCachePath(string path)
    {
        File.Delete(AssetFileManager.downloadPath + path);
    }

    // The resource name of a path: no folders, no extension, spaces as '_'.
    public static string DealFileName(string fileName)
    {
        return Path.GetFileNameWithoutExtension(fileName).Replace(" ", "_");
    }

    public static Object Load(string assetPath, bool async)
    {
        return Load(assetPath, null, async);
    }

    // Async gives the preloaded object, or starts the preload and gives null.
    public static Object Load(string assetPath, Type type, bool async)
    {
        string name = DealFileName(assetPath);
        if (async && !AssetBundleManager.IsGameObjectPreloaded(name))
        {
            AssetBundleManager.PreloadGameObject(name, type, true);
            return null;
        }
        return AssetBundleManager.LoadGameObjectSync(name, type, true);
    }

    // Fills in the shared textures the bundle was stored without, then instantiates when asked.
    public static GameObject LoadGO(string path, bool instantiate, bool async)
    {
        GameObject go = Load(path, typeof(GameObject), async) as GameObject;
        if (go == null)
        {
            return null;
        }
        string name = DealFileName(path);
        if (AssetBundleManager.ContainsCachedTexture(name))
        {
            AssetBundleManager.LoadCachedTexture(go, name);
        }
        return instantiate ? (GameObject)Object.Instantiate(go) : go;
    }

    public static byte[] LoadLuaFileContent(string filepath)
    {
        string fullPath = AssetBundleManager.GetLuaPath() + filepath;
        return File.Exists(fullPath) ? File.ReadAllBytes(fullPath) : null;
    }

    public static Texture2D loadTexture2DFromFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        Texture2D tex = new Texture2D(2, 2);
        tex.LoadImage(File.ReadAllBytes(path));
        return tex;
    }
}
