// Stand-in for the engine's assets and their loading: Texture, Texture2D, Font, TextAsset, Resources,
// AssetBundle, the async requests and SceneManager. A bundle is a zip archive, one entry per asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        // Reads the size from a PNG header.
        public bool LoadImage(byte[] data)
        {
            // Only a PNG header's size is read and no pixels are decoded; Unity also decodes JPG
            // data, which here returns false and leaves the size unchanged.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
            {
                return false;
            }
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Font : Object
    {
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; private set; }

        internal TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public static class Resources
    {
        public static Object Load(string path)
        {
            return Load(path, null);
        }

        // Files under dataPath/Resources/, found by path without extension; the first of the asked type.
        public static Object Load(string path, Type systemTypeInstance)
        {
            string file = Path.Combine(Application.dataPath, "Resources", path);
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string[] candidates = Directory.GetFiles(dir, Path.GetFileName(file) + ".*");
            Array.Sort(candidates, StringComparer.Ordinal);
            foreach (string candidate in candidates)
            {
                if (Path.GetFileNameWithoutExtension(candidate) == Path.GetFileName(file))
                {
                    Object asset = MakeAsset(Path.GetFileName(file), Path.GetExtension(candidate), File.ReadAllBytes(candidate), systemTypeInstance);
                    if (!ReferenceEquals(asset, null))
                    {
                        return asset;
                    }
                }
            }
            return null;
        }

        public static ResourceRequest LoadAsync(string path)
        {
            return LoadAsync(path, null);
        }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The asset is loaded before this returns and isDone is already true, whereas Unity's
            // request may stay pending over several frames.
            ResourceRequest request = new ResourceRequest();
            request.asset = Load(path, type);
            request.isDone = true;
            return request;
        }

        // The kind comes from the extension; a prefab asked for as a component type is a GameObject with it added.
        internal static Object MakeAsset(string name, string extension, byte[] data, Type type)
        {
            Object asset;
            switch (extension.ToLowerInvariant())
            {
                case ".prefab":
                    if (type != null && !type.IsAssignableFrom(typeof(GameObject)) && !typeof(Component).IsAssignableFrom(type))
                    {
                        return null;
                    }
                    // A prefab becomes a new empty GameObject named after the file, without the
                    // components and children Unity would load from it.
                    GameObject obj = new GameObject(name);
                    if (type != null && typeof(Component).IsAssignableFrom(type))
                    {
                        return obj.AddComponent(type);
                    }
                    asset = obj;
                    break;
                case ".png":
                case ".jpg":
                    Texture2D texture = new Texture2D(0, 0);
                    texture.LoadImage(data);
                    asset = texture;
                    break;
                case ".ttf":
                    asset = new Font();
                    break;
                case ".mat":
                    asset = new Material((Shader)null);
                    break;
                default:
                    asset = new TextAsset(data);
                    break;
            }
            asset.name = name;
            if (type != null && !type.IsInstanceOfType(asset))
            {
                return null;
            }
            return asset;
        }
    }

    public class AssetBundle : Object
    {
        private Dictionary<string, List<ZipArchiveEntry>> entries = new Dictionary<string, List<ZipArchiveEntry>>();
        private Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private bool unloaded;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                ZipArchive zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
                AssetBundle bundle = new AssetBundle();
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = Path.GetFileNameWithoutExtension(entry.Name);
                    if (!bundle.entries.ContainsKey(name))
                    {
                        bundle.entries[name] = new List<ZipArchiveEntry>();
                    }
                    bundle.entries[name].Add(entry);
                }
                return bundle;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            // Completed on return, unlike Unity, where the bundle may still be loading in later
            // frames.
            AssetBundleCreateRequest request = new AssetBundleCreateRequest();
            request.assetBundle = LoadFromMemory(binary);
            request.isDone = true;
            return request;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;
        }

        public Object LoadAsset(string name)
        {
            return LoadAsset(name, null);
        }

        // The first entry of the name whose kind fits the type, made once per bundle and type; an
        // unloaded bundle gives nothing.
        public Object LoadAsset(string name, Type type)
        {
            List<ZipArchiveEntry> named;
            if (unloaded || !entries.TryGetValue(name, out named))
            {
                return null;
            }
            string key = name + "|" + type;
            Object asset;
            if (!loaded.TryGetValue(key, out asset))
            {
                foreach (ZipArchiveEntry entry in named)
                {
                    asset = Resources.MakeAsset(name, Path.GetExtension(entry.Name), ReadEntry(entry), type);
                    if (!ReferenceEquals(asset, null))
                    {
                        break;
                    }
                }
                loaded[key] = asset;
            }
            return asset;
        }

        internal static byte[] ReadEntry(ZipArchiveEntry entry)
        {
            MemoryStream data = new MemoryStream();
            using (Stream input = entry.Open())
            {
                input.CopyTo(data);
            }
            return data.ToArray();
        }

        // With true, the objects loaded from the bundle are destroyed too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            unloaded = true;
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in loaded.Values)
                {
                    if (!ReferenceEquals(asset, null))
                    {
                        asset.destroyed = true;
                    }
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            // No scene is loaded here, while Unity loads the named scene before the operation
            // completes.
            AsyncOperation operation = new AsyncOperation();
            operation.isDone = true;
            return operation;
        }
    }
}
