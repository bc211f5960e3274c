// Stand-in for the engine's player loop: steps frames, sends the script messages, runs coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        private static List<GameObject> objects = new List<GameObject>();
        private static HashSet<Component> started = new HashSet<Component>();
        private static List<Coroutine> coroutines = new List<Coroutine>();
        private static List<Object> doomed = new List<Object>();
        private static Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        private static int frame;

        // One frame: time, Start, Update, coroutines, animators, LateUpdate, then destroyed objects leave.
        public static void Step(float deltaTime)
        {
            // Step itself sends no FixedUpdate, which Unity's loop sends on its fixed timestep.
            frame++;
            Time.Advance(deltaTime);
            List<Behaviour> live = LiveBehaviours();
            foreach (Behaviour behaviour in live)
            {
                if (started.Add(behaviour))
                {
                    IEnumerator routine = Send(behaviour, "Start") as IEnumerator;
                    if (routine != null)
                    {
                        StartCoroutine((MonoBehaviour)behaviour, routine);
                    }
                }
            }
            SendAll(live, "Update");
            ResumeCoroutines();
            foreach (Behaviour behaviour in live)
            {
                Animator animator = behaviour as Animator;
                if (animator != null && animator.enabled)
                {
                    animator.Update(Time.deltaTime);
                }
            }
            SendAll(live, "LateUpdate");
            FlushDestroyed();
        }

        // Steps frames in real time, as the player does.
        public static void Run(float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(15);
                double now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
            }
        }

        // Forgets every object and coroutine and restarts the clock.
        public static void Reset()
        {
            objects.Clear();
            started.Clear();
            coroutines.Clear();
            doomed.Clear();
            Time.Reset();
        }

        internal static void Add(GameObject obj)
        {
            objects.Add(obj);
        }

        internal static void Destroy(Object obj)
        {
            doomed.Add(obj);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            MoveNext(coroutine);
            return coroutine;
        }

        // Messages are found by name at any access level, as the engine does.
        internal static object Send(Component component, string message)
        {
            string key = component.GetType().FullName + "." + message;
            MethodInfo method;
            if (!messages.TryGetValue(key, out method))
            {
                for (Type type = component.GetType(); type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        private static List<Behaviour> LiveBehaviours()
        {
            List<Behaviour> live = new List<Behaviour>();
            foreach (GameObject obj in objects.ToArray())
            {
                if (!obj.destroyed && obj.activeInHierarchy)
                {
                    foreach (Component component in obj.components.ToArray())
                    {
                        Behaviour behaviour = component as Behaviour;
                        if (behaviour != null && behaviour.enabled && !behaviour.destroyed)
                        {
                            live.Add(behaviour);
                        }
                    }
                }
            }
            return live;
        }

        private static void SendAll(List<Behaviour> live, string message)
        {
            foreach (Behaviour behaviour in live)
            {
                if (behaviour.enabled && !behaviour.destroyed && !behaviour.gameObject.destroyed)
                {
                    Send(behaviour, message);
                }
            }
        }

        // Passes repeat while something resumes, so a coroutine waiting on one that just ended goes on in the same frame.
        private static void ResumeCoroutines()
        {
            bool resumed = true;
            for (int pass = 0; resumed && pass < 100; pass++)
            {
                resumed = false;
                foreach (Coroutine coroutine in coroutines.ToArray())
                {
                    // Only destruction of the owner's object halts a coroutine here; Unity also
                    // stops it when that GameObject is deactivated.
                    if (!coroutine.done && !coroutine.owner.gameObject.destroyed && Ready(coroutine))
                    {
                        MoveNext(coroutine);
                        resumed = true;
                    }
                }
                coroutines.RemoveAll(c => c.done || c.owner.gameObject.destroyed);
            }
        }

        private static bool Ready(Coroutine coroutine)
        {
            object wait = coroutine.wait;
            if (wait is Coroutine)
            {
                return ((Coroutine)wait).done;
            }
            if (wait is WaitForSeconds)
            {
                return Time.time >= coroutine.waitUntil;
            }
            if (wait is AsyncOperation)
            {
                return ((AsyncOperation)wait).isDone;
            }
            if (wait is WWW)
            {
                return ((WWW)wait).isDone;
            }
            // null, a number or anything else waits one frame.
            return frame > coroutine.frame;
        }

        // Runs the routine to its next yield; a nested routine runs at once and is waited for.
        private static void MoveNext(Coroutine coroutine)
        {
            while (true)
            {
                bool more;
                try
                {
                    more = coroutine.routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (!more)
                {
                    coroutine.done = true;
                    return;
                }
                object wait = coroutine.routine.Current;
                if (wait is IEnumerator)
                {
                    wait = StartCoroutine(coroutine.owner, (IEnumerator)wait);
                }
                coroutine.wait = wait;
                coroutine.frame = frame;
                if (wait is WaitForSeconds)
                {
                    coroutine.waitUntil = Time.time + ((WaitForSeconds)wait).seconds;
                }
                // null and numbers are not ready in the frame they were yielded in.
                if (wait is WaitForSeconds || !Ready(coroutine))
                {
                    return;
                }
            }
        }

        private static void FlushDestroyed()
        {
            while (doomed.Count > 0)
            {
                Object obj = doomed[0];
                doomed.RemoveAt(0);
                GameObject gameObj = obj as GameObject;
                if (ReferenceEquals(gameObj, null) || gameObj.destroyed)
                {
                    if (obj is Component && !obj.destroyed)
                    {
                        Send((Component)obj, "OnDestroy");
                    }
                    obj.destroyed = true;
                    continue;
                }
                foreach (Transform child in gameObj.transform.children)
                {
                    doomed.Add(child.gameObject);
                }
                foreach (Component component in gameObj.components)
                {
                    // Sent to every component here, whereas Unity calls OnDestroy only on objects
                    // that were active at some point.
                    Send(component, "OnDestroy");
                    component.destroyed = true;
                }
                gameObj.destroyed = true;
                objects.Remove(gameObj);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal int frame;
        internal float waitUntil;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
