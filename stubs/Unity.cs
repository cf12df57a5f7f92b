// Stand-in for Unity (UnityEngine, UnityEngine.UI) and TextMeshPro: plain objects with just the members
// that the plug-in and the example use. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Clones the component's whole GameObject under parent and returns the clone's counterpart.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            // Unlike Unity, the copy's components get no Awake, and their fields still point at
            // the original hierarchy's objects instead of being remapped to the clones.
            GameObject copy = original.gameObject.Clone(parent);
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        /// <summary>
        /// Destruction happens at once here, including detaching from the parent and calling
        /// OnDestroy; Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                gameObject.Kill();
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Kill();
            }
        }

        internal virtual void Kill()
        {
            destroyed = true;
            if (this is MonoBehaviour) Call(this, "OnDestroy");
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = [];

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject gets a RectTransform in this stub, while Unity gives a plain
            // Transform to objects made outside a UI canvas.
            transform = new RectTransform { gameObject = this };
        }

        public RectTransform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// SetActive only sets the flag, while Unity also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Calls the component's Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);

        internal T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeSelf) return null;
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
            {
                if (found) break;
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            }
            return found;
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new(name) { activeSelf = activeSelf };
            copy.transform = (RectTransform)transform.CopyTo(copy);
            copy.transform.children = [];
            copy.transform.parent = null;
            copy.components = components.ConvertAll(c => c.CopyTo(copy));
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.children) child.gameObject.Kill();
            foreach (Component component in components) component.Kill();
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>Field values are copied, as Unity does.</summary>
        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = [];

        public Transform parent { get; internal set; }

        /// <summary>
        /// worldPositionStays is ignored here, while Unity adjusts the local position to keep the
        /// world position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched here by exact name, while Unity's Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string childName) => children.Find(c => c.name == childName);

        public void SetAsLastSibling()
        {
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class Sprite : Object
    {
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 up => new(0f, 1f);
        public static Vector2 zero => new(0f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public override string ToString() => $"({x}, {y})";
    }

    public record struct Color(float r, float g, float b, float a);

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; set; } = new();
        public Navigation navigation { get; set; }

        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> listeners = [];

            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() => listeners.ForEach(call => call());
        }
    }

    public struct Navigation
    {
        public Mode mode { get; set; }

        public enum Mode
        {
            None
        }
    }
}

namespace TMPro
{
    public sealed class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
