/*
 * Destroys its GameObject after m_LifeTime seconds, counting unscaled time when a
 * PlayParticleWithInTimeScale component exists in its children.
 */
using UnityEngine;

/// <summary>
/// 自动回收
/// </summary>
public class AutoDestroy : MonoBehaviour
{
    float m_tempTime;
    public float m_LifeTime = 1;
    public bool m_AutoCache = true;

    bool IgnoreTimeScale = false;

    void Start()
    {
        var playParticleWithInTimeScale = gameObject.GetComponentInChildren<PlayParticleWithInTimeScale>();
        if (playParticleWithInTimeScale != null)
            IgnoreTimeScale = true;
    }

    void Update()
    {
        // A lifetime of -1 disables the countdown entirely.
        if (m_LifeTime == -1)
            return;
        m_tempTime += IgnoreTimeScale ? RealTime.deltaTime : Time.deltaTime;
        if (m_tempTime > m_LifeTime)
        {
            Destroy(this.gameObject);
            m_tempTime = 0;
        }
    }
}
