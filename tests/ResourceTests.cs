/*
 * Drives AssetBundleManager through start-up and loading in both modes. Editor mode reads
 * Resources/filelist.txt and loads from Resources. Device mode reads the APK tables built by
 * GameData, extracts the Lua scripts into the cache and loads keep and font bundles. Later tests
 * check reference counts, the unload queue and its recovery, and how queued bundles are dropped by
 * age and total size. Preloading, scenes, cached textures and package files are each checked on
 * the small game.
 */
using System.Collections.Generic;
using System.IO;
using LuaInterface;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ResourceTests
{
    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    [Fact]
    public void EditorModeReadsFileListAndLoadsFromResources()
    {
        string data = TestEnv.Dir("editor");
        // Names and paths alternate line by line. hero.prefab is listed twice and only
        // Prefabs2/hero has a file. Atlas_big is listed with no file, and lost.png comes after a
        // blank line and has no file.
        Write(data + "/Resources/filelist.txt", "hero.prefab\nPrefabs/hero.prefab\nAtlas_ui.png\nUI/Atlas_ui.png\nAtlas_ui.prefab\nUI/Atlas_ui.prefab\n"
            + "Atlas_big.png\nUI/Atlas_big.png\nbg.png\nTex/bg.png\nhero.prefab\nPrefabs2/hero.prefab\n\nlost.png\nTex/lost.png\n");
        Write(data + "/Resources/Prefabs2/hero.prefab", "");
        Write(data + "/Resources/UI/Atlas_ui.prefab", "");
        Write(data + "/Resources/UI/Atlas_ui.png", "");
        Write(data + "/Resources/Tex/bg.png", "");
        TestEnv.Start(true, data);

        string output = Capture.Console(() => TestEnv.Run(AssetBundleManager.Init()));
        Assert.True(AssetBundleManager.ready);
        Assert.Contains("Error: Fatal Error: duplicate resource name 'hero.prefab'.", output);
        // After the duplicate error the later entry is kept. Keys and paths both lose their
        // extension, so hero maps to Prefabs2/hero.
        Assert.Equal("Prefabs2/hero", AssetBundleManager.localResources["hero"]);
        // Atlas_ui is listed as both .png and .prefab and maps once to UI/Atlas_ui.
        Assert.Equal("UI/Atlas_ui", AssetBundleManager.localResources["Atlas_ui"]);
        Assert.True(AssetBundleManager.IsResourceExists("bg"));
        Assert.False(AssetBundleManager.IsResourceExists("Atlas_big"));
        Assert.False(AssetBundleManager.IsResourceExists("lost"));

        GameObject hero = AssetBundleManager.LoadGameObjectSync("hero", typeof(GameObject), false) as GameObject;
        Assert.Equal("hero", hero.name);
        Assert.IsType<GameObject>(AssetBundleManager.LoadGameObjectSync("Atlas_ui", typeof(GameObject), false));
        Object[] result = new Object[1];
        Assert.True(TestEnv.Run(AssetBundleManager.LoadGameObject("bg", typeof(Texture), result, false)));
        Assert.IsType<Texture2D>(result[0]);
    }

    [Fact]
    public void DeviceModeStartUpReadsTablesExtractsLuaAndLoadsKeepAndFontBundles()
    {
        string apk = GameData.Apk("game.apk", GameData.Files("v1"));
        TestEnv.Start(false, apk);
        // The path is read before Init, and a stale old.lua is put in it to show whether
        // extraction clears the directory.
        string luaPath = AssetBundleManager.GetLuaPath();
        Write(luaPath + "old.lua", "stale");
        // Before the versions are read, a bundle load fails without throwing.
        AssetFileManager.versionsTable = null;
        Assert.DoesNotContain("Exception", Capture.Console(() => TestEnv.Run(AssetBundleManager.LoadAssetBundle("UI/panel"))));

        string output = Capture.Console(() => TestEnv.Run(AssetBundleManager.Init()));
        Assert.True(AssetBundleManager.ready);
        // The Lua directory is lua/ under the cache with a trailing slash, so file names are
        // appended to it directly.
        Assert.Equal(TestEnv.Cache + "/lua/", luaPath);
        Assert.Equal("print('v1')", File.ReadAllText(luaPath + "main.lua"));
        Assert.Equal("return 1", File.ReadAllText(luaPath + "sub/util.lua"));
        // old.lua is gone, so extraction removes what was there. evil.lua, whose name climbs out
        // of the Lua directory, is logged as invalid and not written.
        Assert.False(File.Exists(luaPath + "old.lua"));
        Assert.False(File.Exists(TestEnv.Cache + "/evil.lua"));
        Assert.Contains("Error: Invalid lua script entry: ../evil.lua", output);
        // luaversion records the md5 of Lua/luascripts.dat taken from versions.xml.
        Assert.Equal(AssetFileManager.versionsTable["Lua/luascripts.dat"], File.ReadAllText(TestEnv.Cache + "/luaversion"));
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("Pub/keep"));
        // Font/dp_arial is loaded at start-up although UI/shop, the bundle that uses it, is not.
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("Font/dp_arial"));
        Assert.True(AssetBundleManager.IsResourceExists("panel"));
        // bgdat is found although its file is Tex/bgdat.dat rather than a .unz bundle.
        Assert.True(AssetBundleManager.IsResourceExists("bgdat"));
        Assert.False(AssetBundleManager.IsResourceExists("nothing"));

        // Same luaversion: nothing is extracted again.
        Write(luaPath + "mine.lua", "kept");
        TestEnv.Run(AssetBundleManager.Init());
        Assert.True(File.Exists(luaPath + "mine.lua"));
    }

    [Fact]
    public void DeviceModeStartUpStopsWithoutReadyOnBrokenClientFilesOrLuaScripts()
    {
        foreach (string name in new[] { "clientFiles.xml", "Lua/luascripts.dat" })
        {
            Dictionary<string, byte[]> files = GameData.Files("v1");
            // Halving each file in turn breaks one input per pass; Init must then leave ready
            // false, set loadError and write no luaversion.
            byte[] broken = new byte[files[name].Length / 2];
            System.Array.Copy(files[name], broken, broken.Length);
            files[name] = broken;
            TestEnv.Start(false, GameData.Apk("broken.apk", files));
            TestEnv.Run(AssetBundleManager.Init());
            Assert.False(AssetBundleManager.ready);
            Assert.True(AssetBundleManager.loadError);
            Assert.False(File.Exists(TestEnv.Cache + "/luaversion"));
        }
    }

    [Fact]
    public void BundlesLoadDependenciesCountReferencesAndRecoverFromUnloadQueue()
    {
        GameData.InitGame();
        Object[] result = new Object[1];
        Assert.True(TestEnv.Run(AssetBundleManager.LoadGameObject("panel", typeof(GameObject), result, false)));
        Assert.Equal("panel", result[0].name);
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("Pub/common"));
        Assert.IsType<GameObject>(AssetBundleManager.LoadGameObjectSync("panel2", typeof(GameObject), false));
        // bgdat is stored LZMA-packed in the APK and still loads as a Texture2D.
        Assert.IsType<Texture2D>(AssetBundleManager.LoadGameObjectSync("bgdat", typeof(Texture), true));

        // common is held by both panels: releasing one keeps it.
        AssetBundleManager.UnloadAssetBundle("UI/panel", true);
        Assert.Null(AssetBundleManager.GetLoadedAssetBundle("UI/panel"));
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("Pub/common"));
        // The second release drops common's last reference, so common goes to the unload queue and
        // is no longer reported as loaded.
        string output = Capture.Console(() => AssetBundleManager.UnloadAssetBundle("UI/panel2", true));
        Assert.Contains("Add to unload queue Pub/common", output);
        Assert.Null(AssetBundleManager.GetLoadedAssetBundle("Pub/common"));

        // Loading UI/panel again takes both it and its dependency back from the unload queue, as
        // the two log lines show.
        output = Capture.Console(() => AssetBundleManager.LoadAssetBundleSync("UI/panel"));
        Assert.Contains("Recover onload queue:Pub/common", output);
        Assert.Contains("Recover onload queue:UI/panel", output);
        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("UI/panel"));

        // UnloadAsset unloads at once and destroys what was loaded from the bundle.
        GameObject panel = (GameObject)AssetBundleManager.LoadGameObjectSync("panel", typeof(GameObject), false);
        AssetBundleManager.UnloadAsset("panel");
        // Unity's overloaded == makes a destroyed object compare equal to null.
        Assert.True(panel == null);
        Assert.Null(AssetBundleManager.GetLoadedAssetBundle("UI/panel"));
    }

    [Fact]
    public void GcDropsOldQueuedBundlesAndOldestPastThirtyMegabytesButKeepsKeepBundles()
    {
        Dictionary<string, byte[]> files = GameData.Files("v1");
        System.Random random = new System.Random(1);
        foreach (string big in new[] { "big1", "big2" })
        {
            // Two 16 MB blocks of seeded random data compress poorly, so the two bundles together
            // pass the thirty-megabyte limit in the test's name.
            byte[] noise = new byte[16 * 1024 * 1024];
            random.NextBytes(noise);
            files["Big/" + big + ".unz"] = TestEnv.Zip(new Dictionary<string, byte[]> { { big + ".txt", noise } });
        }
        TestEnv.Start(false, GameData.Apk("big.apk", files));
        TestEnv.Run(AssetBundleManager.Init());

        AssetBundleManager.LoadAssetBundleSync("Big/big1");
        AssetBundleManager.LoadAssetBundleSync("Big/big2");
        AssetBundleManager.UnloadAssetBundle("Big/big1", false);
        // Queuing big2 pushes the queue past the limit, so the older big1 is unloaded and big2
        // stays queued.
        string output = Capture.Console(() => AssetBundleManager.UnloadAssetBundle("Big/big2", false));
        Assert.Contains("Unload Big/big1", output);
        Assert.DoesNotContain("Unload Big/big2", output);

        AssetBundleManager.UnloadAllAssetBundles();
        // One 61-second frame ages everything that UnloadAllAssetBundles queued. The next release
        // drops old entries such as big2 and dp_arial, but not the keep bundle or common, which
        // was queued just now.
        Frames.Step(1, 61f);
        output = Capture.Console(() =>
        {
            AssetBundleManager.LoadAssetBundleSync("Pub/common");
            AssetBundleManager.UnloadAssetBundle("Pub/common", false);
        });
        Assert.Contains("Unload Big/big2", output);
        Assert.Contains("Unload Font/dp_arial", output);
        Assert.DoesNotContain("Unload Pub/keep", output);
        Assert.DoesNotContain("Unload Pub/common", output);
        output = Capture.Console(() => AssetBundleManager.LoadAssetBundleSync("Pub/keep"));
        // The keep bundle was queued, not unloaded, so loading it takes it back from the queue.
        Assert.Contains("Recover onload queue:Pub/keep", output);
    }

    [Fact]
    public void PreloadLoadsOnceAndServesFromPreloadTable()
    {
        GameData.InitGame();
        AssetBundleManager.PreloadGameObject("panel", typeof(GameObject), true);
        // The preload may already have finished by this check, so either state is accepted.
        Assert.True(AssetBundleManager.IsGameObjectPreloading("panel") || AssetBundleManager.IsGameObjectPreloaded("panel"));
        Assert.True(Frames.Until(() => AssetBundleManager.IsGameObjectPreloaded("panel")));
        Assert.False(AssetBundleManager.IsGameObjectPreloading("panel"));
        Assert.Equal(0, AssetBundleManager.GetPreloadingCount());
        Assert.Equal(1, AssetBundleManager.GetPreloadedCount());

        Object preloaded = AssetBundleManager.LoadGameObjectSync("panel", typeof(GameObject), false);
        // Preloading a name that is already preloaded starts nothing, so the preloading count
        // stays 0.
        AssetBundleManager.PreloadGameObject("panel", typeof(GameObject), true);
        Assert.Equal(0, AssetBundleManager.GetPreloadingCount());
        Object[] result = new Object[1];
        TestEnv.Run(AssetBundleManager.LoadGameObject("panel", typeof(GameObject), result, false));
        Assert.Same(preloaded, result[0]);
        // LoadGameObject and ResourceManager.Load both return the preloaded object instead of
        // loading a new one.
        Assert.Same(preloaded, ResourceManager.Load("UI/panel.prefab", true));

        AssetBundleManager.ClearPreloadedGameObjects();
        Assert.Equal(0, AssetBundleManager.GetPreloadedCount());
    }

    [Fact]
    public void LoadSceneLoadsAndReleasesTheSceneBundle()
    {
        GameData.InitGame();
        string output = Capture.Console(() => Assert.True(TestEnv.Run(AssetBundleManager.LoadScene("town"))));
        // The scene bundle is loaded and then queued for unload once the scene is in, so
        // afterwards it is no longer reported as loaded.
        Assert.Contains("Load Scenes/town ok", output);
        Assert.Contains("Add to unload queue Scenes/town", output);
        Assert.True(AssetBundleManager.asyncOpt.isDone);
        Assert.False(AssetBundleManager.loadingScene);
        Assert.Null(AssetBundleManager.GetLoadedAssetBundle("Scenes/town"));
    }

    private static UIAtlas Atlas(string name, Material material)
    {
        UIAtlas atlas = new GameObject(name).AddComponent<UIAtlas>();
        atlas.spriteMaterial = material;
        return atlas;
    }

    [Fact]
    public void CachedTexturesFillMissingAtlasTexturesAndFonts()
    {
        GameData.InitGame();
        GameObject shop = new GameObject("shop");
        // missing has no _MainTex, while set is a copy given its own texture, which must not be
        // replaced.
        Material missing = new Material((Shader)null);
        missing.name = "shop_mat";
        Material set = new Material(missing);
        Texture own = new Texture2D(1, 1);
        set.SetTexture("_MainTex", own);
        GameObject child = new GameObject("sprites");
        child.transform.parent = shop.transform;
        child.AddComponent<UISprite>().atlas = Atlas("a1", missing);
        GameObject child2 = new GameObject("sprites2");
        child2.transform.parent = shop.transform;
        child2.SetActive(false);
        child2.AddComponent<UISprite>().atlas = Atlas("a2", set);
        UIFont dynamicFont = new GameObject("shopfont").AddComponent<UIFont>();
        UIFont bitmapFont = new GameObject("bmfont").AddComponent<UIFont>();
        shop.AddComponent<UILabel>().bitmapFont = dynamicFont;
        // The names shop_mat, shopfont and bmfont match rows of the material and font tables that
        // GameData.ClientFiles writes.
        child.AddComponent<UILabel>().bitmapFont = bitmapFont;

        // shop has cached textures because UI/shop carries flags 111; UI/panel has 000.
        Assert.True(AssetBundleManager.ContainsCachedTexture("shop"));
        Assert.False(AssetBundleManager.ContainsCachedTexture("panel"));
        AssetBundleManager.LoadCachedTexture(shop, "shop");

        Assert.Equal("dp_shop_tex", missing.GetTexture("_MainTex").name);
        Assert.Same(own, set.GetTexture("_MainTex"));
        Assert.Equal("dp_arial", dynamicFont.dynamicFont.name);
        Assert.Equal("dp_bm_atlas", bitmapFont.atlas.name);
        Assert.Same(missing.GetTexture("_MainTex"), TextureCache.LoadTexture("Pub/dp_shop_tex"));
    }

    [Fact]
    public void LoadPackageFileHandsThePackageToLua()
    {
        Dictionary<string, byte[]> files = GameData.Files("v1");
        // A packed package of two entries, one with text 1 and two with text 22, gives the
        // callback something to receive.
        files["data/pkg.dat"] = LZMA.Compress(GameData.Package("one", "1", "two", "22"));
        TestEnv.Start(false, GameData.Apk("pkg.apk", files));
        TestEnv.Run(AssetBundleManager.Init());
        string chunk = TestEnv.Root + "/pkg.lua";
        File.WriteAllText(chunk, "return function(pkg) print('got', pkg) end");
        LuaScriptMgr lua = new LuaScriptMgr();
        LuaFunction callback = (LuaFunction)lua.DoFile(chunk)[0];

        PackageFile pkg = new PackageFile();
        string output = Capture.Console(() =>
        {
            TestEnv.Run(AssetBundleManager.LoadPackageFile("data/pkg.dat", pkg, callback));
            // A package path absent from the APK still calls back, with nil instead of a
            // PackageFile.
            TestEnv.Run(AssetBundleManager.LoadPackageFile("data/none.dat", new PackageFile(), callback));
        });
        Assert.Equal(2, pkg.GetFileCount());
        // GetFile counts from zero, so index 1 is the second entry, two.
        Assert.Equal("two", pkg.GetFile(1).name);
        Assert.Equal("22", System.Text.Encoding.UTF8.GetString(pkg.GetFile(1).data));
        Assert.Contains("Log: got\tPackageFile", output);
        Assert.Contains("Log: got\tnil", output);
    }
}
