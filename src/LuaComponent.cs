using UnityEngine;

/// <summary>
/// Base of script components; awakeDone is set once Awake has run.
/// </summary>
public class LuaComponent : MonoBehaviour
{
    protected bool awakeDone = false;

    public virtual void Awake()
    {
        awakeDone = true;
    }
}
