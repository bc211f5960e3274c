using System;
using System.IO;
using System.Collections;
using UnityEngine;

public class AssetFileManager
{
    /// <summary>
    /// Root for built-in files; on Android it contains "!/", which marks the path as inside the
    /// APK.
    /// </summary>
    public static string builtinPath = GetPlatformPath();
    public static string downloadPath = GameConfig.cachePath + "/";
    /// <summary>
    /// Maps each relative file path to its md5 string; null until LoadVersions runs.
    /// </summary>
    public static Hashtable versionsTable = null;
    public static bool loadError = false;
    public static string storeUpdateTime = null;

    /// <summary>
    /// Recomputes both roots from the current GameConfig and platform values, which the static
    /// initialisers read only once.
    /// </summary>
    public static void InitPathInfo()
    {
        builtinPath = GetPlatformPath();
        downloadPath = GameConfig.cachePath + "/";
        UnityEngine.Debug.Log("builtinPath=" + builtinPath);
        UnityEngine.Debug.Log("downloadPath=" + downloadPath);
    }

    public static bool IsZipFile(string name)
    {
        if (name == "clientFiles.xml") return true;
        if (name.EndsWith(".dat")) return true;
        return false;
    }

    public static string FindFile(string name)
    {
        string downloadFile = downloadPath + name;
        if (File.Exists(downloadFile))
        {
            return downloadFile;
        }
        if (!downloadFile.Contains("://") && builtinPath.Contains("!/"))
        {
            return "jar:file://" + builtinPath + name;
        }
        return builtinPath + name;
    }

    public static byte[] LoadDownloadFile(string name)
    {
        string downloadFile = downloadPath + name;
        if (File.Exists(downloadFile))
        {
            return File.ReadAllBytes(downloadFile);
        }
        return null;
    }

    private static string PathToURL(string path)
    {
        if (!path.Contains("://"))
        {
            if (File.Exists(path))
            {
                return "file://" + path;
            }
            else {
                return "jar:file://" + path;
            }
        }
        return path;
    }

    /// <summary>
    /// req.data stays null when the load fails or returns no bytes.
    /// </summary>
    public static IEnumerator LoadFileAsync(LoadFileRequest req)
    {
        string path = FindFile(req.name);
        WWW loader = new WWW(PathToURL(path));
        yield return loader;
        if (loader.isDone && loader.bytes != null && loader.bytes.Length > 0)
        {
            req.data = loader.bytes;
            if (IsPIPLZ(req.data))
            {
                req.data = LZMA.Decompress(req.data);
            }
        }
        loader.Dispose();
    }

    public static byte[] LoadFileSync(string name)
    {
        string fullPath = FindFile(name);
        byte[] data;
        if (!fullPath.StartsWith("jar:file://"))
        {
            data = File.ReadAllBytes(fullPath);
        }
        else
        {
            int pos = fullPath.IndexOf("!");
            string apkPath = fullPath.Substring("jar:file://".Length, pos - "jar:file://".Length);
            string fileName = fullPath.Substring(pos + 2);
            data = LZMA.LoadFileFromAPK(apkPath, fileName);
        }
        if (data != null && IsPIPLZ(data))
        {
            data = LZMA.Decompress(data);
        }
        return data;
    }

    /// <summary>
    /// The table is reset and storeUpdateTime set to empty before reading. A missing versions.xml
    /// therefore leaves both empty, which CheckUpdate treats as a cache never updated. The first
    /// readInt skips the header written before the count.
    /// </summary>
    public static IEnumerator LoadVersions()
    {
        versionsTable = new Hashtable();
        storeUpdateTime = String.Empty;
        if (IsFileExists(FindFile("versions.xml")))
        {
            LoadFileRequest req = new LoadFileRequest("versions.xml");
            yield return GameMain.Instance.StartCoroutine(LoadFileAsync(req));
            if (req.data == null)
            {
                loadError = true;
                yield break;
            }
            MyBinaryReader ins = new MyBinaryReader(new MemoryStream(req.data));
            ins.readInt();
            int count = ins.readInt();
            for (int i = 0; i < count; i++)
            {
                string path = ins.readUTF();
                string md5 = ins.readUTF();
                if (path == "store_update_time")
                {
                    storeUpdateTime = md5;
                }
                else {
                    versionsTable.Add(path, md5);
                }
            }
            ins.Close();
        }
    }

    protected static IEnumerator LoadPackageFile(string path, PackageFile pkgFile)
    {
        LoadFileRequest req = new LoadFileRequest(path);
        yield return GameMain.Instance.StartCoroutine(LoadFileAsync(req));
        if (req.data != null)
        {
            pkgFile.Load(req.data);
        }
    }

    /// <summary>
    /// Uses the same archive and entry split as LoadFileSync for paths inside the APK.
    /// </summary>
    public static bool IsFileExists(string fullPath)
    {
        if (!fullPath.StartsWith("jar:file://"))
        {
            return File.Exists(fullPath);
        }
        else
        {
            int pos = fullPath.IndexOf("!");
            string apkPath = fullPath.Substring("jar:file://".Length, pos - "jar:file://".Length);
            string fileName = fullPath.Substring(pos + 2);
            return LZMA.FileExistsInAPK(apkPath, fileName);
        }
    }

    public static int GetFileLength(string fullPath)
    {
        if (!fullPath.StartsWith("jar:file://"))
        {
            return (int)new FileInfo(fullPath).Length;
        }
        else
        {
            int pos = fullPath.IndexOf("!");
            string apkPath = fullPath.Substring("jar:file://".Length, pos - "jar:file://".Length);
            string fileName = fullPath.Substring(pos + 2);
            int fileSize = LZMA.GetFileLengthInAPK(apkPath, fileName);
            return fileSize;
        }
    }

    /// <summary>
    /// Requires at least 9 bytes: the five marker bytes plus the four-byte big-endian uncompressed
    /// length that LZMADecompressAsync reads.
    /// </summary>
    public static bool IsPIPLZ(byte[] data)
    {
        if (data.Length < 9) return false;
        return (data[0] == (byte)'P' && data[1] == (byte)'I' && data[2] == (byte)'P' && data[3] == (byte)'L' && data[4] == (byte)'Z');
    }

    /// <summary>
    /// Fills ret[0] with the bundle and ret[1] with its byte length, so ret needs two slots; both
    /// stay unset on any failure. A name missing from the table in both .unz and .dat form is
    /// fetched from the server as .unz.
    /// </summary>
    public static IEnumerator LoadSingleAssetBundle(string name, object[] ret)
    {
        string bundleFile = name + ".unz";
        bool isZip = false;
        if (versionsTable == null || !versionsTable.ContainsKey(bundleFile))
        {
            bundleFile = name + ".dat";
            isZip = true;
            if (versionsTable == null || !versionsTable.ContainsKey(bundleFile))
            {
                object[] outTmp = new object[1];
                yield return GameMain.Instance.StartCoroutine(AssetBundleUpdator.DownloadRemoteAssetBundle(name + ".unz", outTmp));
                if (outTmp[0] != null)
                {
                    byte[] fileData = (byte[])outTmp[0];
                    AssetBundleCreateRequest req3 = AssetBundle.LoadFromMemoryAsync(fileData);
                    yield return req3;
                    if (req3.isDone && req3.assetBundle != null)
                    {
                        ret[0] = req3.assetBundle;
                        ret[1] = fileData.Length;
                    }
                }
                yield break;
            }
        }
        LoadFileRequest req = new LoadFileRequest(bundleFile);
        yield return GameMain.Instance.StartCoroutine(LoadFileAsync(req));
        if (req.data == null)
        {
            yield break;
        }
        AssetBundleCreateRequest req2 = AssetBundle.LoadFromMemoryAsync(req.data);
        yield return req2;
        if (req2.isDone && req2.assetBundle != null)
        {
            ret[0] = req2.assetBundle;
            ret[1] = req.data.Length;
        }
    }

    /// <summary>
    /// Requires versionsTable to be loaded. .dat files and anything inside the APK are read into
    /// memory and loaded from bytes. Other .unz files load straight from disk, and retSize is then
    /// the file length.
    /// </summary>
    public static AssetBundle LoadSingleAssetBundleSync(string name, ref int retSize)
    {
        string bundleFile = name + ".unz";
        bool isZip = false;
        if (!versionsTable.ContainsKey(bundleFile))
        {
            bundleFile = name + ".dat";
            isZip = true;
            if (!versionsTable.ContainsKey(bundleFile))
            {
                return null;
            }
        }
        string fullPath = FindFile(bundleFile);
        if (isZip || fullPath.StartsWith("jar:file://"))
        {
            byte[] data = LoadFileSync(bundleFile);
            if (data == null) return null;
            AssetBundle assetBundle = AssetBundle.LoadFromMemory(data);
            if (assetBundle == null) return null;
            retSize = data.Length;
            return assetBundle;
        }
        AssetBundle retVal = AssetBundle.LoadFromFile(fullPath);
        if (retVal == null) return null;
        retSize = (int)(new FileInfo(fullPath).Length);
        return retVal;
    }

    /// <summary>
    /// Editor builds read from a FileServer folder two levels above the Assets folder, per project
    /// and platform; platforms not listed use persistentDataPath.
    /// </summary>
    public static string GetPlatformPath()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.Android:
                return Application.dataPath + "!/assets/";
            case RuntimePlatform.IPhonePlayer:
                return Application.dataPath + "/Raw/";
            case RuntimePlatform.WindowsPlayer:
                return GameConfig.dataPath + "/";
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.OSXEditor:
                return Application.dataPath + "/../../FileServer/" + GameConfig.ProjName + "/" + GameConfig.Platform + "/";
            default:
                return Application.persistentDataPath + "/";
        }
    }

}
