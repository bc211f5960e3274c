using System.Collections;
using System.IO;
using LuaInterface;
using UnityEngine;

/// <summary>
/// The first script the engine creates; the managers run their coroutines on it. Start sets up the
/// resources, runs the update round outside the editor, then starts Lua's main.lua.
/// </summary>
public class GameMain : MonoBehaviour
{
    public static GameMain Instance;
    private LuaScriptMgr luaMgr;

    void Awake()
    {
        Instance = this;
    }

    IEnumerator Start()
    {
        yield return StartCoroutine(AssetBundleManager.Init());
        if (!GameConfig.LocalMode)
        {
            yield return StartCoroutine(AssetBundleUpdator.CheckUpdate(GameConfig.UpdateURL, GameConfig.ProjName, GameConfig.Platform));
            // A failed check leaves the game on what it has.
            if (AssetBundleUpdator.updateStatus == 1 && (AssetBundleUpdator.getUpdateCount() > 0 || AssetBundleUpdator.getPendingChanges() > 0))
            {
                yield return StartCoroutine(AssetBundleUpdator.DoDownload());
                if (AssetBundleUpdator.updateStatus == 1)
                {
                    yield return StartCoroutine(AssetBundleUpdator.DoApplyChanges());
                }
            }
        }

        luaMgr = new LuaScriptMgr();
        ResourceManagerWrap.Register(luaMgr.L);
        SpringPositionWrap.Register(luaMgr.L);
        string mainFile = AssetBundleManager.GetLuaPath() + "main.lua";
        if (File.Exists(mainFile))
        {
            luaMgr.DoFile(mainFile);
        }
    }
}
