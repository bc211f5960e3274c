// Stand-in for NGUI's UITweener: a tween whose factor runs from 0 to 1 over duration, after delay.
using UnityEngine;

public class UITweener : MonoBehaviour
{
    public enum UIEffect
    {
        None,
        OpenUI
    }

    public UIEffect uiEffect = UIEffect.None;
    public float delay = 0f;
    public float duration = 1f;
    public float tweenFactor = 0f;
    private float elapsed = 0f;

    public void ResetToBeginning()
    {
        elapsed = 0f;
        tweenFactor = 0f;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed >= delay)
        {
            tweenFactor = duration > 0f ? Clamp01((elapsed - delay) / duration) : 1f;
        }
    }

    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : (value > 1f ? 1f : value);
    }
}
