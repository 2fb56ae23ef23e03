// Stand-in for the Unity engine's scene objects: Object, GameObject, Component, Transform,
// MonoBehaviour and the yield instructions. No renderer; EngineLoop runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = string.Empty;
        internal bool destroyed;

        /// <summary>GameObject: takes it and its children out of the scene; Component: takes it off its GameObject.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the frame, and a destroyed object compares
            // equal to null there. This stub acts at once, and == null stays false for a destroyed
            // object.
            if (obj == null || obj.destroyed)
                return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.MarkDestroyed();
                go.transform.SetParent(null, false);
                return;
            }
            Component c = obj as Component;
            if (c != null)
                c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;
        private Transform _transform;

        /// <summary>A RectTransform among the types replaces the Transform, as on UI objects.</summary>
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            _transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            _transform.gameObject = this;
            components.Add(_transform);
            EngineLoop.roots.Add(_transform);
            foreach (Type type in types)
            {
                if (type != typeof(RectTransform))
                    AddComponent(type);
            }
        }

        public Transform transform { get { return _transform; } }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here, whereas Unity also calls OnEnable or OnDisable on the
            // object's scripts.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
                mb.Invoke("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
            {
                T t = c as T;
                if (t != null)
                    return t;
            }
            return null;
        }

        /// <summary>Calls the named method, public or not, on every MonoBehaviour of this object.</summary>
        public void SendMessage(string methodName)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && mb.Invoke(methodName))
                    received = true;
            }
            if (!received)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        /// <summary>By name anywhere in the scene, or by a "Parent/Child" path.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Split(new[] { '/' }, 2);
            // Inactive objects are found too, unlike Unity, whose GameObject.Find returns only
            // active ones.
            foreach (Transform t in EngineLoop.AllTransforms())
            {
                if (t.name != parts[0])
                    continue;
                Transform found = parts.Length > 1 ? t.Find(parts[1]) : t;
                if (found != null)
                    return found.gameObject;
            }
            return null;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component c in components)
                c.destroyed = true;
            foreach (Transform child in _transform.children)
                child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public void SendMessage(string methodName)
        {
            gameObject.SendMessage(methodName);
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Transform parent { get; private set; }

        /// <summary>The sum of the local positions up to the root; there is no rotation or scale.</summary>
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
        }

        public new string name { get { return gameObject.name; } }

        /// <summary>
        /// worldPositionStays is ignored, so localPosition is kept and the world position moves
        /// with the new parent. Unity with true instead changes localPosition to keep the world
        /// position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null)
                parent.children.Remove(this);
            else
                EngineLoop.roots.Remove(this);
            parent = newParent;
            if (parent != null)
                parent.children.Add(this);
            else if (!gameObject.destroyed)
                EngineLoop.roots.Add(this);
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>Among the children, by name or by a "Child/Grandchild" path.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(c => c.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        public Transform FindChild(string path)
        {
            return Find(path);
        }

        public int GetSiblingIndex()
        {
            return (parent == null ? EngineLoop.roots : parent.children).IndexOf(this);
        }

        public void SetAsLastSibling()
        {
            List<Transform> siblings = parent == null ? EngineLoop.roots : parent.children;
            siblings.Remove(this);
            siblings.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Camera : Behaviour
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine);
        }

        /// <summary>Runs a message method, public or not, if the script has one; an exception is logged, as the engine does.</summary>
        internal bool Invoke(string methodName)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException.ToString());
                }
                return true;
            }
            return false;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object current;
        internal int frame;
        internal bool done;
    }
}
