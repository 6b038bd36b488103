// Stand-in for the engine's object model (UnityEngine.Object, ScriptableObject): identity, the
// "destroyed is null" rule, copies and lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private string objectName = "";
        internal int instanceId = ++nextId;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;

        private static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equality here is by reference only, so a destroyed object does not Equals null even
        /// though == above treats it as null. Unity's Object.Equals compares in the same null-aware
        /// way as its ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Lifecycle.Clone(go);
            if (original is Component component)
            {
                GameObject copy = Lifecycle.Clone(component.gameObject);
                return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
            }
            // A fresh instance, so that runtime-only ([NonSerialized]) fields start from their defaults.
            var clone = (T)Activator.CreateInstance(original.GetType(), true);
            clone.name = original.name + "(Clone)";
            Lifecycle.CopyFields(clone, original, null);
            Lifecycle.Send(clone, "Awake");
            Lifecycle.Send(clone, "OnEnable");
            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject go ? go.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) Lifecycle.DestroyGameObject(go);
            else if (obj is Component component) Lifecycle.DestroyComponent(component);
            else
            {
                // An object that is neither a GameObject nor a Component gets OnDisable and
                // OnDestroy and is flagged dead at once. Unity's Destroy delays the destruction
                // until after the current Update loop.
                Lifecycle.Send(obj, "OnDisable");
                Lifecycle.Send(obj, "OnDestroy");
                obj.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go) SceneManagement.SceneManager.Move(go.transform.root.gameObject, SceneManagement.SceneManager.dontDestroyOnLoad);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in SceneManagement.SceneManager.AllLiveObjects())
                if (go.activeInHierarchy)
                {
                    if (go is T self) found.Add(self);
                    foreach (Component c in go.components) if (c is T t && c) found.Add(t);
                }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = Activator.CreateInstance<T>();
            Lifecycle.Send(instance, "Awake");
            Lifecycle.Send(instance, "OnEnable");
            return instance;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
