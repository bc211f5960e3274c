using System;
using System.IO;

public static class Capture
{
    // What the engine's Debug writes while the action runs.
    public static string Console(Action action)
    {
        TextWriter old = System.Console.Out;
        StringWriter writer = new StringWriter();
        System.Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(old);
        }
        return writer.ToString();
    }
}
