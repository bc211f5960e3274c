using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class ComponentTests
{
    public ComponentTests()
    {
        Engine.Reset();
    }

    /// <summary>
    /// Clip lengths used in the timings below: idle 2 s, attack 1 s.
    /// </summary>
    private static Animator MakeAnimator(GameObject obj)
    {
        Animator animator = obj.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController();
        animator.runtimeAnimatorController.animationClips = new AnimationClip[] { new AnimationClip { name = "idle", length = 2f }, new AnimationClip { name = "attack", length = 1f } };
        return animator;
    }

    [Fact]
    public void AnimatorExPlaysNTimesWithGapsThenCallsBackOnce()
    {
        GameObject obj = new GameObject("hero");
        Animator animator = MakeAnimator(obj);
        AnimatorEx ex = obj.AddComponent<AnimatorEx>();
        List<float> calls = new List<float>();
        ex.PlayAnimation(animator, "attack", 2, go => calls.Add(Time.time), 0.5f);

        // 12 frames of 0.1 s reach 1.2 s, past the end of the 1 s attack but short of 1.5 s, where
        // a 0.5 s gap would end; two more frames, 1.4 s, are still inside that window.
        Frames.Step(12, 0.1f);
        // The first play has ended: the clip holds on its last frame during the gap.
        float held = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        Assert.True(held >= 1f);
        Frames.Step(2, 0.1f);
        Assert.Equal(held, animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
        Assert.Equal(Animator.StringToHash("attack"), animator.GetCurrentAnimatorStateInfo(0).fullPathHash);

        // 30 more frames reach 4.4 s; the single callback's Time.time must lie between 2.9 and 3.4
        // s, a window around 3.0 s, which is two 1 s plays each followed by a 0.5 s gap.
        Frames.Step(30, 0.1f);
        Assert.Single(calls);
        Assert.InRange(calls[0], 2.9f, 3.4f);

        // No name: the current state plays on from mid-play.
        animator.Play("idle", 0, 0.5f);
        // Half of the 2 s idle clip, 1 s, is left, and the second callback is expected within the
        // next 1.2 s.
        ex.PlayAnimation(animator, "", 1, go => calls.Add(Time.time));
        Frames.Step(12, 0.1f);
        Assert.Equal(2, calls.Count);
    }

    [Fact]
    public void AnimatorExWithNoPlaysNeverCallsBack()
    {
        GameObject obj = new GameObject("hero");
        AnimatorEx ex = obj.AddComponent<AnimatorEx>();
        int calls = 0;
        ex.PlayAnimation(MakeAnimator(obj), "attack", 0, go => calls++);
        // Zero plays: after 4 s the callback has still not run.
        Frames.Step(40, 0.1f);
        Assert.Equal(0, calls);
    }

    [Fact]
    public void AutoDestroyDestroysAfterLifeTime()
    {
        GameObject obj = new GameObject("effect");
        obj.AddComponent<AutoDestroy>().m_LifeTime = 1f;
        // 0.8 s is short of the 1 s lifetime; two more frames reach 1.2 s and the object must be
        // gone.
        Frames.Step(4, 0.2f);
        Assert.True(obj);
        Frames.Step(2, 0.2f);
        Assert.True(obj == null);
    }

    [Fact]
    public void AutoDestroyCountsUnscaledTimeWithParticleChildAndKeepsMinusOne()
    {
        GameObject paused = new GameObject("paused");
        paused.AddComponent<AutoDestroy>().m_LifeTime = 1f;
        GameObject unscaled = new GameObject("unscaled");
        unscaled.AddComponent<AutoDestroy>().m_LifeTime = 1f;
        GameObject child = new GameObject("particles");
        child.AddComponent<PlayParticleWithInTimeScale>();
        child.transform.parent = unscaled.transform;
        GameObject kept = new GameObject("kept");
        kept.AddComponent<AutoDestroy>().m_LifeTime = -1f;

        // timeScale 0 freezes game time while 10 frames add 2 s of real time: the object with a
        // PlayParticleWithInTimeScale child is destroyed and the plain one is not.
        Time.timeScale = 0f;
        Frames.Step(10, 0.2f);
        Assert.True(unscaled == null);
        Assert.True(paused);
        Time.timeScale = 1f;
        // 2 s of game time now ends the plain object; the one with lifetime -1 outlives both
        // phases.
        Frames.Step(10, 0.2f);
        Assert.True(paused == null);
        Assert.True(kept);
    }

    private static Material ShadowMaterial(string name, float objposY)
    {
        Material mat = new Material((Shader)null);
        mat.name = name;
        mat.SetFloat("_objpos_y", objposY);
        return mat;
    }

    [Fact]
    public void FastRealtimeShadowFollowsLowestRendererAndRestoresOnDestroy()
    {
        GameObject root = new GameObject("ship");
        GameObject hull = new GameObject("hull");
        hull.transform.parent = root.transform;
        hull.transform.localPosition = new Vector3(0, 2, 0);
        MeshRenderer hullRenderer = hull.AddComponent<MeshRenderer>();
        hullRenderer.materials = new Material[] { ShadowMaterial("a", 7f), ShadowMaterial("b", 8f) };
        GameObject sail = new GameObject("sail");
        sail.transform.parent = root.transform;
        sail.transform.localPosition = new Vector3(0, -1, 0);
        SkinnedMeshRenderer sailRenderer = sail.AddComponent<SkinnedMeshRenderer>();
        sailRenderer.material = ShadowMaterial("c", 9f);
        root.AddComponent<FastRealtimeShadow>();

        // The hull is at y 2 and the sail at y -1 under a root at 0, so the lowest renderer is at
        // -1 and all three materials get _objpos_y -1.
        Frames.Step(1, 0.1f);
        foreach (Material mat in new Material[] { hullRenderer.materials[0], hullRenderer.materials[1], sailRenderer.material })
        {
            Assert.Equal(1, mat.GetInt("_enable_shadow"));
            Assert.Equal(0.4f, mat.GetColor("_shadow_color").a);
            Assert.Equal(-1f, mat.GetFloat("_objpos_y"));
        }

        // With the sail raised to 5, the hull at 2 is the lowest.
        sail.transform.localPosition = new Vector3(0, 5, 0);
        Frames.Step(1, 0.1f);
        Assert.Equal(2f, sailRenderer.material.GetFloat("_objpos_y"));

        // Destroying the root puts back the seeded 7, 8 and 9.
        Object.Destroy(root);
        Frames.Step(1, 0.1f);
        Assert.Equal(7f, hullRenderer.materials[0].GetFloat("_objpos_y"));
        Assert.Equal(8f, hullRenderer.materials[1].GetFloat("_objpos_y"));
        Assert.Equal(9f, sailRenderer.material.GetFloat("_objpos_y"));
    }

    [Fact]
    public void FastRealtimeShadowReportsMaterialWithoutObjposY()
    {
        GameObject root = new GameObject("rock");
        // Nothing is set on plain, so the stub reports no _objpos_y; the Error line that
        // Debug.LogError writes is captured from the console.
        Material plain = new Material((Shader)null);
        root.AddComponent<MeshRenderer>().material = plain;
        FastRealtimeShadow shadow = root.AddComponent<FastRealtimeShadow>();
        string output = Capture.Console(() => shadow.refreshRenderers());
        Assert.Contains("Error: ", output);
        Assert.Contains("_objpos_y", output);
    }

    [Fact]
    public void ShaderTimeWrapsRealtimeByMod()
    {
        GameObject obj = new GameObject("water");
        Material mat = new Material((Shader)null);
        mat.SetFloat("_SpeedX", 0f);
        mat.SetFloat("_SpeedY", 0.5f);
        mat.SetTextureScale("_MainTex", new Vector2(2f, 1f));
        MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
        renderer.material = mat;
        ShaderTime shaderTime = obj.AddComponent<ShaderTime>();

        Frames.Step(2, 1000f);
        // speedX 0 reads as 1: mod = 2 * 1 / (1 * 0.5) / 0.05 = 80; 2000 * 0.05 = 100 wraps to 20.
        Assert.Equal(80f, shaderTime.mod, 3);
        // Read through the renderer, which holds a copy of mat; the last argument compares to 3
        // decimals.
        Assert.Equal(20f, renderer.material.GetFloat("_tTime"), 3);
    }

    [Fact]
    public void UIBaseHoldsOpenTweensUntilSecondLateUpdate()
    {
        GameObject root = new GameObject("panel");
        GameObject open = new GameObject("open");
        open.transform.parent = root.transform;
        UITweener openTween = open.AddComponent<UITweener>();
        openTween.uiEffect = UITweener.UIEffect.OpenUI;
        openTween.delay = 0.2f;
        GameObject hidden = new GameObject("hidden");
        hidden.transform.parent = root.transform;
        hidden.SetActive(false);
        UITweener hiddenTween = hidden.AddComponent<UITweener>();
        hiddenTween.uiEffect = UITweener.UIEffect.OpenUI;
        UITweener other = root.AddComponent<UITweener>();

        UIBase ui = root.AddComponent<UIBase>();
        // Both OpenUI tweens are collected, including the inactive child's; openTween is switched
        // off while the root's own tween, whose effect is unset, stays on.
        ui.Awake();
        Assert.Equal(new List<UITweener> { openTween, hiddenTween }, ui.openTweens);
        Assert.False(openTween.enabled);
        Assert.True(other.enabled);

        // The tween is held through one frame and released after the second, its delay grown by
        // one frame's 0.1 s, from 0.2 to 0.3.
        Frames.Step(1, 0.1f);
        Assert.False(openTween.enabled);
        Frames.Step(1, 0.1f);
        Assert.True(openTween.enabled);
        Assert.Equal(0.3f, openTween.delay, 4);
        // After a further frame, delay is still 0.3 and tweenFactor is 0; after 0.3 s more,
        // tweenFactor is above 0.
        Frames.Step(1, 0.1f);
        Assert.Equal(0.3f, openTween.delay, 4);
        Assert.Equal(0f, openTween.tweenFactor);
        Frames.Step(3, 0.1f);
        Assert.True(openTween.tweenFactor > 0f);
    }
}
