/*
 * Runs Lua chunks against the registered ResourceManager and SpringPosition wrappers and checks
 * the values they return. xUnit builds a new instance for each test, so the constructor starts
 * device mode again each time on the small game plus cfg.txt and runs Init. Run writes each chunk
 * behind a str helper and returns the chunk's values in order.
 */
using System.Collections.Generic;
using System.IO;
using LuaInterface;
using UnityEngine;
using Xunit;

public class LuaTests
{
    private LuaScriptMgr lua = new LuaScriptMgr();

    public LuaTests()
    {
        Dictionary<string, byte[]> files = GameData.Files("v1");
        files["cfg.txt"] = TestEnv.Text("app cfg");
        TestEnv.Start(false, GameData.Apk("lua.apk", files));
        TestEnv.Run(AssetBundleManager.Init());
        ResourceManagerWrap.Register(lua.L);
        SpringPositionWrap.Register(lua.L);
    }

    private object[] Run(string chunk)
    {
        string file = TestEnv.Root + "/chunk.lua";
        // The str helper is prepended because file bytes reach Lua as tables of numbers, which the
        // chunks turn back into strings.
        File.WriteAllText(file, "local function str(t) local s = {} for i, b in ipairs(t) do s[i] = string.char(b) end return table.concat(s) end\n" + chunk);
        return lua.DoFile(file);
    }

    [Fact]
    public void ResourceManagerFunctionsWorkFromLua()
    {
        byte[] png = new byte[24];
        // Only a 24-byte header is written, with no image data; the assertion below expects
        // loadTexture2DFromFile to read width 7 from it.
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 7, 0, 0, 0, 3 }.CopyTo(png, 0);
        File.WriteAllBytes(TestEnv.Root + "/t.png", png);
        // The return values map in order to r. r[0] to r[4] cover cache files, app files and
        // names. r[5] to r[11] cover the loaders, the log field and New. r[12] to r[15] hold the
        // pcall error messages, and r[16] checks the broken PIPLZ file.
        object[] r = Run(@"
            local rm = ResourceManager.GetInstance()
            local bytes = {}
            for c in ('saved'):gmatch('.') do bytes[#bytes + 1] = c:byte() end
            ResourceManager.SaveFileToCachePath('dir/s.txt', bytes)
            local saved = str(ResourceManager.ReadFileFromCachePath('dir/s.txt'))
            ResourceManager.RemoveFileFromCachePath('dir/s.txt')
            local removed = ResourceManager.ReadFileFromCachePath('dir/s.txt') == nil
            ResourceManager.log = ResourceManager.log
            local _, newErr = pcall(ResourceManager.New, 1)
            local _, loadErr = pcall(ResourceManager.Load, 'x')
            local _, saveErr = pcall(ResourceManager.SaveFileToCachePath, 'str.bin', 'abc')
            local _, removeErr = pcall(ResourceManager.RemoveFileFromCachePath, 'no{dir}/x.txt')
            local broken = {('PIPLZ'):byte(1, -1)}
            for i = 6, 30 do broken[i] = 255 end
            ResourceManager.SaveFileToCachePath('broken.dat', broken)
            return saved, removed, str(ResourceManager.ReadFileFromApp('cfg.txt')), str(rm:FindResource('cfg.txt')),
                ResourceManager.DealFileName('UI/My Panel.prefab'), ResourceManager.Load('UI/panel.prefab', false),
                ResourceManager.Load('UI/panel2.prefab', ResourceManager.GetClassType(), false),
                ResourceManager.LoadGO('UI/panel.prefab', true, false), str(ResourceManager.LoadLuaFileContent('main.lua')),
                ResourceManager.loadTexture2DFromFile('" + TestEnv.Root + @"/t.png'), ResourceManager.log, ResourceManager.New(),
                newErr, loadErr, saveErr, removeErr, rm:FindResource('broken.dat') == nil");
        Assert.Equal("saved", r[0]);
        Assert.Equal(true, r[1]);
        Assert.Equal("app cfg", r[2]);
        Assert.Equal("app cfg", r[3]);
        // DealFileName drops the directory and extension and replaces the space, so UI/My
        // Panel.prefab becomes My_Panel.
        Assert.Equal("My_Panel", r[4]);
        Assert.Equal("panel", ((GameObject)r[5]).name);
        Assert.Equal("panel2", ((GameObject)r[6]).name);
        // LoadGO with true instantiates the prefab, hence the (Clone) suffix, while Load returns
        // the asset under its own name.
        Assert.Equal("panel(Clone)", ((GameObject)r[7]).name);
        Assert.Equal("print('v1')", r[8]);
        Assert.Equal(7, ((Texture2D)r[9]).width);
        Assert.Same(ResourceManager.log, r[10]);
        Assert.IsType<ResourceManager>(r[11]);
        Assert.Contains("invalid arguments to method: ResourceManager.New", (string)r[12]);
        Assert.Contains("invalid arguments to method: ResourceManager.Load", (string)r[13]);
        Assert.Contains("invalid arguments to method", (string)r[14]);
        Assert.Contains("no{dir}/x.txt", (string)r[15]);
        // broken.dat begins with the PIPLZ mark followed by 255s, so FindResource returns nil
        // instead of raising.
        Assert.Equal(true, r[16]);

        Assert.NotNull(AssetBundleManager.GetLoadedAssetBundle("Pub/keep"));
        // ClearCache unloads even the keep bundle that Init loaded.
        Run("ResourceManager.ClearCache()");
        Assert.Null(AssetBundleManager.GetLoadedAssetBundle("Pub/keep"));
    }

    [Fact]
    public void SpringPositionFromLuaSpringsAndCallsBack()
    {
        object[] r = Run(@"
            local go = ResourceManager.LoadGO('UI/panel.prefab', true, false)
            local sp = SpringPosition.Begin(go, {x = 0, y = 10, z = 0}, 5)
            local same = sp == SpringPosition.Begin(go, {x = 0, y = 10, z = 0}, 5)
            sp.strength = 6
            sp.ignoreTimeScale = true
            sp.onFinished = function() print('arrived', SpringPosition.current.target.y, SpringPosition.current == sp) end
            local _, newErr = pcall(SpringPosition.New)
            local _, fieldErr = pcall(function() return SpringPosition.target end)
            local _, numberErr = pcall(SpringPosition.Begin, go, 5, 1)
            local _, countErr = pcall(SpringPosition.Begin, go)
            local _, beginErr = pcall(SpringPosition.Begin, nil, {x = 0, y = 0, z = 0}, 1)
            return go, same, sp.strength, sp.target.y, sp.ignoreTimeScale, sp.onFinished ~= nil, newErr, fieldErr, beginErr, numberErr, countErr");
        GameObject go = (GameObject)r[0];
        Assert.Equal(true, r[1]);
        // Lua numbers come back as doubles, hence 6.0 and 10.0.
        Assert.Equal(6.0, r[2]);
        Assert.Equal(10.0, r[3]);
        Assert.Equal(true, r[4]);
        Assert.Equal(true, r[5]);
        Assert.Contains("SpringPosition class does not have a constructor function", (string)r[6]);
        Assert.Contains("unknown member name target", (string)r[7]);
        Assert.Contains("NullReferenceException", (string)r[8]);
        Assert.Equal("invalid arguments to method", r[9]);
        Assert.Equal("no overload for method takes 1 arguments, expected 3", r[10]);

        // With timeScale at 0, the spring moves only because ignoreTimeScale was set; Until allows
        // it 200 frames to reach y = 10.
        Time.timeScale = 0f;
        string output = Capture.Console(() => Assert.True(Frames.Until(() => go.transform.localPosition.y == 10f, 200)));
        // The callback runs with SpringPosition.current set to the finishing component, and the
        // spring disables itself on arrival.
        Assert.Contains("Log: arrived\t10.0\ttrue", output);
        Assert.False(go.GetComponent<SpringPosition>().enabled);
    }
}
