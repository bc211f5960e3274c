/*
 * Plays an Animator's current layer-0 state a set number of times, with an optional pause between
 * passes, then calls onAnimateEnd with this GameObject. PlayAnimation stores the animator, count,
 * callback and gap and starts the state; Update polls layer 0 each frame, freezes the animator
 * when the state finishes, waits out the gap, then either restarts the same state or, on the last
 * pass, clears the animator and fires the callback.
 */
using UnityEngine;

/// <summary>
/// animator 扩展
/// </summary>
public class AnimatorEx : MonoBehaviour
{
    public UIEventListener.VoidDelegate onAnimateEnd;

    Animator animator;
    int count;
    AnimatorStateInfo info;	// 当前状态  
    string name;
    float gapTime;
    float beginTime;

    void Start()
    {
        animator = this.gameObject.GetComponentInChildren<Animator>();
        beginTime = 0;
    }

    void Update()
    {
        if (animator && count > 0)
        {
            if (animator.runtimeAnimatorController == null)
            {
                return;
            }

            if (animator.IsInTransition(0))
            {
                return;
            }

            info = animator.GetCurrentAnimatorStateInfo(0);
            if (info.normalizedTime >= 1f)
            {
                animator.speed = 0;
                // Zero marks "not waiting yet", so the finish time is recorded only on the first
                // frame after the state completes.
                if (beginTime == 0)
                {
                    beginTime = Time.time;
                }

                bool bEnd = true;
                // 有间隔
                if (gapTime > 0)
                {
                    // 未到间隔时间
                    if (Time.time - beginTime < gapTime)
                    {
                        bEnd = false;
                    }
                }

                if (bEnd)
                {
                    // With num = 3, passes one and two restart the state and the third fires the
                    // callback.
                    count -= 1;
                    if (count <= 0)
                    {
                        animator.speed = 0;
                        // Clearing the animator stops Update from polling until PlayAnimation is
                        // called again.
                        animator = null;
                        count = 0;
                        if (onAnimateEnd != null)
                        {
                            onAnimateEnd(gameObject);
                        }
                    }
                    else
                    {
                        animator.speed = 1;
                        animator.Play(info.fullPathHash, 0, 0);
                        // Evaluating at once resets normalizedTime, so the next frame does not see
                        // the finished state and count it again.
                        animator.Update(0);
                        beginTime = 0;
                    }
                }
            }
        }
    }

    public void PlayAnimation(Animator ani, string sName, int num, UIEventListener.VoidDelegate fun, float time = 0)
    {
        animator = ani;
        onAnimateEnd = fun;
        count = num;
        name = sName;
        // Speed may still be 0 from an earlier finished run.
        animator.speed = 1;
        if (sName.Length > 0)
        {
            animator.Play(sName, 0, 0);
        }
        animator.Update(0);
        gapTime = time;
        beginTime = 0;
    }
}
