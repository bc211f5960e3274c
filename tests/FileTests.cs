/*
 * Exercises the file layer against a fake APK and cache directory. AssetFileManager resolves a
 * name to the cache copy when one exists, and otherwise to a jar URL inside the APK. It reads
 * files back synchronously or through coroutines and unpacks PIPLZ data on load. AsyncUtil's
 * coroutines hand their results back through one-element arrays, LZMA is checked at both
 * compression levels and on broken input, and PatchFile applies patches made by the external
 * bsdiff tool.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class FileTests
{
    [Fact]
    public void FileAccessPrefersDownloadCacheThenApkAndDecompressesPIPLZ()
    {
        byte[] packed = LZMA.Compress(TestEnv.Text("packed content"));
        // The store_update_time pair in versions.xml is written like a file entry; LoadVersions
        // below is expected to move it into storeUpdateTime and keep it out of versionsTable.
        string apk = TestEnv.Apk("files.apk", new Dictionary<string, byte[]>
        {
            { "versions.xml", TestEnv.Versions("a.txt", "m1", "store_update_time", "12345") },
            { "a.txt", TestEnv.Text("built-in a") },
            { "b.dat", packed },
        });
        TestEnv.Start(false, apk);
        // Writing a.txt into the cache after Start makes it shadow the built-in a.txt, so every
        // lookup of a.txt below should see the downloaded copy.
        File.WriteAllText(TestEnv.Cache + "/a.txt", "downloaded a");

        Assert.Equal(TestEnv.Cache + "/a.txt", AssetFileManager.FindFile("a.txt"));
        Assert.Equal("jar:file://" + apk + "!/assets/b.dat", AssetFileManager.FindFile("b.dat"));
        Assert.Equal("downloaded a", System.Text.Encoding.UTF8.GetString(AssetFileManager.LoadFileSync("a.txt")));
        Assert.Equal("packed content", System.Text.Encoding.UTF8.GetString(AssetFileManager.LoadFileSync("b.dat")));
        // LoadDownloadFile looks only in the cache, so a file that exists only in the APK gives
        // null.
        Assert.Null(AssetFileManager.LoadDownloadFile("b.dat"));
        Assert.True(AssetFileManager.IsFileExists(AssetFileManager.FindFile("b.dat")));
        Assert.False(AssetFileManager.IsFileExists(AssetFileManager.FindFile("c.txt")));
        // The length of an APK entry is its stored, still-packed size, not the decompressed length
        // that LoadFileSync returned.
        Assert.Equal(packed.Length, AssetFileManager.GetFileLength(AssetFileManager.FindFile("b.dat")));
        // 12 is the length of "downloaded a", the cached copy, not of the 10-character built-in
        // text.
        Assert.Equal(12, AssetFileManager.GetFileLength(AssetFileManager.FindFile("a.txt")));

        LoadFileRequest fromApk = new LoadFileRequest("b.dat");
        LoadFileRequest fromCache = new LoadFileRequest("a.txt");
        LoadFileRequest missing = new LoadFileRequest("c.txt");
        Assert.True(TestEnv.Run(AssetFileManager.LoadFileAsync(fromApk)));
        Assert.True(TestEnv.Run(AssetFileManager.LoadFileAsync(fromCache)));
        // A missing file still lets the coroutine finish, so Run returns true; the failure shows
        // only as null data.
        Assert.True(TestEnv.Run(AssetFileManager.LoadFileAsync(missing)));
        Assert.Equal("packed content", System.Text.Encoding.UTF8.GetString(fromApk.data));
        Assert.Equal("downloaded a", System.Text.Encoding.UTF8.GetString(fromCache.data));
        Assert.Null(missing.data);

        Assert.True(TestEnv.Run(AssetFileManager.LoadVersions()));
        Assert.Equal("m1", AssetFileManager.versionsTable["a.txt"]);
        Assert.False(AssetFileManager.versionsTable.ContainsKey("store_update_time"));
        Assert.Equal("12345", AssetFileManager.storeUpdateTime);

        // Off the APK, built-in files are plain files.
        string ios = TestEnv.Dir("ios");
        Directory.CreateDirectory(ios + "/Raw");
        File.WriteAllText(ios + "/Raw/c.txt", "built-in c");
        // Changing platform and dataPath takes effect only after InitPathInfo recomputes the
        // paths; built-in files are then read from dataPath/Raw.
        UnityEngine.Application.platform = UnityEngine.RuntimePlatform.IPhonePlayer;
        UnityEngine.Application.dataPath = ios;
        AssetFileManager.InitPathInfo();
        Assert.Equal("built-in c", System.Text.Encoding.UTF8.GetString(AssetFileManager.LoadFileSync("c.txt")));
    }

    [Fact]
    public void AsyncUtilDecompressesAndSavesThroughNativePlugin()
    {
        TestEnv.Start(false, TestEnv.Root + "/none.apk");
        byte[] raw = TestEnv.Text(new string('x', 5000) + "end");
        // Coroutines cannot return values, so results come back through these one-element arrays.
        object[] decoded = new object[1];
        object[] broken = new object[1];
        byte[] corrupt = LZMA.Compress(raw);
        // Flipping bits at two offsets inside the packed data should make decompression leave
        // broken[0] null instead of throwing.
        corrupt[30] ^= 0x55;
        corrupt[40] ^= 0x55;
        Assert.True(TestEnv.Run(AsyncUtil.LZMADecompressAsync(LZMA.Compress(raw), decoded)));
        Assert.True(TestEnv.Run(AsyncUtil.LZMADecompressAsync(corrupt, broken)));
        Assert.Equal(raw, (byte[])decoded[0]);
        Assert.Null(broken[0]);

        bool[] saved = new bool[1];
        bool[] refused = new bool[1];
        Assert.True(TestEnv.Run(AsyncUtil.SaveFileAsync(TestEnv.Cache + "/saved.bin", raw, saved)));
        // The nested directory is never created, so the save reports false.
        Assert.True(TestEnv.Run(AsyncUtil.SaveFileAsync(TestEnv.Cache + "/no/such/dir/x", raw, refused)));
        Assert.True(saved[0]);
        Assert.Equal(raw, File.ReadAllBytes(TestEnv.Cache + "/saved.bin"));
        Assert.False(refused[0]);
    }

    [Fact]
    public void PIPLZRoundTripsAtEveryLevelAndBrokenDataGivesNull()
    {
        byte[] raw = TestEnv.Text(new string('a', 3000) + "PIPLZ body");
        LZMA.SetCompressLevel(0);
        Assert.Equal(raw, LZMA.Decompress(LZMA.Compress(raw)));
        LZMA.SetCompressLevel(9);
        byte[] packed = LZMA.Compress(raw);
        Assert.Equal(raw, LZMA.Decompress(packed));
        Assert.True(AssetFileManager.IsPIPLZ(packed));
        // The packed form stores the uncompressed length big-endian in bytes 5 to 8, after the
        // PIPLZ mark that IsPIPLZ checks.
        Assert.Equal(raw.Length, (packed[5] << 24) | (packed[6] << 16) | (packed[7] << 8) | packed[8]);

        Assert.Null(LZMA.Decompress(raw));
        byte[] truncated = new byte[packed.Length / 2];
        System.Array.Copy(packed, truncated, truncated.Length);
        Assert.Null(LZMA.Decompress(truncated));
    }

    [Fact]
    public void PatchFileAppliesDebianBsdiffPatchAndRefusesBadOne()
    {
        string dir = TestEnv.Dir("patch");
        byte[] oldData = TestEnv.Text(string.Join(",", System.Linq.Enumerable.Range(0, 2000)));
        byte[] newData = TestEnv.Text(string.Join(",", System.Linq.Enumerable.Range(5, 2000)) + " tail");
        File.WriteAllBytes(dir + "/old", oldData);
        File.WriteAllBytes(dir + "/new", newData);
        // A bsdiff executable must be on the PATH; waiting for it ensures p.patch exists before
        // PatchFile runs.
        Process.Start("bsdiff", new[] { dir + "/old", dir + "/new", dir + "/p.patch" }).WaitForExit();

        Assert.True(LZMA.PatchFile(dir + "/old", dir + "/p.patch", dir + "/out"));
        Assert.Equal(newData, File.ReadAllBytes(dir + "/out"));

        byte[] bad = File.ReadAllBytes(dir + "/p.patch");
        // Inverting one byte of the patch must make PatchFile return false, and so must passing
        // the old file as its own patch.
        bad[40] ^= 0xFF;
        File.WriteAllBytes(dir + "/bad.patch", bad);
        Assert.False(LZMA.PatchFile(dir + "/old", dir + "/bad.patch", dir + "/out2"));
        Assert.False(LZMA.PatchFile(dir + "/old", dir + "/old", dir + "/out3"));
    }
}
