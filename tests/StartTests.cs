/*
 * Runs the game's entry component in editor mode against the project's real Assets folder, then
 * checks the console for lines logged by main.lua.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void GameMainInEditorModeRunsTheExampleMainLua()
    {
        // Goes four directory levels up from the test binaries to reach the player project's
        // Assets.
        string assets = Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "../../../../player/Assets"));
        TestEnv.Start(true, assets);
        // The Lua path was fixed when the managers were first used: main.lua goes there.
        Directory.CreateDirectory(AssetBundleManager.GetLuaPath());
        File.Copy(assets + "/Lua/main.lua", AssetBundleManager.GetLuaPath() + "main.lua");

        string output = Capture.Console(() =>
        {
            new GameObject("GameMain").AddComponent<GameMain>();
            Frames.Step(100, 0.05f);
        });
        Assert.True(AssetBundleManager.ready);
        Assert.Contains("Log: main.lua loaded Cube(Clone)", output);
        Assert.Contains("Log: spring arrived at 0.0, 5.0, 0.0", output);
    }
}
