/*
 * Loads game assets either from Unity Resources (local mode) or from asset bundles with dependency
 * tracking, reference counting and a delayed unload queue. In network mode Init reads the
 * dependency table, then the versions, extracts the Lua scripts when their version changed, and
 * loads the keep and font bundles; ready turns true if no step failed. Callers load through
 * LoadAssetBundle or LoadGameObject, which add a reference to a bundle and its loaded
 * dependencies, and release them with UnloadAssetBundle. A bundle whose count reaches zero moves
 * to unloadQueue, where gc unloads it after 60 seconds or when queued bundles exceed 30 MiB.
 * fileMap, shared by all lookups, turns short asset names into bundle paths.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.IO;
using System.Text;
using LuaInterface;

public class AssetBundleManager
{
    /// <summary>
    /// Set true at the end of Init; stays false when a step sets loadError and Init exits early.
    /// </summary>
    public static bool ready = false;
    /// <summary>
    /// Raised by LoadDepends or ExtractLuaScriptsImpl when a required file comes back without data;
    /// Init checks it after each step and stops.
    /// </summary>
    public static bool loadError = false;
    /// <summary>
    /// Resolved once when the class is first used; ExtractLuaScriptsImpl deletes and recreates this
    /// folder.
    /// </summary>
    private static string luaPath = GameConfig.GetLuaPath();
    /// <summary>
    /// Bundle path to AssetBundle for bundles that are loaded and not queued; AddRef,
    /// RecoverAssetBundleFromTrash and UnloadAllAssetBundles move entries between this table and
    /// unloadQueue.
    /// </summary>
    private static Hashtable loadedAssetBundles = new Hashtable();
    /// <summary>
    /// Names whose asynchronous load failed; LoadAssetBundle reads it to stop waiting on a
    /// dependency that will not appear. Nothing in this class removes entries.
    /// </summary>
    private static Hashtable loadFailAssetBundles = new Hashtable();
    /// <summary>
    /// Bundle path to int reference count; the entry is dropped when the count reaches zero, and a
    /// missing entry counts as zero in AddRef.
    /// </summary>
    private static Hashtable loadedAssetBundleRefs = new Hashtable();
    /// <summary>
    /// Bundle path to string[] of dependency bundle paths, filled from clientFiles.xml; null until
    /// LoadDepends runs, which LoadAssetBundle tolerates.
    /// </summary>
    private static Hashtable dependsTable = null;
    /// <summary>
    /// In-flight asynchronous loads, used as a set so a second request for the same name waits
    /// instead of loading twice; its size also throttles dependency loading in LoadAssetBundle.
    /// </summary>
    private static Hashtable loadingAssetBundles = new Hashtable();
    /// <summary>
    /// Bundle path to file size in bytes, read by gc to total the size of queued bundles.
    /// </summary>
    private static Hashtable loadedAssetBundleSize = new Hashtable();
    /// <summary>
    /// Flat list of triples: bundle path, AssetBundle, and (int)Time.time when it was queued. Every
    /// insert and removal touches three consecutive slots so index steps of three stay aligned.
    /// </summary>
    private static ArrayList unloadQueue = new ArrayList();
    /// <summary>
    /// Short asset name to bundle path, or in local mode to the Resources path with extension; keys
    /// use underscores in place of spaces, matching the Replace calls in the lookups.
    /// </summary>
    private static Hashtable fileMap = new Hashtable();
    /// <summary>
    /// Local mode: short name to Resources path without extension, built from the filelist asset in
    /// Init.
    /// </summary>
    public static Hashtable localResources = new Hashtable();
    /// <summary>
    /// Bundles flagged in clientFiles.xml for runtime texture filling; this and the other cache
    /// tables stay null until LoadDepends runs.
    /// </summary>
    private static Hashtable useTextureCacheBundles;
    private static Hashtable useFontCacheBundles;
    private static Hashtable useBmFontCacheBundles;
    /// <summary>
    /// Material name to alternating texture property names and texture paths, read by
    /// LoadCachedTexture in steps of two.
    /// </summary>
    private static Hashtable materialDepends;
    /// <summary>
    /// Font name to the path handed to TextureCache.LoadFont; Init also loads each value as a
    /// bundle.
    /// </summary>
    private static Hashtable fontMapping;
    /// <summary>
    /// Bitmap font name to a two-element array: font URL, then atlas path.
    /// </summary>
    private static Hashtable bmFontMapping;
    private static Hashtable bmFontDepends;
    /// <summary>
    /// Bundle path to requested name for preloads still running; PreloadGameObjectImpl holds its
    /// entry across the load, so the count is the number in flight.
    /// </summary>
    private static Hashtable preloadingGameObjects = new Hashtable();
    /// <summary>
    /// Bundle path to the loaded Object, possibly null if the load failed; LoadGameObject and
    /// LoadGameObjectSync return from here before touching any bundle.
    /// </summary>
    private static Hashtable preloadedGameObjects = new Hashtable();
    /// <summary>
    /// Bundles named in the keep list of clientFiles.xml; Init loads them and gc leaves them in the
    /// queue.
    /// </summary>
    private static Hashtable keepBundles;
    /// <summary>
    /// True from the start of LoadScene until its scene finishes loading; asyncOpt is the scene
    /// operation callers can poll and is null while the scene bundle is still loading.
    /// </summary>
    public static bool loadingScene = false;
    public static AsyncOperation asyncOpt = null;

    public static IEnumerator Init()
    {
        // Both flags are reset so a repeated Init starts unready and error-free.
        AssetBundleManager.ready = false;
        AssetBundleManager.loadError = false;
        AssetFileManager.InitPathInfo();

        if (GameConfig.LocalMode)
        {
            // The filelist text holds pairs of lines, an asset file name followed by its path; a
            // blank or missing line ends the list.
            TextAsset fileListTxt = Resources.Load("filelist") as TextAsset;
            StringReader sr = new StringReader(fileListTxt.text);
            AssetBundleManager.localResources.Clear();
            while (true)
            {
                string name = sr.ReadLine();
                if (string.IsNullOrEmpty(name))
                {
                    break;
                }
                string path = sr.ReadLine();
                if (string.IsNullOrEmpty(path))
                {
                    break;
                }
                // The key is the name without its extension, e.g. "Hero.prefab" gives "Hero", so
                // every listed name needs a dot.
                string shortName = name.Substring(0, name.LastIndexOf('.'));
                // fileMap keeps the path with extension; a later line with the same short name
                // overwrites it.
                AssetBundleManager.fileMap[shortName] = path;
                // A repeated short name is reported only when the newer path is a prefab; the
                // later entry still replaces the earlier one below.
                if (AssetBundleManager.localResources.ContainsKey(shortName) && path.EndsWith(".prefab"))
                {
                    Debug.LogError("Fatal Error: duplicate resource name '" + name + "'.");
                }
                // Atlas_ entries enter localResources only when their path is a prefab, so other
                // files listed under an atlas name stay out of Resources lookups.
                if (name.StartsWith("Atlas_"))
                {
                    if (path.EndsWith(".prefab"))
                    {
                        path = path.Substring(0, path.LastIndexOf('.'));
                        AssetBundleManager.localResources[shortName] = path;
                    }
                }
                else
                {
                    // Resources.Load takes paths without extension, e.g. "UI/Hero.prefab" is
                    // stored as "UI/Hero".
                    path = path.Substring(0, path.LastIndexOf('.'));
                    AssetBundleManager.localResources[shortName] = path;
                }
            }
        }
        else
        {
            // Order matters: LoadDepends fills fileMap and the cache tables, LoadVersions fills
            // versionsTable which ExtractLuaScripts reads, and the loops below need keepBundles
            // and fontMapping.
            yield return GameMain.Instance.StartCoroutine(AssetBundleManager.LoadDepends());
            if (AssetBundleManager.loadError)
            {
                yield break;
            }

            yield return GameMain.Instance.StartCoroutine(AssetFileManager.LoadVersions());
            if (AssetFileManager.loadError)
            {
                yield break;
            }

            yield return GameMain.Instance.StartCoroutine(AssetBundleManager.ExtractLuaScripts());
            if (AssetBundleManager.loadError)
            {
                yield break;
            }

            // These bundles are loaded without AddRef, so they hold no reference count and sit in
            // loadedAssetBundles until something queues them.
            foreach (string keepBundle in keepBundles.Keys)
            {
                yield return GameMain.Instance.StartCoroutine(AssetBundleManager.LoadSingleAssetBundle(keepBundle));
            }

            // fontMapping values are loaded as bundles here, the same strings LoadCachedTexture
            // later passes to TextureCache.LoadFont.
            foreach (string fontBundle in fontMapping.Values)
            {
                yield return GameMain.Instance.StartCoroutine(AssetBundleManager.LoadSingleAssetBundle(fontBundle));
            }
        }

        AssetBundleManager.ready = true;
    }

    public static string GetLuaPath()
    {
        return AssetBundleManager.luaPath;
    }

    protected static IEnumerator LoadDepends()
    {
        // All tables except fileMap are replaced before reading, so a rerun from OnFileUpdated
        // starts empty; fileMap keeps earlier entries and later writes overwrite them.
        AssetBundleManager.dependsTable = new Hashtable();
        AssetBundleManager.useTextureCacheBundles = new Hashtable();
        AssetBundleManager.useFontCacheBundles = new Hashtable();
        AssetBundleManager.useBmFontCacheBundles = new Hashtable();
        AssetBundleManager.materialDepends = new Hashtable();
        AssetBundleManager.fontMapping = new Hashtable();
        AssetBundleManager.bmFontMapping = new Hashtable();
        AssetBundleManager.keepBundles = new Hashtable();

        string versionXml = "versions.xml";
        // Without versions.xml the method returns with every table empty and loadError unset, so
        // Init continues.
        if (!AssetFileManager.IsFileExists(AssetFileManager.FindFile(versionXml)))
        {
            yield break;
        }

        LoadFileRequest req = new LoadFileRequest("clientFiles.xml");
        yield return GameMain.Instance.StartCoroutine(AssetFileManager.LoadFileAsync(req));
        if (req.data == null)
        {
            AssetBundleManager.loadError = true;
            yield break;
        }
        byte[] xmlData = req.data;
        // clientFiles.xml is read as binary: a leading int that is skipped, a module count, then
        // per module the bundle records, material refs, font refs, bitmap font refs and the keep
        // list, in that order; any extra or missing read shifts every later field.
        MyBinaryReader ins = new MyBinaryReader(new MemoryStream(xmlData));

        ins.readInt();
        int moduleCount = ins.readInt();
        for (int i = 0; i < moduleCount; ++i)
        {
            int bundleCount = ins.readInt();
            for (int j = 0; j < bundleCount; ++j)
            {
                string abName = ins.readUTF();
                // The short key is the part after the first slash, e.g. "UI/Login" is reachable as
                // "Login"; a name without a slash maps to itself because IndexOf returns -1.
                string objName = abName.Substring(abName.IndexOf("/") + 1);
                AssetBundleManager.fileMap[objName] = abName;

                int dependCount = ins.readInt();
                string[] depends = new string[dependCount];
                for (int k = 0; k < dependCount; ++k)
                {
                    string depAbName = ins.readUTF();
                    depends[k] = depAbName;
                    // Dependencies go into fileMap too, so assets inside a dependency bundle can
                    // be found by short name.
                    depAbName = depAbName.Substring(depAbName.IndexOf("/") + 1);
                    AssetBundleManager.fileMap[depAbName] = depends[k];
                }

                // Hashtable.Add throws on a repeated key, so a bundle name may appear once across
                // all modules.
                AssetBundleManager.dependsTable.Add(abName, depends);

                // Three flag bytes follow each bundle in fixed order: texture cache, dynamic font
                // cache, bitmap font cache; a value of 1 marks the bundle.
                if (ins.readByte() == (byte)1)
                {
                    AssetBundleManager.useTextureCacheBundles.Add(abName, abName);
                }
                if (ins.readByte() == (byte)1)
                {
                    AssetBundleManager.useFontCacheBundles.Add(abName, abName);
                }
                if (ins.readByte() == (byte)1)
                {
                    AssetBundleManager.useBmFontCacheBundles.Add(abName, abName);
                }
            }

            int matrefCount = ins.readInt();
            for (int k = 0; k < matrefCount; k++)
            {
                string matName = ins.readUTF();
                // Material names map to bundles under "Pub/dp_", which is why lookups elsewhere
                // retry with a "dp_" prefix.
                AssetBundleManager.fileMap[matName] = "Pub/dp_" + matName;
                // The pair count is one byte, so a material lists at most 255 pairs; they are
                // stored flat as property name then texture path.
                int paramCount = ins.readByte();
                string[] _params = new string[paramCount * 2];
                for (int kk = 0; kk < paramCount; kk++)
                {
                    _params[kk * 2] = ins.readUTF();
                    _params[kk * 2 + 1] = ins.readUTF();
                }
                AssetBundleManager.materialDepends.Add(matName, _params);
            }

            int fontrefCount = ins.readInt();
            for (int k = 0; k < fontrefCount; k++)
            {
                string fontName = ins.readUTF();
                string fontURL = ins.readUTF();
                // A font name maps to itself in fileMap, while fontMapping holds the path handed
                // to TextureCache.
                AssetBundleManager.fileMap[fontName] = fontName;
                AssetBundleManager.fontMapping.Add(fontName, fontURL);
            }

            int bmFontrefCount = ins.readInt();
            for (int k = 0; k < bmFontrefCount; k++)
            {
                string bmFontName = ins.readUTF();
                string bmFontURL = ins.readUTF();
                string bmFontAtlas = ins.readUTF();
                AssetBundleManager.fileMap[bmFontName] = bmFontURL;
                AssetBundleManager.bmFontMapping.Add(bmFontName, new string[] { bmFontURL, bmFontAtlas });
            }

            int keepCount = ins.readInt();
            for (int k = 0; k < keepCount; ++k)
            {
                string keepName = ins.readUTF();
                string key = keepName.Substring(keepName.IndexOf("/") + 1);
                AssetBundleManager.fileMap[key] = keepName;
                // Repeated keep entries are skipped, unlike the other tables, where Add throws on
                // a repeat.
                if (!keepBundles.ContainsKey(keepName))
                {
                    keepBundles.Add(keepName, keepName);
                }
            }
        }
        ins.Close();
    }

    public static IEnumerator ExtractLuaScriptsImpl()
    {
        // Local mode reads scripts from elsewhere, so nothing is extracted.
        if (GameConfig.LocalMode)
            yield break;

        LoadFileRequest req = new LoadFileRequest("Lua/luascripts.dat");
        yield return GameMain.Instance.StartCoroutine(AssetFileManager.LoadFileAsync(req));

        if (req.data == null)
        {
            AssetBundleManager.loadError = true;
            yield break;
        }

        PackageFile pkgFile = new PackageFile();
        pkgFile.Load(req.data);

        // The folder is cleared first so scripts dropped from the new package do not linger from
        // an earlier extraction.
        if (Directory.Exists(AssetBundleManager.luaPath))
            Directory.Delete(AssetBundleManager.luaPath, true);
        Directory.CreateDirectory(AssetBundleManager.luaPath);
        Debug.Log("luaPath=" + AssetBundleManager.luaPath);

        for (int i = 0; i < pkgFile.GetFileCount(); ++i)
        {
            PackageFileItem item = pkgFile.GetFile(i);
            string fullPath = Path.Combine(AssetBundleManager.luaPath, item.name);
            // Entry names are combined with luaPath and resolved; a name resolving outside the
            // folder, such as one with "../", is logged and not written.
            if (!IsInsideFolder(AssetBundleManager.luaPath, fullPath))
            {
                Debug.LogError("Invalid lua script entry: " + item.name);
                continue;
            }
            // Nested entries need their parent folders; the parent is the text before the last '/'
            // of the combined path.
            if (item.name.Contains("/"))
            {
                string par = fullPath.Substring(0, fullPath.LastIndexOf('/'));
                Directory.CreateDirectory(par);
            }
            File.WriteAllBytes(fullPath, item.data);
        }
    }

    /// <summary>
    /// Resolves both paths to absolute form and compares by ordinal prefix. The base gets a
    /// trailing separator first, so "/data/lua" becomes "/data/lua/" and a sibling such as
    /// "/data/lua2/a.lua" does not count as inside. An empty base stands for the current directory.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
        {
            baseFull += Path.DirectorySeparatorChar;
        }
        string targetFull = Path.GetFullPath(path);
        return targetFull.StartsWith(baseFull, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Extracts only when the stored luaversion is missing or differs from the version listed for
    /// luascripts.dat. The marker is written after a successful extraction, so an interrupted or
    /// failed run extracts again next time.
    /// </summary>
    protected static IEnumerator ExtractLuaScripts()
    {
        // Reads versionsTable, so LoadVersions must have run first, as Init arranges.
        string pkgVersion = (string)AssetFileManager.versionsTable["Lua/luascripts.dat"];
        byte[] luaVersionData = AssetFileManager.LoadDownloadFile("luaversion");
        bool needUnzip;
        if (luaVersionData == null)
        {
            needUnzip = true;
        }
        else
        {
            string luaVersion = Encoding.ASCII.GetString(luaVersionData);
            // The stored marker is compared as ASCII text and must match the listed version string
            // exactly.
            needUnzip = luaVersion != pkgVersion;
        }

        if (needUnzip)
        {
            yield return GameMain.Instance.StartCoroutine(AssetBundleManager.ExtractLuaScriptsImpl());
            if (AssetBundleManager.loadError)
            {
                yield break;
            }
            luaVersionData = Encoding.ASCII.GetBytes(pkgVersion);
            File.WriteAllBytes(AssetFileManager.downloadPath + "luaversion", luaVersionData);
        }
    }

    /// <summary>
    /// Looks for name among the queued triples; on a hit the bundle moves back into
    /// loadedAssetBundles and the triple is removed, so a recently released bundle is reused
    /// without reading the file. Its reference count is not restored and starts again from the
    /// caller's next AddRef. Returns false when the name is not queued.
    /// </summary>
    protected static bool RecoverAssetBundleFromTrash(string name)
    {
        for (int i = 0; i < unloadQueue.Count; i += 3)
        {
            string objName = unloadQueue[i] as string;
            if (objName == name)
            {
                loadedAssetBundles.Add(name, unloadQueue[i + 1] as AssetBundle);
                // Three removals at the same index drop name, bundle and timestamp, since the list
                // shifts left after each one.
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                Debuger.LogLoader("Recover onload queue:" + name);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Loads one bundle without dependencies or reference counting. A queued copy is recovered
    /// first; otherwise it waits for any load of the same name already in flight and returns if
    /// that produced the bundle.
    /// </summary>
    protected static IEnumerator LoadSingleAssetBundle(string name)
    {
        if (RecoverAssetBundleFromTrash(name))
        {
            yield break;
        }

        while (loadingAssetBundles.ContainsKey(name))
        {
            yield return null;
        }
        if (loadedAssetBundles.ContainsKey(name))
        {
            yield break;
        }

        Debuger.LogLoader("Load " + name + "...");

        // Marked in flight before the first yield so concurrent callers wait in the loop above.
        loadingAssetBundles.Add(name, name);
        object[] loadInfo = new object[2];
        // AssetFileManager fills slot 0 with the bundle and slot 1 with its size; a null bundle
        // means failure.
        yield return GameMain.Instance.StartCoroutine(AssetFileManager.LoadSingleAssetBundle(name, loadInfo));
        if (loadInfo[0] == null)
        {
            // Another path may have added or queued the bundle while this load was pending, so
            // both are rechecked before recording a failure.
            if (!loadedAssetBundles.ContainsKey(name) && !RecoverAssetBundleFromTrash(name))
            {
                Debuger.LogError("Load " + name + " failed");
                if (!loadFailAssetBundles.ContainsKey(name))
                {
                    loadFailAssetBundles.Add(name, name);
                }
            }
        }
        else
        {
            loadedAssetBundles.Add(name, (AssetBundle)loadInfo[0]);
            loadedAssetBundleSize[name] = (int)loadInfo[1];
            Debuger.LogLoader("Load " + name + " ok");
        }
        // Cleared on success and failure alike, releasing any waiters.
        loadingAssetBundles.Remove(name);
    }

    /// <summary>
    /// Blocking counterpart; it does not consult loadingAssetBundles and does not record failures
    /// in loadFailAssetBundles.
    /// </summary>
    protected static void LoadSingleAssetBundleSync(string name)
    {
        if (RecoverAssetBundleFromTrash(name))
        {
            return;
        }

        if (loadedAssetBundles.ContainsKey(name))
        {
            return;
        }

        Debuger.LogLoader("Load " + name + "...");

        int fileSize = 0;
        AssetBundle bundle = AssetFileManager.LoadSingleAssetBundleSync(name, ref fileSize);
        if (bundle == null)
        {
            Debug.LogError("Load " + name + "fail");
        }
        else
        {
            loadedAssetBundles.Add(name, bundle);
            loadedAssetBundleSize[name] = fileSize;
            Debuger.LogLoader("Load " + name + " ok");
        }
    }

    /// <summary>
    /// Two passes over unloadQueue. The first unloads entries queued more than 60 seconds ago and
    /// sums the sizes of the rest; the second unloads from the front, the oldest entries, while the
    /// sum exceeds 30 MiB. Keep bundles are skipped and not counted. Example: young entries of 20,
    /// 15 and 5 MiB sum to 40 MiB, so the first is unloaded and the other two stay at 20 MiB.
    /// </summary>
    protected static void gc()
    {
        int allSize = 0;
        for (int i = 0; i < unloadQueue.Count; i += 3)
        {
            string name = unloadQueue[i] as string;
            if (keepBundles != null && keepBundles.ContainsKey(name))
            {
                continue;
            }
            int time = (int)unloadQueue[i + 2];
            // Timestamps were truncated to whole seconds, so an entry counts as old once Time.time
            // is more than 60 past it.
            if (Time.time - time > 60)
            {
                AssetBundle bundle = unloadQueue[i + 1] as AssetBundle;
                // Unload(false) frees the bundle but keeps assets already loaded from it alive.
                bundle.Unload(false);
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                Debuger.LogLoader("Unload " + name);
                // Stepping back three cancels the loop increment, so the triple that moved into
                // this slot is checked next.
                i = i - 3;
            }
            else
            {
                allSize += (int)loadedAssetBundleSize[name];
            }
        }

        for (int i = 0; i < unloadQueue.Count; i += 3)
        {
            string name = unloadQueue[i] as string;
            if (keepBundles != null && keepBundles.ContainsKey(name))
            {
                continue;
            }
            // Once the total is at or under the limit, the remaining entries are left in place.
            if (allSize > 30 * 1024 * 1024)
            {
                allSize -= (int)loadedAssetBundleSize[name];
                AssetBundle bundle = unloadQueue[i + 1] as AssetBundle;
                bundle.Unload(false);
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                Debuger.LogLoader("Unload " + name);
                i = i - 3;
            }
        }
    }

    /// <summary>
    /// Drops the bundle holding an asset, queued or loaded, regardless of its reference count. The
    /// lookup tries the plain name, then "dp_" + name + "_", then "dp_" + name.
    /// </summary>
    public static void UnloadAsset(string name)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name + "_"] as string;
        }
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        if (bundleName == null)
        {
            Debug.LogError("Not found " + name);
            return;
        }

        AssetBundle ab = null;
        for (int i = 0; i < unloadQueue.Count; i += 3)
        {
            string objName = unloadQueue[i] as string;
            if (objName == bundleName)
            {
                ab = unloadQueue[i + 1] as AssetBundle;
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                unloadQueue.RemoveAt(i);
                break;
            }
        }
        if (ab == null && loadedAssetBundles.ContainsKey(bundleName))
        {
            ab = loadedAssetBundles[bundleName] as AssetBundle;
            loadedAssetBundles.Remove(bundleName);
            loadedAssetBundleRefs.Remove(bundleName);
        }
        if (ab != null)
        {
            // Unload(true) also destroys objects already loaded from the bundle, so callers must
            // have stopped using them.
            ab.Unload(true);
            Debug.Log("UnloadAsset true=" + name);
        }
    }

    /// <summary>
    /// Changes the count of a loaded bundle; names not in loadedAssetBundles are ignored, so a
    /// bundle that failed to load gets no count. At zero or below the bundle moves to unloadQueue
    /// with the current time and gc runs. Example: count 1 with delta -1 gives 0, so the bundle is
    /// queued; a later load recovers it with a fresh count.
    /// </summary>
    protected static void AddRef(string name, int delta)
    {
        if (!loadedAssetBundles.ContainsKey(name))
        {
            return;
        }
        int refCount;
        if (loadedAssetBundleRefs.ContainsKey(name))
        {
            refCount = (int)loadedAssetBundleRefs[name] + delta;
        }
        else
        {
            // With no entry the count starts from zero, so a first +1 gives 1.
            refCount = delta;
        }

        if (refCount <= 0)
        {
            AssetBundle ab = loadedAssetBundles[name] as AssetBundle;
            loadedAssetBundleRefs.Remove(name);
            loadedAssetBundles.Remove(name);
            Debuger.LogLoader("Add to unload queue " + name);
            unloadQueue.Add(name);
            unloadQueue.Add(ab);
            unloadQueue.Add((int)Time.time);
            gc();
        }
        else
        {
            loadedAssetBundleRefs[name] = refCount;
        }
    }

    /// <summary>
    /// Loads a bundle and its dependencies and adds one reference to the bundle and to each
    /// dependency that ends up loaded; UnloadAssetBundle(name, true) releases the same set.
    /// </summary>
    public static IEnumerator LoadAssetBundle(string name)
    {
        if (GameConfig.LocalMode)
        {
            Debug.LogError("LoadAssetBundle is not supported in local mode.");
            yield break;
        }

        if (dependsTable != null)
        {
            string[] depends = (string[])dependsTable[name];
            if (depends != null)
            {
                ArrayList loadingBundles = new ArrayList();
                // The loop runs to depends.Length inclusive: the extra pass yields frame by frame
                // until every dependency this call started has loaded or failed. Each pass first
                // sweeps loadingBundles, referencing those now loaded and dropping those in
                // loadFailAssetBundles. Example: with A loaded and B not, A is referenced at once,
                // B is loaded and listed, and the final pass references B and exits.
                for (int i = 0; i <= depends.Length; ++i)
                {
                    for (int j = 0; j < loadingBundles.Count; ++j)
                    {
                        if (loadedAssetBundles.ContainsKey(loadingBundles[j]))
                        {
                            AddRef((string)(loadingBundles[j]), 1);
                            loadingBundles.RemoveAt(j);
                            j = j - 1;
                        }
                        else if (AssetBundleManager.loadFailAssetBundles.ContainsKey(loadingBundles[j]))
                        {
                            loadingBundles.RemoveAt(j);
                            j = j - 1;
                        }
                    }

                    if (i == depends.Length)
                    {
                        if (loadingBundles.Count == 0)
                        {
                            break;
                        }
                        yield return null;
                        // Decrementing i keeps the loop on the wait pass after the increment.
                        i = i - 1;
                        continue;
                    }

                    if (!loadedAssetBundles.ContainsKey(depends[i]))
                    {
                        // At most ten dependencies from this call, or ten loads overall, may be
                        // pending; past that the same index is retried next frame.
                        if (loadingBundles.Count >= 10 || AssetBundleManager.loadingAssetBundles.Count >= 10)
                        {
                            i = i - 1;
                            yield return null;
                            continue;
                        }

                        // The listed dependency gets its reference from the sweep on the next
                        // pass, which instead drops it if the load failed.
                        yield return GameMain.Instance.StartCoroutine(LoadSingleAssetBundle(depends[i]));
                        loadingBundles.Add(depends[i]);
                    }
                    else
                    {
                        AddRef(depends[i], 1);
                    }
                }
            }
        }

        // The main bundle is referenced even if its load failed; AddRef then ignores it.
        yield return GameMain.Instance.StartCoroutine(LoadSingleAssetBundle(name));
        AddRef(name, 1);
    }

    /// <summary>
    /// Blocking counterpart: loads each dependency then the bundle, adding one reference to each
    /// that loaded. It reads dependsTable without a null check, so LoadDepends must have run.
    /// </summary>
    public static void LoadAssetBundleSync(string name)
    {
        if (GameConfig.LocalMode)
        {
            Debug.LogError("LoadAssetBundleSync is not supported in local mode.");
            return;
        }

        string[] depends = (string[])dependsTable[name];
        if (depends != null)
        {
            for (int i = 0; i < depends.Length; ++i)
            {
                LoadSingleAssetBundleSync(depends[i]);
                AddRef(depends[i], 1);
            }
        }

        LoadSingleAssetBundleSync(name);
        AddRef(name, 1);
    }

    /// <summary>
    /// Returns null for bundles not loaded, including ones waiting in unloadQueue.
    /// </summary>
    public static AssetBundle GetLoadedAssetBundle(string name)
    {
        if (GameConfig.LocalMode)
        {
            Debug.LogError("GetLoadedAssetBundle is not supported in local mode.");
            return null;
        }
        return (AssetBundle)loadedAssetBundles[name];
    }

    /// <summary>
    /// Releases what LoadAssetBundle added: one reference from each dependency when unloadDepends
    /// is set, then one from the bundle. Bundles reaching zero go to unloadQueue rather than
    /// unloading at once.
    /// </summary>
    public static void UnloadAssetBundle(string name, bool unloadDepends)
    {
        if (GameConfig.LocalMode)
        {
            Debug.LogError("UnloadAssetBundle is not supported in local mode.");
            return;
        }
        if (unloadDepends && dependsTable != null)
        {
            string[] depends = (string[])dependsTable[name];
            if (depends != null)
            {
                foreach (string depName in depends)
                {
                    AddRef(depName, -1);
                }
            }
        }
        AddRef(name, -1);
    }

    /// <summary>
    /// Queues every loaded bundle with the current time and clears all counts, then runs gc, which
    /// frees only what exceeds 30 MiB; the rest stay recoverable until 60 seconds pass, and keep
    /// bundles stay queued.
    /// </summary>
    public static void UnloadAllAssetBundles()
    {
        if (GameConfig.LocalMode)
        {
            return;
        }

        // 注意此时使用的资源bundle信息并没有清除，当资源未加载时直接使用LoadSingleAssetBundle也可以实现按需加载
        foreach (string abName in loadedAssetBundles.Keys)
        {
            AssetBundle ab = loadedAssetBundles[abName] as AssetBundle;
            Debuger.LogLoader("Add to unload queue " + abName);
            unloadQueue.Add(abName);
            unloadQueue.Add(ab);
            unloadQueue.Add((int)Time.time);
        }
        loadedAssetBundles.Clear();
        loadedAssetBundleRefs.Clear();
        gc();
    }

    /// <summary>
    /// In network mode the scene bundle is "Scenes/" plus the scene name; it is loaded with
    /// dependencies, the scene loads by name, then the references are released.
    /// </summary>
    public static IEnumerator LoadScene(string name)
    {
        AssetBundleManager.loadingScene = true;
        if (!GameConfig.LocalMode)
        {
            string bundleName = "Scenes/" + name;
            AssetBundleManager.asyncOpt = null;
            Debug.Log("LoadScene start1=" + Time.realtimeSinceStartup);
            yield return GameMain.Instance.StartCoroutine(AssetBundleManager.LoadAssetBundle(bundleName));
            Debug.Log("LoadScene start2=" + Time.realtimeSinceStartup);
            AssetBundleManager.asyncOpt = SceneManager.LoadSceneAsync(name);
            Debug.Log("LoadScene start3=" + Time.realtimeSinceStartup);
            yield return AssetBundleManager.asyncOpt;
            // The release comes after the scene operation completes, so the bundle stays loaded
            // during the load.
            UnloadAssetBundle(bundleName, true);
        }
        else
        {
            AssetBundleManager.asyncOpt = SceneManager.LoadSceneAsync(name);
            yield return asyncOpt;
        }
        AssetBundleManager.loadingScene = false;
    }

    /// <summary>
    /// Network mode checks whether versionsTable lists the mapped bundle path with a ".unz" or
    /// ".dat" suffix; local mode checks localResources directly, without space replacement.
    /// </summary>
    public static bool IsResourceExists(string name)
    {
        if (GameConfig.LocalMode)
        {
            return localResources.ContainsKey(name);
        }
        else
        {
            string v1 = AssetBundleManager.fileMap[name.Replace(" ", "_")] as string + ".unz";
            string v2 = AssetBundleManager.fileMap[name.Replace(" ", "_")] as string + ".dat";
            return AssetFileManager.versionsTable.ContainsKey(v1) || AssetFileManager.versionsTable.ContainsKey(v2);
        }
    }

    /// <summary>
    /// Coroutine; the asset is returned in result[0], which stays unset when the name is unknown or
    /// the load fails. The lookup tries the name with spaces as underscores, then with a "dp_"
    /// prefix.
    /// </summary>
    public static IEnumerator LoadGameObject(string name, System.Type objType, Object[] result, bool autoUnloadBundle)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        if (bundleName == null)
        {
            Debug.LogError("Not found " + name);
            yield break;
        }

        // preloadedGameObjects is keyed by bundle name.
        if (AssetBundleManager.preloadedGameObjects.ContainsKey(bundleName))
        {
            result[0] = AssetBundleManager.preloadedGameObjects[bundleName] as Object;
            yield break;
        }

        if (GameConfig.LocalMode)
        {
            if (AssetBundleManager.localResources.ContainsKey(name))
            {
                string path = AssetBundleManager.localResources[name] as string;
                // Loads with the requested type first and falls back to an untyped load when that
                // yields nothing.
                ResourceRequest req = Resources.LoadAsync(path, objType);
                yield return req;
                if (req.isDone)
                {
                    result[0] = req.asset;
                }
                if (result[0] == null)
                {
                    ResourceRequest req2 = Resources.LoadAsync(path);
                    yield return req2;
                    if (req2.isDone)
                    {
                        result[0] = req2.asset;
                    }
                }
            }
            else
            {
                Debug.LogError("Miss resource: " + name);
            }
        }
        else
        {
            // With autoUnloadBundle the references are released right after the asset is read; the
            // asset stays usable because gc unloads with Unload(false).
            yield return GameMain.Instance.StartCoroutine(AssetBundleManager.LoadAssetBundle(bundleName));
            AssetBundle ab = GetLoadedAssetBundle(bundleName);
            if (ab != null)
            {
                // The typed lookup can miss an asset stored under another type, hence the untyped
                // retry.
                result[0] = ab.LoadAsset(name, objType);
                if (result[0] == null)
                {
                    result[0] = ab.LoadAsset(name);
                }
            }
            if (autoUnloadBundle)
            {
                UnloadAssetBundle(bundleName, true);
            }
        }
    }

    /// <summary>
    /// Blocking counterpart of LoadGameObject; its lookup also tries "dp_" + name + "_" between the
    /// two keys LoadGameObject uses. A preloaded null entry is returned as null with an error
    /// logged.
    /// </summary>
    public static Object LoadGameObjectSync(string name, System.Type objType, bool autoUnloadBundle)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name + "_"] as string;
        }
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        if (bundleName == null)
        {
            Debug.LogError("Not found " + name);
            return null;
        }

        if (AssetBundleManager.preloadedGameObjects.ContainsKey(bundleName))
        {
            Object go = AssetBundleManager.preloadedGameObjects[bundleName] as Object;
            if (go == null)
            {
                Debug.LogError("nil object");
            }
            return go;
        }

        if (GameConfig.LocalMode)
        {
            if (AssetBundleManager.localResources.ContainsKey(name))
            {
                string path = AssetBundleManager.localResources[name] as string;
                // In local mode the typed load is tried only for GameObject; other types load
                // untyped.
                if (objType == typeof(GameObject))
                {
                    Object obj = Resources.Load(path, objType);
                    if (obj == null)
                    {
                        obj = Resources.Load(path);
                    }
                    return obj;
                }
                else
                {
                    return Resources.Load(path);
                }
            }
            else
            {
                Debug.LogError("Miss resource: " + name);
                return null;
            }
        }
        else
        {
            AssetBundleManager.LoadAssetBundleSync(bundleName);
            AssetBundle ab = GetLoadedAssetBundle(bundleName);
            Object result = null;
            if (ab != null)
            {
                // A null objType skips the typed load.
                if (objType == null)
                {
                    result = ab.LoadAsset(name);
                }
                else
                {
                    result = ab.LoadAsset(name, objType);
                    if (result == null)
                    {
                        result = ab.LoadAsset(name);
                    }
                }
            }
            if (autoUnloadBundle)
            {
                AssetBundleManager.UnloadAssetBundle(bundleName, true);
            }
            return result;
        }
    }

    /// <summary>
    /// Starts filling preloadedGameObjects so later LoadGameObject calls return at once. Requests
    /// for a bundle already preloading or preloaded are ignored. Local mode loads synchronously;
    /// network mode starts a coroutine and returns without waiting for it.
    /// </summary>
    public static void PreloadGameObject(string name, System.Type objType, bool autoUnloadBundle)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        if (bundleName == null)
        {
            Debug.LogError("bundleName == null, name=" + name);
            return;
        }

        if (preloadingGameObjects.ContainsKey(bundleName) || preloadedGameObjects.ContainsKey(bundleName))
        {
            return;
        }

        if (GameConfig.LocalMode)
        {
            preloadedGameObjects[bundleName] = LoadGameObjectSync(name, objType, autoUnloadBundle);
        }
        else
        {
            GameMain.Instance.StartCoroutine(PreloadGameObjectImpl(name, objType, autoUnloadBundle));
        }
    }

    static IEnumerator PreloadGameObjectImpl(string name, System.Type objType, bool autoUnloadBundle)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }

        // Waits while more than ten preloads are in flight, so up to eleven run at once.
        while (preloadingGameObjects.Count > 10)
        {
            yield return null;
        }
        // Another request for the same object may have started while this one waited.
        if (preloadingGameObjects.ContainsKey(bundleName) || preloadedGameObjects.ContainsKey(bundleName))
        {
            yield break;
        }

        preloadingGameObjects[bundleName] = name;
        Object[] result = new Object[1];
        yield return GameMain.Instance.StartCoroutine(LoadGameObject(name, objType, result, autoUnloadBundle));
        // Stored even when result[0] is null, so a failed preload still counts as preloaded.
        preloadedGameObjects[bundleName] = result[0];
        preloadingGameObjects.Remove(bundleName);
    }

    /// <summary>
    /// Checked by bundle name, so two names mapped to the same bundle share the answer.
    /// </summary>
    public static bool IsGameObjectPreloaded(string name)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        return preloadedGameObjects.ContainsKey(bundleName);
    }

    public static bool IsGameObjectPreloading(string name)
    {
        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        return preloadingGameObjects.ContainsKey(bundleName);
    }

    /// <summary>
    /// Drops the cached references only; bundles and their counts are untouched.
    /// </summary>
    public static void ClearPreloadedGameObjects()
    {
        preloadedGameObjects.Clear();
    }

    public static int GetPreloadingCount()
    {
        return preloadingGameObjects.Count;
    }

    public static int GetPreloadedCount()
    {
        return preloadedGameObjects.Count;
    }

    /// <summary>
    /// True when the asset's bundle was flagged in clientFiles.xml for any of the three runtime
    /// caches, meaning LoadCachedTexture has work to do for it; false in local mode.
    /// </summary>
    public static bool ContainsCachedTexture(string name)
    {
        if (GameConfig.LocalMode)
        {
            return false;
        }

        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }
        return bundleName != null && (useTextureCacheBundles.ContainsKey(bundleName) || useFontCacheBundles.ContainsKey(bundleName) || useBmFontCacheBundles.ContainsKey(bundleName));
    }

    /// <summary>
    /// Fills in resources that flagged bundles leave empty on an instantiated object: material
    /// textures on UISprite atlases, dynamic fonts and bitmap font atlases on UILabel, each fetched
    /// from TextureCache. A pass runs only when the bundle carries its flag, and only empty slots
    /// are filled, so repeat calls do not reload.
    /// </summary>
    public static void LoadCachedTexture(GameObject obj, string name)
    {
        if (GameConfig.LocalMode)
        {
            return;
        }

        name = name.Replace(" ", "_");
        string bundleName = fileMap[name] as string;
        if (bundleName == null)
        {
            bundleName = fileMap["dp_" + name] as string;
        }

        if (bundleName != null && useTextureCacheBundles != null && useTextureCacheBundles.ContainsKey(bundleName))
        {
            // The true argument includes inactive children.
            UISprite[] sprites = obj.transform.GetComponentsInChildren<UISprite>(true);
            foreach (UISprite sp in sprites)
            {
                if (sp.atlas == null)
                {
                    continue;
                }
                Material mtl = sp.atlas.spriteMaterial;
                if (mtl == null)
                {
                    continue;
                }
                string mtlName = mtl.name;
                if (!materialDepends.ContainsKey(mtlName))
                {
                    continue;
                }
                string[] depends = (string[])materialDepends[mtlName];
                // Entries come in pairs, property name at the even index and texture path after
                // it, so four entries set two textures.
                for (int i = 0; i < depends.Length; i = i + 2)
                {
                    string texPropName = depends[i];
                    string texPath = depends[i + 1];

                    if (mtl.GetTexture(texPropName) == null)
                    {
                        Texture tex = TextureCache.LoadTexture(texPath);
                        // Sprites on the same atlas share this material, so later ones find the
                        // texture set and skip the load.
                        mtl.SetTexture(texPropName, tex);
                    }
                }

            }
        }

        if (bundleName != null && useFontCacheBundles != null && useFontCacheBundles.ContainsKey(bundleName))
        {
            UILabel[] fonts = obj.transform.GetComponentsInChildren<UILabel>(true);
            foreach (UILabel fnt in fonts)
            {
                if (fnt.bitmapFont == null)
                {
                    continue;
                }
                string fntName = fnt.bitmapFont.name;
                if (!fontMapping.ContainsKey(fntName))
                {
                    continue;
                }

                if (fnt.bitmapFont.dynamicFont == null)
                {
                    string fntPath = (string)fontMapping[fntName];
                    Font dynFnt = TextureCache.LoadFont(fntPath);
                    fnt.bitmapFont.dynamicFont = dynFnt;
                }
            }
        }

        if (bundleName != null && useBmFontCacheBundles != null && useBmFontCacheBundles.ContainsKey(bundleName))
        {
            UILabel[] fonts = obj.transform.GetComponentsInChildren<UILabel>(true);
            foreach (UILabel fnt in fonts)
            {
                if (fnt.bitmapFont == null)
                {
                    continue;
                }
                string fntName = fnt.bitmapFont.name;
                if (!bmFontMapping.ContainsKey(fntName))
                {
                    continue;
                }

                // Only the second element, the atlas path, is used here.
                if (fnt.bitmapFont.atlas == null)
                {
                    string[] res = (string[])bmFontMapping[fntName];
                    string fntPath = res[0];
                    string matPath = res[1];
                    UIAtlas mat = TextureCache.LoadUIFontAtlas(matPath);
                    fnt.bitmapFont.atlas = mat;
                }
            }
        }
    }

    /// <summary>
    /// Reacts to a file replaced by an update. clientFiles.xml reruns LoadDepends and the Lua
    /// package reruns ExtractLuaScripts; then for a name with an extension the cached texture with
    /// the same base name is evicted, and a loaded bundle with that base name, e.g. "UI/Login" for
    /// "UI/Login.dat", is unloaded and reloaded synchronously. Queued bundles are not reloaded, and
    /// reference counts are kept.
    /// </summary>
    public static IEnumerator OnFileUpdated(string name)
    {
        if (name == "clientFiles.xml")
        {
            yield return GameMain.Instance.StartCoroutine(LoadDepends());
        }
        if (name == "Lua/luascripts.dat")
        {
            yield return GameMain.Instance.StartCoroutine(ExtractLuaScripts());
        }

        int pos = name.LastIndexOf('.');
        if (pos != -1)
        {
            TextureCache.RemoveFromCache(name.Substring(0, pos));
        }
        // 尝试重新加载资源，因为资源更新后必是被使用的，否则也可能会影响到之后动态加载的新资源
        if (pos != -1)
        {
            string resName = name.Substring(0, pos);
            if (loadedAssetBundles.ContainsKey(resName))
            {
                AssetBundle oldAb = loadedAssetBundles[resName] as AssetBundle;
                // Unload(false) keeps objects already created from the old bundle alive.
                oldAb.Unload(false);
                loadedAssetBundles.Remove(resName);
                int fileSize = 0;
                AssetBundle bundle = AssetFileManager.LoadSingleAssetBundleSync(resName, ref fileSize);
                if (bundle == null)
                {
                    Debug.LogError("Load " + resName + "fail");
                }
                else
                {
                    loadedAssetBundles.Add(resName, bundle);
                    loadedAssetBundleSize[resName] = fileSize;
                    Debuger.LogLoader("Load " + name + " ok");
                }
            }
        }
    }

    /// <summary>
    /// Loads a package file for Lua, passing the bytes through LZMA.Decompress when IsPIPLZ returns
    /// true, and calls func with the filled PackageFile; if the file has no data, func is called
    /// with no argument, so the Lua side receives nil.
    /// </summary>
    public static IEnumerator LoadPackageFile(string path, PackageFile pkgFile, LuaFunction func)
    {
        LoadFileRequest req = new LoadFileRequest(path);
        yield return GameMain.Instance.StartCoroutine(AssetFileManager.LoadFileAsync(req));
        if (req.data == null)
        {
            if (func != null)
            {
                func.Call();
            }
            yield break;
        }

        byte[] data = req.data;
        if (AssetFileManager.IsPIPLZ(req.data))
            data = LZMA.Decompress(req.data);

        pkgFile.Load(data);
        if (func != null)
        {
            func.Call(pkgFile);
        }
    }

}
