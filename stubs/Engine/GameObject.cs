// Stand-in for the engine's scene objects (UnityEngine.GameObject, Component, Transform, Behaviour,
// MonoBehaviour): hierarchy, poses, components and activation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneManager.SceneData home;
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        // Assets (prefabs) belong to no scene, so their components never wake.
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!asset) SceneManager.Move(this, SceneManager.active);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy =>
            active && !destroyed && (transform.parent ? transform.parent.gameObject.activeInHierarchy : home != null);
        public Scene scene => new Scene(transform.root.gameObject.home);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            Lifecycle.Refresh(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Creates the component directly. Unlike Unity, this stub adds no RequireComponent
            // dependencies and does not check DisallowMultipleComponent.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Lifecycle.Wake(component);
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (Transform t in transform.SelfAndDescendants())
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken, enableSent, started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (value) Lifecycle.Wake(this); else Lifecycle.Disable(this);
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
    }

    public sealed class Transform : Component
    {
        // Raised on every pose or hierarchy change, so the physics stand-in knows when its world
        // shapes are stale.
        internal static int changes;
        private Vector3 localPos, scale = Vector3.one;
        private Quaternion localRot = Quaternion.identity;
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform ? parentTransform.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => localPos; set { localPos = value; changes++; } }
        public Quaternion localRotation { get => localRot; set { localRot = value; changes++; } }
        public Vector3 localScale { get => scale; set { scale = value; changes++; } }

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPos) : localPos;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRot : localRot;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, scale) : scale;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(scale, point);
            return parentTransform ? parentTransform.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(localRot) * ((parentTransform ? parentTransform.InverseTransformPoint(point) : point) - localPos);
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool was = gameObject.activeInHierarchy;
            if (parentTransform) parentTransform.children.Remove(this);
            else SceneManager.Move(gameObject, null);
            parentTransform = newParent;
            if (newParent) newParent.children.Add(this);
            else SceneManager.Move(gameObject, SceneManager.active);
            changes++;
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            Lifecycle.Refresh(gameObject, was);
        }

        internal void Detach()
        {
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = null;
            changes++;
        }

        /// <summary>
        /// Matches only direct children by exact name; Unity's Transform.Find also accepts a
        /// slash-separated path down through descendants.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c && c.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in children.ToArray())
                foreach (Transform t in child.SelfAndDescendants()) yield return t;
        }
    }
}
