// Stand-in for the Unity engine's player loop: the host calls Frame() once a frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static List<Transform> roots = new List<Transform>();
        private static List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Set by Application.Quit; the host ends its loop.</summary>
        public static bool quit;

        /// <summary>Empties the scene, before a scene is loaded.</summary>
        public static void Reset()
        {
            roots.Clear();
            coroutines.Clear();
            quit = false;
        }

        /// <summary>
        /// Start for new scripts, then FixedUpdate, Update, the coroutines, LateUpdate and the
        /// end-of-frame waits, on the active objects.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> scripts = Scripts();
            foreach (MonoBehaviour script in scripts)
            {
                if (!script.started && !script.destroyed)
                {
                    script.started = true;
                    script.Invoke("Start");
                }
            }
            Call(scripts, "FixedUpdate");
            Call(scripts, "Update");
            RunCoroutines(false);
            Call(scripts, "LateUpdate");
            RunCoroutines(true);
        }

        internal static IEnumerable<Transform> AllTransforms()
        {
            Stack<Transform> stack = new Stack<Transform>();
            for (int i = roots.Count - 1; i >= 0; i--)
                stack.Push(roots[i]);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                yield return t;
                for (int i = t.children.Count - 1; i >= 0; i--)
                    stack.Push(t.children[i]);
            }
        }

        private static List<MonoBehaviour> Scripts()
        {
            List<MonoBehaviour> scripts = new List<MonoBehaviour>();
            foreach (Transform t in AllTransforms())
            {
                if (!t.gameObject.activeInHierarchy)
                    continue;
                foreach (Component c in t.gameObject.components)
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && mb.enabled)
                        scripts.Add(mb);
                }
            }
            return scripts;
        }

        private static void Call(List<MonoBehaviour> scripts, string methodName)
        {
            foreach (MonoBehaviour script in scripts)
            {
                if (!script.destroyed)
                    script.Invoke(methodName);
            }
        }

        /// <summary>Runs the coroutine up to its first yield, as StartCoroutine does.</summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.owner = owner;
            c.routine = routine;
            Step(c);
            if (!c.done)
                coroutines.Add(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            c.frame = Time.frameCount;
            try
            {
                if (c.routine.MoveNext())
                    c.current = c.routine.Current;
                else
                    c.done = true;
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                c.done = true;
            }
        }

        /// <summary>
        /// A coroutine goes on the next frame after null or any other value, at the frame's end after
        /// WaitForEndOfFrame, and when a WWW or another coroutine it waits for is done.
        /// </summary>
        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done)
                    continue;
                if (c.owner.destroyed)
                {
                    c.done = true;
                    continue;
                }
                if ((c.current is WaitForEndOfFrame) != endOfFrame || (!endOfFrame && c.frame == Time.frameCount))
                    continue;
                WWW www = c.current as WWW;
                Coroutine inner = c.current as Coroutine;
                if ((www != null && !www.isDone) || (inner != null && !inner.done))
                    continue;
                Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }
    }
}
