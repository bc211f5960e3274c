// Stand-in for the engine's Time, Debug, Application and RuntimePlatform.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        // Game time is scaled by timeScale, real time is not.
        internal static void Advance(float realDelta)
        {
            unscaledDeltaTime = realDelta;
            deltaTime = realDelta * timeScale;
            time += deltaTime;
            realtimeSinceStartup += realDelta;
        }

        internal static void Reset()
        {
            time = 0;
            deltaTime = 0;
            unscaledDeltaTime = 0;
            realtimeSinceStartup = 0;
            timeScale = 1f;
        }
    }

    // Each line goes to the console with its level.
    public static class Debug
    {
        public static void Log(object message)
        {
            Write("Log", message);
        }

        /// <summary>
        /// The context is ignored, unlike the engine, which links the message to that object.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Write("Log", message);
        }

        public static void LogWarning(object message)
        {
            Write("Warning", message);
        }

        public static void LogWarning(object message, Object context)
        {
            Write("Warning", message);
        }

        public static void LogError(object message)
        {
            Write("Error", message);
        }

        public static void LogException(Exception exception)
        {
            Write("Exception", exception);
        }

        private static void Write(string level, object message)
        {
            Console.WriteLine(level + ": " + message);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    // The host sets the platform and the two paths.
    public static class Application
    {
        /// <summary>
        /// Writable here and starting as LinuxEditor; in the engine platform is read-only and gives
        /// the platform actually running.
        /// </summary>
        public static RuntimePlatform platform = RuntimePlatform.LinuxEditor;
        public static string dataPath;
        public static string persistentDataPath;

        public static bool isEditor
        {
            get { return platform == RuntimePlatform.LinuxEditor || platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor; }
        }
    }
}
