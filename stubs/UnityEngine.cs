// Stand-in for the Unity engine, its IL2CPP interop layer and Il2CppSystem: a plain object
// hierarchy with the members the mod calls. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] items)
        {
            _items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        internal T[] ToArray()
        {
            return (T[])_items.Clone();
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;
        private bool _destroyed;
        private string _name = string.Empty;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// The copy keeps the original's name, while Unity appends "(Clone)". Fields are copied
        /// shallowly here, so apart from what an OnInstantiated override replaces, a copied
        /// GameObject shares its component list and transform with the original instead of getting
        /// its own hierarchy as in Unity.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.MemberwiseClone();
            copy._instanceId = ++_nextInstanceId;
            copy._destroyed = false;
            copy.OnInstantiated();
            return copy;
        }

        /// <summary>
        /// Lets a copy take its own copies of the data it must not share with the original.
        /// </summary>
        protected virtual void OnInstantiated()
        {
        }

        /// <summary>
        /// The object is marked destroyed at once, so it equals null right after this call, while
        /// Unity waits until after the current frame's update. The components of a destroyed
        /// GameObject are not marked here, unlike in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null)
            {
                obj._destroyed = true;
            }
        }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = (object)left == null || left._destroyed;
            bool rightNull = (object)right == null || right._destroyed;
            if (leftNull || rightNull)
            {
                return leftNull && rightNull;
            }
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            CollectInChildren(transform, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                foreach (Component component in current.gameObject.Components)
                {
                    if (component is T match)
                    {
                        return match;
                    }
                }
            }
            return null;
        }

        private static void CollectInChildren<T>(Transform node, List<T> found) where T : class
        {
            foreach (Component component in node.gameObject.Components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in node.Children)
            {
                CollectInChildren(child, found);
            }
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; }
        public Transform rootBone { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public class Mesh : Object
    {
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private List<List<int>> _subMeshes = new List<List<int>>();

        public Il2CppStructArray<BoneWeight> boneWeights
        {
            get => new Il2CppStructArray<BoneWeight>((BoneWeight[])_boneWeights.Clone());
            set => _boneWeights = value.ToArray();
        }

        public int subMeshCount => _subMeshes.Count;

        public void GetTriangles(Il2CppSystem.Collections.Generic.List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(_subMeshes[submesh]);
        }

        /// <summary>
        /// Setting the sub-mesh one past the last adds it.
        /// </summary>
        public void SetTriangles(Il2CppSystem.Collections.Generic.List<int> triangles, int submesh)
        {
            // Unity does not accept an index at or beyond subMeshCount here; subMeshCount has to
            // be raised first.
            if (submesh == _subMeshes.Count)
            {
                _subMeshes.Add(new List<int>());
            }
            _subMeshes[submesh] = new List<int>(triangles);
        }

        protected override void OnInstantiated()
        {
            _boneWeights = (BoneWeight[])_boneWeights.Clone();
            _subMeshes = _subMeshes.ConvertAll(triangles => new List<int>(triangles));
        }
    }

    /// <summary>
    /// realtimeSinceStartup has a setter in this stub, while in Unity it is read-only and only the
    /// engine advances it.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Advanced by the host as frames pass.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Round(float value)
        {
            return (float)Math.Round(value, MidpointRounding.ToEven);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }
}
