/*
 * Keeps the local asset cache in step with a remote server through three coroutine stages that
 * share static state. CheckUpdate asks the server for its latest update time and, if that differs
 * from the stored one, fetches a list of operations into the parallel op arrays. DoDownload
 * fetches the payload of each operation that is not a delete into a temporary file and queues it
 * in the three pending lists. DoApplyChanges replays that queue by writing or patching files under
 * the download path. updateStatus reports on whichever stage ran last, and versions.xml and
 * pending_changes are saved along the way so an interrupted run can resume;
 * DownloadRemoteAssetBundle separately fetches a single bundle on demand.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AssetBundleUpdator
{
    /// <summary>
    /// -1 until a stage first starts, 0 while CheckUpdate, DoDownload or DoApplyChanges is running,
    /// 1 when the stage finished or had nothing to do, and -2 when it failed; callers poll this
    /// value.
    /// </summary>
    public static int updateStatus = -1;
    /// <summary>
    /// Base URL for payload downloads. CheckUpdate first sets it from the update-time reply, then
    /// overwrites it with the value in the decoded operation list. Full URLs are built as base +
    /// project + "/" + model + "/" + relative name.
    /// </summary>
    private static string downloadURL = null;
    private static string downloadProjectName = null;
    private static string downloadModel = null;
    private static string serverUpdateTime = null;
    /// <summary>
    /// The five op arrays are parallel and indexed by operation: kind, target path relative to
    /// downloadPath, expected md5, relative URL and size. CheckUpdate fills them, DoDownload
    /// consumes them and sets them to null after a successful run.
    /// </summary>
    private static string[] ops = null;
    private static string[] opPaths = null;
    private static string[] opMd5s = null;
    private static string[] opUrls = null;
    private static int[] opSizes = null;
    /// <summary>
    /// Sum of opSizes, paired with updateFinishSize for a progress figure. The finished size grows
    /// by an operation's listed size, not by the bytes actually received.
    /// </summary>
    private static int updateTotalSize;
    private static int updateFinishSize = 0;
    /// <summary>
    /// Three parallel queues holding operation kind, target path and temporary data file path;
    /// entries at the same index describe one change. They are written to and read from the
    /// pending_changes file.
    /// </summary>
    private static ArrayList pendingChanges = new ArrayList();
    private static ArrayList pendingChangeFiles = new ArrayList();
    private static ArrayList pendingChangeDatas = new ArrayList();
    /// <summary>
    /// Queue length captured when DoApplyChanges begins, so callers can compare it with
    /// getPendingChanges for progress.
    /// </summary>
    private static int totalChanges = 0;
    /// <summary>
    /// Number of versions-table changes made by DownloadRemoteAssetBundle since versions.xml was
    /// last saved.
    /// </summary>
    private static int versionChangeCount = 0;

    /// <summary>
    /// Serialises versionsTable in the layout LoadVersions reads: four marker characters, an entry
    /// count, then path and md5 strings. The store update time is appended as a pseudo entry named
    /// store_update_time, which is why the count is Count+1; LoadVersions splits it back out into
    /// storeUpdateTime.
    /// </summary>
    protected static byte[] GetVersionsData()
    {
        MemoryStream ms = new MemoryStream(300000);
        MyBinaryWriter bw = new MyBinaryWriter(ms);
        bw.Write('B');
        bw.Write('I');
        bw.Write('N');
        bw.Write('D');
        bw.WriteInt(AssetFileManager.versionsTable.Count+1);
        foreach (string path in AssetFileManager.versionsTable.Keys)
        {
            bw.WriteUTF(path);
            bw.WriteUTF((string)AssetFileManager.versionsTable[path]);
        }
        bw.WriteUTF("store_update_time");
        bw.WriteUTF(AssetFileManager.storeUpdateTime);
        bw.Close();
        return ms.ToArray();
    }
    /// <summary>
    /// Writes synchronously and blocks the current frame; DoDownload calls it at checkpoints and at
    /// the end.
    /// </summary>
    protected static void SaveVersions()
    {
        File.WriteAllBytes(AssetFileManager.downloadPath + "versions.xml", GetVersionsData());
    }

    /// <summary>
    /// The table is serialised before the native write starts, so changes made during the write are
    /// only picked up by the next save.
    /// </summary>
    protected static IEnumerator SaveVersionsAsync()
    {
        string fullPath = AssetFileManager.downloadPath + "versions.xml";
        byte[] data = GetVersionsData();
        bool[] result = new bool[1];
        yield return GameMain.Instance.StartCoroutine(AsyncUtil.SaveFileAsync(fullPath, data, result));
    }

    /// <summary>
    /// Rebuilds the three queues from pending_changes, which holds a count followed by that many
    /// triples of kind, path and data file. When the file does not exist, the queues stay empty.
    /// </summary>
    protected static void LoadPendingChanges()
    {
        pendingChanges.Clear();
        pendingChangeFiles.Clear();
        pendingChangeDatas.Clear();
        byte[] data = AssetFileManager.LoadDownloadFile("pending_changes");
        if (data == null) return;
        MyBinaryReader ms = new MyBinaryReader(new MemoryStream(data));
        int count = ms.readInt();
        for (int i=0; i<count; i++)
        {
            pendingChanges.Add(ms.readUTF());
            pendingChangeFiles.Add(ms.readUTF());
            pendingChangeDatas.Add(ms.readUTF());
        }
        ms.Close();
    }

    /// <summary>
    /// Writes the queues in the layout LoadPendingChanges reads. DoDownload and DoApplyChanges both
    /// call it as a checkpoint, so a restart resumes from the last saved state.
    /// </summary>
    protected static void SavePendingChanges()
    {
        MemoryStream ms = new MemoryStream(30000);
        MyBinaryWriter bw = new MyBinaryWriter(ms);
        bw.WriteInt(pendingChanges.Count);
        for (int i = 0; i < pendingChanges.Count; i++)
        {
            bw.WriteUTF((string)pendingChanges[i]);
            bw.WriteUTF((string)pendingChangeFiles[i]);
            bw.WriteUTF((string)pendingChangeDatas[i]);
        }
        bw.Close();
        File.WriteAllBytes(AssetFileManager.downloadPath + "pending_changes", ms.ToArray());
    }

    /// <summary>
    /// Fetches one bundle by relative name, decompresses a PIPLZ payload in native code, stores it
    /// under downloadPath and records its md5. output[0] receives the decompressed bytes and stays
    /// unset on a network or decompression failure.
    /// </summary>
    public static IEnumerator DownloadRemoteAssetBundle(string name, object[] output)
    {
        string url = downloadURL + downloadProjectName + "/" + downloadModel + "/" + name;
        Debuger.LogLoader("Try download " + url);
        WWW downReq = new WWW(url);
        yield return downReq;
        if (!downReq.isDone || !String.IsNullOrEmpty(downReq.error))
        {
            Debuger.LogLoader("download fail: " + url);
            yield break;
        }
        byte[] data = downReq.bytes;
        if (AssetFileManager.IsPIPLZ(data))
        {
            object[] result = new object[1];
            // The native decompressor runs while this coroutine yields each frame. A null result
            // means the decompression failed or the declared size was over the limit.
            yield return GameMain.Instance.StartCoroutine(AsyncUtil.LZMADecompressAsync(data,result));
            data = result[0] as byte[];
            if (data==null) yield break;
        }
        yield return GameMain.Instance.StartCoroutine(doFileUpdateAsync(name, data));
        // For .dat names the md5 of the bytes as served is recorded; for other names it is the md5
        // of the decompressed bytes.
        if (name.EndsWith(".dat"))
        {
            AssetFileManager.versionsTable[name] = SimpleMD5.md5(downReq.bytes);
        }
        else
        {
            AssetFileManager.versionsTable[name] = SimpleMD5.md5(data);
        }
        // Saves in batches. The tenth change since the last save writes versions.xml at once;
        // otherwise a delayed check is started, so a burst of fewer than ten changes is still
        // saved about ten seconds later.
        versionChangeCount++;
        if (versionChangeCount >= 10)
        {
            versionChangeCount = 0;
            yield return GameMain.Instance.StartCoroutine(SaveVersionsAsync());
        }
        else
        {
            GameMain.Instance.StartCoroutine(CheckSaveVersions());
        }
        output[0] = data;
    }

    /// <summary>
    /// Waits ten seconds and saves only if changes are still unsaved. Several of these checks can
    /// be running at once; the first one to fire after a change resets the counter, so later checks
    /// do nothing until a new change arrives.
    /// </summary>
    static IEnumerator CheckSaveVersions()
    {
        yield return new WaitForSeconds(10);
        if (versionChangeCount > 0)
        {
            versionChangeCount = 0;
            yield return GameMain.Instance.StartCoroutine(SaveVersionsAsync());
        }
    }

    /// <summary>
    /// Sets updateStatus to 0, then ends at 1 (nothing to do, or op list ready) or -2 (a request
    /// failed). A cache with no stored update time first tries the simple compare by game version
    /// and falls back to posting the whole versions table.
    /// </summary>
    public static IEnumerator CheckUpdate(string url, string projectName, string model)
    {
        downloadProjectName = projectName;
        downloadModel = model;
        updateStatus = 0;
        if (GameConfig.LocalMode)
        {
            updateStatus = 1;
            yield break;
        }

        // Loaded before any request so that getPendingChanges reflects leftovers from an
        // interrupted earlier run.
        LoadPendingChanges();

        string glutUrl = url + "/latestupdatetime?project=" + WWW.EscapeURL(projectName) + "&model=" + WWW.EscapeURL(model);
        WWW glutreq = new WWW(glutUrl);
        yield return glutreq;
        if (!String.IsNullOrEmpty(glutreq.error))
        {
            Debuger.LogError("Get server update time failed: " + glutreq.error);
            updateStatus = -2;
            yield break;
        }
        if (!glutreq.isDone)
        {
            Debuger.LogError("Get server update time failed: unknown error");
            updateStatus = -2;
            yield break;
        }
        // The reply is split at its first newline: the part before it is the payload base URL and
        // the rest is the server update time. For example, "A\nB" gives downloadURL A and
        // serverUpdateTime B.
        string retTxt = glutreq.text;
        int pos = retTxt.IndexOf('\n');
        downloadURL = retTxt.Substring(0,pos);
        serverUpdateTime = retTxt.Substring(pos+1);
        // Equal times mean the cache already matches the server. ops is cleared so that
        // getUpdateCount reports 0 and DoDownload has nothing to do.
        if (serverUpdateTime == AssetFileManager.storeUpdateTime)
        {
            Debuger.Log("Server not changed");
            ops = null;
            updateStatus = 1;
            yield break;
        }
        if (GameConfig.LocalMode)
        {
            updateStatus = 1;
            yield break;
        }

        WWW vcreq = null;
        byte[] updateData = null;
        // LoadVersions leaves storeUpdateTime empty when no stored time exists, so this branch
        // covers caches that have never been updated.
        if (AssetFileManager.storeUpdateTime == String.Empty)
        {
            Debuger.Log("Begin simple version compare");
            string cmpUrl0 = url + "/versioncompare_s?project=" + WWW.EscapeURL(projectName) + "&model=" + WWW.EscapeURL(model) +
                "&version=" + WWW.EscapeURL(GameConfig.Version);
            vcreq = new WWW(cmpUrl0);
            yield return vcreq;
            if (!String.IsNullOrEmpty(vcreq.error) || !vcreq.isDone)
            {
                Debuger.Log("Simple version compare failed");
            }
            else {
                updateData = vcreq.bytes;
            }
        }

        // Reached when the simple compare was skipped or failed. The full local path-to-md5 table
        // is posted, LZMA-compressed at level 1, for the server to compare.
        if (updateData == null)
        {
            MemoryStream postms = new MemoryStream();
            MyBinaryWriter bw = new MyBinaryWriter(postms);
            bw.WriteInt(AssetFileManager.versionsTable.Count);
            foreach (string path in AssetFileManager.versionsTable.Keys)
            {
                string md5 = (string)AssetFileManager.versionsTable[path];
                bw.WriteUTF(path);
                bw.WriteUTF(md5);
            }
            bw.Flush();
            byte[] postData = postms.ToArray();
            LZMA.SetCompressLevel(1);
            postData = LZMA.Compress(postData);
            Debuger.Log("Begin version compare, data length=" + postData.Length);

            string cmpUrl = url + "/versioncompare?project=" + WWW.EscapeURL(projectName) + "&model=" + WWW.EscapeURL(model);
            vcreq = new WWW(cmpUrl, postData);
            yield return vcreq;
            if (!String.IsNullOrEmpty(vcreq.error))
            {
                Debuger.LogError("Version compare failed: " + vcreq.error);
                updateStatus = -2;
                yield break;
            }
            if (!vcreq.isDone)
            {
                Debuger.LogError("Version compare failed: unknown error");
                updateStatus = -2;
                yield break;
            }
            updateData = vcreq.bytes;
        }
        Debuger.Log("Version compare ok");
        // Decoded layout: download base URL, operation count, then for each operation its kind,
        // path, md5, relative URL and size.
        byte[] opData = LZMA.Decompress(updateData);
        MyBinaryReader br = new MyBinaryReader(new MemoryStream(opData));
        downloadURL = br.readUTF();
        int opCount = br.readInt();
        ops = new string[opCount];
        opPaths = new string[opCount];
        opMd5s = new string[opCount];
        opUrls = new string[opCount];
        opSizes = new int[opCount];
        for (int i = 0; i < opCount; i++)
        {
            ops[i] = br.readUTF();
            opPaths[i] = br.readUTF();
            opMd5s[i] = br.readUTF();
            opUrls[i] = br.readUTF();
            opSizes[i] = br.readInt();
        }

        updateTotalSize = 0;
        for (int i = 0;i < opSizes.Length; i++) {
            updateTotalSize += opSizes[i];
        }
        updateFinishSize = 0;

        updateStatus = 1;
        Debuger.Log(opCount + " update operations");
    }

    public static void CheckUpdateAsync(string url, string projectName, string model)
    {
        GameMain.Instance.StartCoroutine(CheckUpdate(url, projectName, model));
    }

    public static int getUpdateCount()
    {
        if (ops == null) return 0;
        return ops.Length;
    }

    public static int getUpdateTotalSize()
    {
        return updateTotalSize;
    }

    public static int getUpdateFinishSize()
    {
        return updateFinishSize;
    }

    public static IEnumerator DoDownload()
    {
        yield return 0;
        updateStatus = 0;

        if (GameConfig.LocalMode)
        {
            updateStatus = 1;
            yield break;
        }

        string tmpFileDir = AssetFileManager.downloadPath + "update_tmp";
        Directory.CreateDirectory(tmpFileDir);

        ArrayList waitingIndex = new ArrayList();
        ArrayList waitingTasks = new ArrayList();
        int changeBytes = 0;
        if (ops == null)
        {
            updateStatus = 1;
            yield break;
        }
        // The loop runs one index past the end. Indexes 0 to Length-1 issue requests, and index
        // Length keeps polling until every in-flight request is done. Each pass first harvests
        // finished requests. At most ten requests are in flight; when all ten slots are busy, i is
        // stepped back and the coroutine yields a frame before retrying the same operation.
        for (int i = 0; i <= ops.Length; i++)
        {
            for (int j = 0; j < waitingTasks.Count; j++)
            {
                WWW req = (WWW)waitingTasks[j];
                // An error on any request ends the whole download with -2. Results already
                // harvested stay in the queues and in versionsTable but are not saved at this
                // point.
                if (!String.IsNullOrEmpty(req.error))
                {
                    int reqIndex = (int)waitingIndex[j];
                    Debuger.LogError("download fail " + opUrls[reqIndex]);
                    updateStatus = -2;
                    yield break;
                }
                if (req.isDone)
                {
                    int reqIndex = (int)waitingIndex[j];
                    Debuger.Log("download over " + opUrls[reqIndex]);
                    // A harvested payload is queued rather than applied. It is written to
                    // update_tmp under the new queue length, so a change that makes the queue
                    // three long goes to update_tmp/3. versionsTable takes the new md5 now, before
                    // the apply step.
                    pendingChanges.Add(ops[reqIndex]);
                    pendingChangeFiles.Add(opPaths[reqIndex]);
                    string tmpFilePath = tmpFileDir + "/" + pendingChanges.Count;
                    File.WriteAllBytes(tmpFilePath, req.bytes);
                    pendingChangeDatas.Add(tmpFilePath);
                    AssetFileManager.versionsTable[opPaths[reqIndex]] = opMd5s[reqIndex];
                    changeBytes += req.bytes.Length;
                    updateFinishSize += opSizes[reqIndex];
                    // An entry is removed during iteration, so j is stepped back to revisit the
                    // slot that shifted into position j.
                    waitingIndex.RemoveAt(j);
                    waitingTasks.RemoveAt(j);
                    j--;
                }
            }
            if (i == ops.Length)
            {
                if (waitingTasks.Count == 0)
                {
                    updateFinishSize = updateTotalSize;
                    break;
                }
                else
                {
                    i--;
                    yield return null;
                }
            }
            else
            {
                // A delete operation only drops the versions entry; no request is made and nothing
                // is queued.
                if (ops[i] == "delete")
                {
                    AssetFileManager.versionsTable.Remove(opPaths[i]);
                    Debuger.Log("delete " + opPaths[i] + " ok");
                }
                else
                {
                    if (waitingTasks.Count >= 10)
                    {
                        i--;
                        yield return null;
                        continue;
                    }
                    // The relative URL in opUrls is replaced by the full URL, so later log
                    // messages for this index show the complete address.
                    opUrls[i] = downloadURL + downloadProjectName + "/" + downloadModel + "/" + opUrls[i];
                    Debuger.Log("request download " + opUrls[i]);
                    WWW newReq = new WWW(opUrls[i]);
                    waitingTasks.Add(newReq);
                    waitingIndex.Add(i);
                }
            }
            // A checkpoint is written once at least 5,000,000 harvested bytes have built up since
            // the last save.
            if (changeBytes >= 5000000)
            {
                SaveVersions();
                SavePendingChanges();
                changeBytes = 0;
            }
        }

        // The server time is stored only after every download succeeded, so the next CheckUpdate
        // treats the cache as current even though the queued changes still wait for
        // DoApplyChanges.
        AssetFileManager.storeUpdateTime = serverUpdateTime;
        SaveVersions();
        SavePendingChanges();

        Debuger.Log("download over");
        ops = null;
        opPaths = null;
        opMd5s = null;
        opUrls = null;
        opSizes = null;
        updateStatus = 1;
    }

    public static void DoDownloadAsync()
    {
        GameMain.Instance.StartCoroutine(DoDownload());
    }

    /// <summary>
    /// Applies queued changes oldest first. Each entry leaves the queue before it is processed, the
    /// queue file is rewritten after every 50 applied changes, and it is deleted at the end.
    /// "update" writes the data file as the target, and "patch" applies the data as a binary patch
    /// to the existing target.
    /// </summary>
    public static IEnumerator DoApplyChanges()
    {
        updateStatus = 0;
        if (GameConfig.LocalMode)
        {
            updateStatus = 1;
            yield break;
        }

        totalChanges = pendingChanges.Count;
        int doneCount = 0;
        while (pendingChanges.Count > 0)
        {
            string op = (string)pendingChanges[0];
            string opFile = (string)pendingChangeFiles[0];
            string opDataFile = (string)pendingChangeDatas[0];
            pendingChanges.RemoveAt(0);
            pendingChangeFiles.RemoveAt(0);
            pendingChangeDatas.RemoveAt(0);
            // A missing data file is skipped, for example one that was applied and deleted after
            // the last checkpoint save.
            if (!File.Exists(opDataFile))
            {
                continue;
            }
            byte[] opData = File.ReadAllBytes(opDataFile);
            if (op == "update")
            {
                Debuger.Log("update " + opFile);
                if (!doFileUpdate(opFile, opData))
                {
                    updateStatus = -2;
                    yield break;
                }
                Debuger.Log("update " + opFile + " ok");
            }
            else if (op == "patch")
            {
                Debuger.Log("patch " + opFile);
                int patchResult = doFilePatch(opFile, opData);
                // doFilePatch returns 0 on success, 1 on failure and 2 when the target is not in
                // the download cache yet. For 2, the built-in copy is copied into the cache and
                // the patch is tried once more.
                if (patchResult == 1)
                {
                    updateStatus = -2;
                    yield break;
                }
                else if (patchResult == 2)
                {
                    yield return GameMain.Instance.StartCoroutine(CopyInnerFile(opFile));
                    patchResult = doFilePatch(opFile, opData);
                    if (patchResult != 0)
                    {
                        updateStatus = -2;
                        yield break;
                    }
                }
                Debuger.Log("patch " + opFile + " ok");
            }
            // The bundle manager is notified before the temporary data file is deleted.
            yield return GameMain.Instance.StartCoroutine(AssetBundleManager.OnFileUpdated(opFile));
            File.Delete(opDataFile);
            doneCount++;
            if (doneCount == 50)
            {
                SavePendingChanges();
                doneCount = 0;
            }
        }
        File.Delete(AssetFileManager.downloadPath + "pending_changes");

        Debuger.Log("update over");
        updateStatus = 1;
    }

    public static void DoApplyChangesAsync()
    {
        GameMain.Instance.StartCoroutine(DoApplyChanges());
    }

    public static int getPendingChanges()
    {
        return pendingChanges.Count;
    }

    public static int getTotalChanges()
    {
        return totalChanges;
    }

    /// <summary>
    /// Resolves both paths to absolute form, and gives the base a trailing separator so a sibling
    /// folder sharing the prefix does not match. Example: with downloadPath /c/cache/, "a/b.dat"
    /// resolves inside it, while "../x" resolves to /c/x and is rejected.
    /// </summary>
    private static bool IsInsideDownloadPath(string path)
    {
        string basePath = Path.GetFullPath(AssetFileManager.downloadPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(AssetFileManager.downloadPath + path);
        return fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Writes one file under downloadPath, creating parent folders from the part before the last
    /// '/', and decompresses a PIPLZ payload first. Returns false for a path outside the cache or a
    /// failed decompression.
    /// </summary>
    protected static bool doFileUpdate(string path, byte[] data)
    {
        if (!IsInsideDownloadPath(path))
        {
            Debuger.LogError("invalid update path " + path);
            return false;
        }
        if (path.Contains("/"))
        {
            string par = path.Substring(0, path.LastIndexOf('/'));
            Directory.CreateDirectory(AssetFileManager.downloadPath + par);
        }
        if (AssetFileManager.IsPIPLZ(data))
        {
            data = LZMA.Decompress(data);
            if (data == null) return false;
        }
        string fullPath = AssetFileManager.downloadPath + path;
        File.WriteAllBytes(fullPath, data);
        return true;
    }

    /// <summary>
    /// Same steps as doFileUpdate, but the write goes through the native async saver, and a failure
    /// just ends the coroutine without a result.
    /// </summary>
    protected static IEnumerator doFileUpdateAsync(string path, byte[] data)
    {
        if (!IsInsideDownloadPath(path))
        {
            Debuger.LogError("invalid update path " + path);
            yield break;
        }
        if (path.Contains("/"))
        {
            string par = path.Substring(0, path.LastIndexOf('/'));
            Directory.CreateDirectory(AssetFileManager.downloadPath + par);
        }
        if (AssetFileManager.IsPIPLZ(data))
        {
            data = LZMA.Decompress(data);
            if (data == null) yield break;
        }
        string fullPath = AssetFileManager.downloadPath + path;
        bool[] result = new bool[1];
        yield return GameMain.Instance.StartCoroutine(AsyncUtil.SaveFileAsync(fullPath, data, result));
    }

    /// <summary>
    /// Writes the patch to a sibling ____tmpp file, lets the native patcher build ____tmp, then
    /// deletes the original and moves the output into its place. On a patch failure the original
    /// stays and only the patch file is removed.
    /// </summary>
    protected static bool doFilePatchImpl(string unzPath, byte[] patchdata)
    {
        string outPath = unzPath + "____tmp";
        string patchPath = unzPath + "____tmpp";
        File.WriteAllBytes(patchPath, patchdata);
        if (!LZMA.PatchFile(unzPath, patchPath, outPath))
        {
            File.Delete(patchPath);
            return false;
        }
        File.Delete(unzPath);
        File.Delete(patchPath);
        FileInfo fi = new FileInfo(outPath);
        fi.MoveTo(unzPath);
        return true;
    }

    protected static int doFilePatch(string path, byte[] patchdata)
    {
        if (!IsInsideDownloadPath(path))
        {
            Debuger.LogError("invalid patch path " + path);
            return 1;
        }
        string fullPath = AssetFileManager.downloadPath + path;
        if (File.Exists(fullPath))
        {
            return doFilePatchImpl(fullPath, patchdata) ? 0 : 1;
        }
        return 2;
    }

    /// <summary>
    /// Loads the file through the normal lookup, which falls back to the built-in copy when nothing
    /// is cached, and writes it into the cache so a patch has a base file.
    /// </summary>
    protected static IEnumerator CopyInnerFile(string path)
    {
        LoadFileRequest req = new LoadFileRequest(path);
        yield return GameMain.Instance.StartCoroutine(AssetFileManager.LoadFileAsync(req));
        if (req.data != null)
        {
            doFileUpdate(path, req.data);
        }
    }
}
