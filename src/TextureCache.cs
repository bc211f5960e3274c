using System;
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Textures, fonts and font atlases shared by UI bundles, loaded once per path (a bundle name such as
/// "Pub/dp_x") and kept until RemoveFromCache.
/// </summary>
public class TextureCache
{
    private static Hashtable cache = new Hashtable();

    public static Texture LoadTexture(string path)
    {
        return Load(path, typeof(Texture)) as Texture;
    }

    public static Font LoadFont(string path)
    {
        return Load(path, typeof(Font)) as Font;
    }

    public static UIAtlas LoadUIFontAtlas(string path)
    {
        return Load(path, typeof(UIAtlas)) as UIAtlas;
    }

    public static void RemoveFromCache(string name)
    {
        cache.Remove(name);
    }

    // The asset is named by the text after the first '/', its fileMap key.
    private static Object Load(string path, Type type)
    {
        Object obj = cache[path] as Object;
        if (obj == null)
        {
            obj = AssetBundleManager.LoadGameObjectSync(path.Substring(path.IndexOf('/') + 1), type, false);
            if (obj != null)
            {
                cache[path] = obj;
            }
        }
        return obj;
    }
}
