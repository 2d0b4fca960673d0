// Stands in for UnityEngine.Object: name, Instantiate, Destroy, lookups, and null-equality of destroyed objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int _nextId;
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] internal int _id = NextId();
        [NonSerialized] string _name = "";

        public Object() { Engine.Register(this); }
        internal static int NextId() => ++_nextId;

        public string name
        {
            get => this is Component c && c._gameObject != null ? c._gameObject.name : _name;
            set { if (this is Component c && c._gameObject != null) c._gameObject.name = value; else _name = value ?? ""; }
        }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static implicit operator bool(Object o) => !IsNull(o);
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;

        public static T Instantiate<T>(T original) where T : Object => (T)Copier.Copy(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Copier.Copy(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copier.Copy(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Copier.Copy(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Engine.DestroyNow(obj);
        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Find<T>(false).ToArray();
    }
}
