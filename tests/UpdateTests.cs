/*
 * Tests the hot-update cycle against a local HTTP server. xUnit builds a new instance for each
 * test, so each test starts with a client whose bundle manager was initialised from a generated
 * APK, and with a changed copy of the game served on a free loopback port. Check runs the update
 * check and captures what it prints. The tests then drive download, apply and on-demand fetch, and
 * inspect the cache, the versions table and the updater's counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

public class UpdateTests : IDisposable
{
    private Dictionary<string, byte[]> files = GameData.Files("v1");
    private string serverDir;
    private string panelPatch;
    private UpdateServer server;

    // The client runs the small game from its APK; the server holds it with changes: a patched
    // panel bundle, panel2 with a patch from another version only, new Lua scripts and
    // clientFiles.xml, a new bundle, the scene bundle gone.
    public UpdateTests()
    {
        TestEnv.Start(false, GameData.Apk("update.apk", files));
        TestEnv.Run(AssetBundleManager.Init());

        // Names the patch by the MD5 of the panel bundle the client holds from the APK.
        panelPatch = "UI/panel.unz." + SimpleMD5.md5(files["UI/panel.unz"]) + ".patch";
        string root = TestEnv.Dir("server");
        serverDir = root + "/game/android/";
        Dictionary<string, byte[]> served = new Dictionary<string, byte[]>(files);
        served.Remove("Scenes/town.unz");
        // The new panel adds an entry named extra.txt, which the apply test later finds as the
        // asset extra.
        served["UI/panel.unz"] = TestEnv.Zip(new Dictionary<string, byte[]> { { "panel.prefab", new byte[0] }, { "extra.txt", TestEnv.Text("new") } });
        served["UI/panel2.unz"] = TestEnv.Bundle("panel2.prefab", "extra.txt");
        // This patch is keyed by the MD5 of an empty array, not of the client's panel2, so it does
        // not match and the full bundle is listed instead.
        served["UI/panel2.unz." + SimpleMD5.md5(new byte[0]) + ".patch"] = new byte[0];
        served["UI/fresh.unz"] = TestEnv.Bundle("fresh.prefab");
        // remote.unz is LZMA-compressed on the server, and the on-demand test expects the cache to
        // hold the decompressed bytes.
        served["UI/remote.unz"] = LZMA.Compress(TestEnv.Bundle("remote.prefab"));
        served["Lua/luascripts.dat"] = LZMA.Compress(GameData.Package("main.lua", "print('v2')"));
        served["clientFiles.xml"] = GameData.ClientFiles(new string[][] { new[] { "UI/fresh", "000" }, new[] { "UI/panel", "000" } },
            new string[0][], new string[0][], new string[0][], new string[0]);
        foreach (KeyValuePair<string, byte[]> file in served)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(serverDir + file.Key));
            File.WriteAllBytes(serverDir + file.Key, file.Value);
        }
        File.WriteAllBytes(root + "/old-panel", files["UI/panel.unz"]);
        // Needs a bsdiff executable on PATH. WaitForExit makes sure the patch file exists before
        // sizes are read.
        Process.Start("bsdiff", new[] { root + "/old-panel", serverDir + "UI/panel.unz", serverDir + panelPatch }).WaitForExit();

        // Binding port 0 lets the OS choose a free port, which is released again for the server to
        // take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new UpdateServer(root, port);
        server.Start();
        GameConfig.UpdateURL = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        server.Stop();
    }

    private string Check()
    {
        return Capture.Console(() => Assert.True(TestEnv.Run(AssetBundleUpdator.CheckUpdate(GameConfig.UpdateURL, "game", "android"))));
    }

    private long ServedSize(string name)
    {
        return new FileInfo(serverDir + name).Length;
    }

    [Fact]
    public void CheckUpdateListsOperationsAndSizes()
    {
        string output = Check();
        Assert.Equal(1, AssetBundleUpdator.updateStatus);
        // The served versions differ from the client's, so the quick compare fails and the full
        // lists are compared.
        Assert.Contains("Simple version compare failed", output);
        // patch panel, update panel2, Lua scripts, clientFiles.xml, fresh and remote, delete the scene.
        Assert.Equal(7, AssetBundleUpdator.getUpdateCount());
        // The total counts the patch rather than the full panel bundle, and nothing for the
        // deleted scene.
        long total = ServedSize(panelPatch) + ServedSize("UI/panel2.unz") + ServedSize("Lua/luascripts.dat") + ServedSize("clientFiles.xml") + ServedSize("UI/fresh.unz") + ServedSize("UI/remote.unz");
        Assert.Equal(total, AssetBundleUpdator.getUpdateTotalSize());
    }

    [Fact]
    public void CheckUpdateFailsForUnknownProjectAndWithServerDown()
    {
        TestEnv.Run(AssetBundleUpdator.CheckUpdate(GameConfig.UpdateURL, "nosuch", "android"));
        // -2 is the status both for an unknown project path and, after Stop, for a server that
        // does not answer.
        Assert.Equal(-2, AssetBundleUpdator.updateStatus);
        server.Stop();
        Check();
        Assert.Equal(-2, AssetBundleUpdator.updateStatus);
    }

    [Fact]
    public void DownloadFetchesFilesAppliesDeletesAndStoresVersions()
    {
        Check();
        string output = Capture.Console(() =>
        {
            GameMain.Instance.StartCoroutine(AssetBundleUpdator.DoDownload());
            // The loop yields a frame while its downloads run.
            Frames.Step(1, 0.01f);
            Assert.Equal(0, AssetBundleUpdator.updateStatus);
            Assert.True(Frames.Until(() => AssetBundleUpdator.updateStatus == 1, 20000, 0.01f));
        });
        Assert.Contains("delete Scenes/town.unz ok", output);
        Assert.Contains("game/android/" + panelPatch, output);
        Assert.Equal(AssetBundleUpdator.getUpdateTotalSize(), AssetBundleUpdator.getUpdateFinishSize());
        // Six pending changes: the seven operations minus the deletion, which the log shows was
        // done at once.
        Assert.Equal(6, AssetBundleUpdator.getPendingChanges());
        Assert.True(File.Exists(TestEnv.Cache + "/pending_changes"));

        TestEnv.Run(AssetFileManager.LoadVersions());
        Assert.False(AssetFileManager.versionsTable.ContainsKey("Scenes/town.unz"));
        Assert.Equal(SimpleMD5.md5(File.ReadAllBytes(serverDir + "UI/fresh.unz")), AssetFileManager.versionsTable["UI/fresh.unz"]);
        Assert.NotEqual("", AssetFileManager.storeUpdateTime);
        // With the versions stored, a second check sees no change and lists no operations.
        Assert.Contains("Server not changed", Check());
        Assert.Equal(0, AssetBundleUpdator.getUpdateCount());
    }

    [Fact]
    public void ApplyChangesUpdatesPatchesAndRefreshesTheManager()
    {
        AssetBundleManager.LoadAssetBundleSync("UI/panel");
        // Before the update, the APK's panel has no extra asset; after apply, the refreshed bundle
        // does.
        Assert.Null(AssetBundleManager.GetLoadedAssetBundle("UI/panel").LoadAsset("extra"));
        Check();
        TestEnv.Run(AssetBundleUpdator.DoDownload());
        Assert.True(TestEnv.Run(AssetBundleUpdator.DoApplyChanges()));

        Assert.Equal(1, AssetBundleUpdator.updateStatus);
        Assert.Equal(0, AssetBundleUpdator.getPendingChanges());
        Assert.False(File.Exists(TestEnv.Cache + "/pending_changes"));
        Assert.Equal(File.ReadAllBytes(serverDir + "UI/panel.unz"), File.ReadAllBytes(TestEnv.Cache + "/UI/panel.unz"));
        Assert.Equal(File.ReadAllBytes(serverDir + "UI/fresh.unz"), File.ReadAllBytes(TestEnv.Cache + "/UI/fresh.unz"));
        // The Lua package is unpacked into the Lua path, replacing main.lua with the v2 script.
        Assert.Equal("print('v2')", File.ReadAllText(AssetBundleManager.GetLuaPath() + "main.lua"));
        Assert.True(AssetBundleManager.IsResourceExists("fresh"));
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("UI/panel").LoadAsset("extra"));
    }

    [Fact]
    public void ApplyChangesRefusesPathOutsideCache()
    {
        // Writes a pending_changes file by hand, with one update entry whose target leaves the
        // cache. Apply must reject it and write nothing to the root.
        File.WriteAllBytes(TestEnv.Cache + "/data1", TestEnv.Text("outside"));
        MemoryStream ms = new MemoryStream();
        MyBinaryWriter w = new MyBinaryWriter(ms);
        w.WriteInt(1);
        w.WriteUTF("update");
        w.WriteUTF("../outside.txt");
        w.WriteUTF(TestEnv.Cache + "/data1");
        w.Flush();
        File.WriteAllBytes(TestEnv.Cache + "/pending_changes", ms.ToArray());

        Check();
        string output = Capture.Console(() => TestEnv.Run(AssetBundleUpdator.DoApplyChanges()));
        Assert.Equal(-2, AssetBundleUpdator.updateStatus);
        Assert.Contains("invalid update path ../outside.txt", output);
        Assert.False(File.Exists(TestEnv.Root + "/outside.txt"));
    }

    [Fact]
    public void BundleMissingFromVersionsIsFetchedOnDemand()
    {
        Check();
        // UI/remote is not in the client's versions, so loading it downloads it from the server.
        Assert.True(TestEnv.Run(AssetBundleManager.LoadAssetBundle("UI/remote")));
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("UI/remote").LoadAsset("remote"));
        byte[] raw = File.ReadAllBytes(TestEnv.Cache + "/UI/remote.unz");
        Assert.Equal(LZMA.Decompress(File.ReadAllBytes(serverDir + "UI/remote.unz")), raw);

        Frames.Step(12, 1f);
        TestEnv.Run(AssetFileManager.LoadVersions());
        Assert.Equal(SimpleMD5.md5(raw), AssetFileManager.versionsTable["UI/remote.unz"]);
        Check();
        // remote is now current, so one fewer operation is listed than the seven of the first
        // check.
        Assert.Equal(6, AssetBundleUpdator.getUpdateCount());
    }

    [Fact]
    public void GameMainRunsTheUpdateRoundBeforeMainLua()
    {
        string output = Capture.Console(() =>
        {
            new GameObject("GameMain").AddComponent<GameMain>();
            // Waits up to 3000 frames for GameMain's own round to finish: fresh bundle cached,
            // pending changes applied, status back to 1.
            Assert.True(Frames.Until(() => File.Exists(TestEnv.Cache + "/UI/fresh.unz") && AssetBundleUpdator.getPendingChanges() == 0 && AssetBundleUpdator.updateStatus == 1, 3000));
            Frames.Step(2, 0.1f);
        });
        Assert.Contains("update over", output);
        Assert.Contains("Log: v2", output);
        // The APK's main.lua never ran; only the updated script printed.
        Assert.DoesNotContain("Log: v1", output);
    }
}
