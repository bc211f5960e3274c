// Stand-in for NGUI's RealTime: the frame's unscaled delta.
using UnityEngine;

public class RealTime
{
    public static float deltaTime
    {
        get { return Time.unscaledDeltaTime; }
    }
}
