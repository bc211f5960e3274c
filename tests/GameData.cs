/*
 * Package writes an entry count, then each entry's name, byte length and bytes. ClientFiles writes
 * the bundle, material, font and keep tables and returns them LZMA-packed. Apk adds a versions.xml
 * of md5s to any file set. Files assembles a small game from these, and InitGame starts device
 * mode on it and runs AssetBundleManager.Init. ClearManagers empties the managers' static
 * collections.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

// The game's data made with the project's own writers.
public static class GameData
{
    public static byte[] Package(params string[] namesAndTexts)
    {
        MemoryStream ms = new MemoryStream();
        MyBinaryWriter w = new MyBinaryWriter(ms);
        // Arguments alternate name and text, so the entry count is half their number:
        // Package("one", "1", "two", "22") writes 2.
        w.WriteInt(namesAndTexts.Length / 2);
        for (int i = 0; i < namesAndTexts.Length; i += 2)
        {
            byte[] data = TestEnv.Text(namesAndTexts[i + 1]);
            w.WriteUTF(namesAndTexts[i]);
            w.WriteInt(data.Length);
            w.Write(data);
        }
        w.Flush();
        return ms.ToArray();
    }

    // One module. bundles: {name, "tfb" flags (texture, font, bitmap-font cache), depends...};
    // mats: {material, property, texture path...}; fonts: {font, bundle}; bmFonts: {font, bundle, atlas}.
    public static byte[] ClientFiles(string[][] bundles, string[][] mats, string[][] fonts, string[][] bmFonts, string[] keeps)
    {
        MemoryStream ms = new MemoryStream();
        MyBinaryWriter w = new MyBinaryWriter(ms);
        w.WriteInt(1);
        w.WriteInt(1);
        w.WriteInt(bundles.Length);
        foreach (string[] b in bundles)
        {
            w.WriteUTF(b[0]);
            // A bundle row is name, flags, then dependencies, so the dependency count is the row
            // length minus two; {"UI/panel", "000", "Pub/common"} writes one.
            w.WriteInt(b.Length - 2);
            for (int i = 2; i < b.Length; i++)
            {
                w.WriteUTF(b[i]);
            }
            // Each flag character becomes one byte after the dependencies, '0' as 0 and '1' as 1;
            // "111" on UI/shop sets all three.
            foreach (char flag in b[1])
            {
                w.Write((byte)(flag - '0'));
            }
        }
        w.WriteInt(mats.Length);
        foreach (string[] m in mats)
        {
            w.WriteUTF(m[0]);
            // The count byte is the number of property and texture pairs after the material name;
            // the shop_mat row has one.
            w.Write((byte)((m.Length - 1) / 2));
            for (int i = 1; i < m.Length; i++)
            {
                w.WriteUTF(m[i]);
            }
        }
        // Font rows are written string by string with no per-row count, so every row in a table
        // must have its fixed width: two strings for fonts, three for bmFonts.
        foreach (string[][] table in new string[][][] { fonts, bmFonts })
        {
            w.WriteInt(table.Length);
            foreach (string[] row in table)
            {
                foreach (string s in row)
                {
                    w.WriteUTF(s);
                }
            }
        }
        w.WriteInt(keeps.Length);
        foreach (string k in keeps)
        {
            w.WriteUTF(k);
        }
        w.Flush();
        return LZMA.Compress(ms.ToArray());
    }

    // An APK of the given files plus a versions.xml listing each with its md5.
    public static string Apk(string name, Dictionary<string, byte[]> files)
    {
        List<string> versions = new List<string>();
        foreach (KeyValuePair<string, byte[]> file in files)
        {
            versions.Add(file.Key);
            // Each md5 is taken from the stored bytes themselves. The generated versions.xml then
            // replaces any versions.xml in files, and it does not list itself.
            versions.Add(SimpleMD5.md5(file.Value));
        }
        Dictionary<string, byte[]> all = new Dictionary<string, byte[]>(files);
        all["versions.xml"] = TestEnv.Versions(versions.ToArray());
        return TestEnv.Apk(name, all);
    }

    // The files of a small game: UI bundles sharing a dependency, a PIPLZ bundle, a scene, a keep
    // bundle, a UI bundle using cached textures and fonts, and the Lua scripts.
    public static Dictionary<string, byte[]> Files(string luaVersionText)
    {
        // UI/shop is the only bundle with flags 111, and the material and font rows point at its
        // Pub and Font bundles. Tex/bgdat.dat is the only LZMA-packed bundle, and Pub/keep appears
        // only in the keep list. The script package includes ../evil.lua, a path outside the Lua
        // directory, for start-up to reject.
        return new Dictionary<string, byte[]>
        {
            { "clientFiles.xml", ClientFiles(
                new string[][]
                {
                    new[] { "UI/panel", "000", "Pub/common" },
                    new[] { "UI/panel2", "000", "Pub/common" },
                    new[] { "Pub/common", "000" },
                    new[] { "Tex/bgdat", "000" },
                    new[] { "Scenes/town", "000" },
                    new[] { "UI/shop", "111" },
                    new[] { "Pub/dp_shop_tex", "000" },
                    new[] { "Font/dp_arial", "000" },
                    new[] { "Pub/dp_bm_atlas", "000" },
                },
                new string[][] { new[] { "shop_mat", "_MainTex", "Pub/dp_shop_tex" } },
                new string[][] { new[] { "shopfont", "Font/dp_arial" } },
                new string[][] { new[] { "bmfont", "Font/dp_bm", "Pub/dp_bm_atlas" } },
                new[] { "Pub/keep" }) },
            { "Lua/luascripts.dat", LZMA.Compress(Package("main.lua", "print('" + luaVersionText + "')", "sub/util.lua", "return 1", "../evil.lua", "x = 1")) },
            { "UI/panel.unz", TestEnv.Bundle("panel.prefab") },
            { "UI/panel2.unz", TestEnv.Bundle("panel2.prefab") },
            { "Pub/common.unz", TestEnv.Bundle("common.png") },
            { "Tex/bgdat.dat", LZMA.Compress(TestEnv.Bundle("bgdat.png")) },
            { "Scenes/town.unz", TestEnv.Bundle("town.txt") },
            { "Pub/keep.unz", TestEnv.Bundle("keep.txt") },
            { "UI/shop.unz", TestEnv.Bundle("shop.prefab") },
            { "Pub/dp_shop_tex.unz", TestEnv.Bundle("dp_shop_tex.png") },
            { "Font/dp_arial.unz", TestEnv.Bundle("dp_arial.ttf") },
            { "Pub/dp_bm_atlas.unz", TestEnv.Bundle("dp_bm_atlas.prefab") },
        };
    }

    // Device mode on the small game, initialised.
    public static string InitGame()
    {
        string apk = Apk("game.apk", Files("v1"));
        // false selects device mode, which reads the APK's tables instead of an editor file list.
        TestEnv.Start(false, apk);
        TestEnv.Run(AssetBundleManager.Init());
        return apk;
    }

    // The managers keep their tables in statics: each test starts with them empty.
    public static void ClearManagers()
    {
        // Only IList and IDictionary fields are cleared, in place, and null fields are skipped.
        // Booleans and other statics keep their values.
        foreach (System.Type type in new[] { typeof(AssetBundleManager), typeof(AssetBundleUpdator), typeof(AssetFileManager), typeof(TextureCache) })
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                (field.GetValue(null) as IList)?.Clear();
                (field.GetValue(null) as IDictionary)?.Clear();
            }
        }
    }
}
