/*
 * Collects child tweens marked as OpenUI and disables them during Awake, then re-enables and
 * restarts them on the second LateUpdate with 0.1 added to each delay.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIBase : LuaComponent
{
    [HideInInspector]
    private int firstUpdate = 0;
    [HideInInspector]
    public List<UITweener> openTweens = new List<UITweener>();

    override public void Awake()
    {
        // Returning early keeps a repeated Awake from adding the same tweens to openTweens twice.
        if (awakeDone)
        {
            return;
        }

        UITweener[] tweens = GetComponentsInChildren<UITweener>(true);
        for (int i = 0; i != tweens.Length; ++i)
        {
            if (tweens[i].uiEffect == UITweener.UIEffect.OpenUI)
            {
                tweens[i].ResetToBeginning();
                tweens[i].enabled = false;
                openTweens.Add(tweens[i]);
            }
        }

        base.Awake();
    }

    private void LateUpdate()
    {
        // The first LateUpdate only counts, and the second starts the tweens. Later calls do
        // nothing because firstUpdate stays at 2.
        if (firstUpdate < 1)
        {
            ++firstUpdate;
        }
        else if (firstUpdate == 1)
        {
            ++firstUpdate;
            for (int i = 0; i != openTweens.Count; ++i)
            {
                openTweens[i].enabled = true;
                openTweens[i].delay += 0.1f;
                openTweens[i].ResetToBeginning();
            }
        }
    }
}
