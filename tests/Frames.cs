using System;
using UnityEngine;

public static class Frames
{
    public static void Step(int count, float deltaTime)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Step(deltaTime);
        }
    }

    // Steps until the condition holds; false when it never does. Frames take a little real time, so
    // background requests get to run.
    public static bool Until(Func<bool> condition, int maxFrames = 2000, float deltaTime = 0.1f)
    {
        for (int i = 0; i < maxFrames && !condition(); i++)
        {
            Engine.Step(deltaTime);
            System.Threading.Thread.Sleep(1);
        }
        return condition();
    }
}
