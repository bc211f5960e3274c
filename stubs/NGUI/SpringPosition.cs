// Stand-in for NGUI's SpringPosition: moves its object toward target each frame; on arrival it snaps,
// disables itself and calls back with current set.
using System;
using System.Reflection;
using UnityEngine;

public class SpringPosition : MonoBehaviour
{
    public delegate void OnFinished();

    public static SpringPosition current;
    public Vector3 target = new Vector3(0f, 0f, 0f);
    public float strength = 10f;
    public bool worldSpace = false;
    public bool ignoreTimeScale = false;
    /// <summary>
    /// Never read here; NGUI uses it to refresh the enclosing scroll view.
    /// </summary>
    public bool updateScrollView = false;
    public OnFinished onFinished;
    public string callWhenFinished;

    public static SpringPosition Begin(GameObject go, Vector3 pos, float strength)
    {
        SpringPosition sp = go.GetComponent<SpringPosition>();
        if (sp == null)
        {
            sp = go.AddComponent<SpringPosition>();
        }
        sp.target = pos;
        sp.strength = strength;
        sp.enabled = true;
        return sp;
    }

    private void Update()
    {
        float delta = ignoreTimeScale ? RealTime.deltaTime : Time.deltaTime;
        Vector3 now = worldSpace ? transform.position : transform.localPosition;
        // A fixed fraction of the gap per frame and a fixed 0.01 arrival distance, unlike NGUI's
        // spring lerp.
        float step = Math.Min(1f, strength * delta);
        now = now + (target - now) * step;
        bool arrived = (target - now).magnitude < 0.01f;
        if (arrived)
        {
            now = target;
        }
        if (worldSpace)
        {
            transform.position = now;
        }
        else
        {
            transform.localPosition = now;
        }
        if (arrived)
        {
            enabled = false;
            SpringPosition previous = current;
            current = this;
            if (onFinished != null)
            {
                onFinished();
            }
            if (!string.IsNullOrEmpty(callWhenFinished))
            {
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                {
                    MethodInfo method = behaviour.gameObject != gameObject ? null : behaviour.GetType().GetMethod(callWhenFinished, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        method.Invoke(behaviour, null);
                    }
                }
            }
            current = previous;
        }
    }
}
