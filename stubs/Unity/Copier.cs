// Stands in for Unity's object cloning behind Object.Instantiate: copies a hierarchy and its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Copier
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Copy(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            if (original is GameObject || original is Component)
            {
                var source = original is Component c ? c.gameObject : (GameObject)original;
                var clone = CloneTree(source, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component from) CopyFields(from, pair.Value, map);
                var t = clone.transform;
                if (position.HasValue)
                {
                    Attach(t, parent);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (parent != null && !worldSpace)
                {
                    Attach(t, parent);
                }
                else
                {
                    var st = source.transform;
                    t._localPosition = st.position;
                    t._localRotation = st.rotation;
                    t._localScale = st.lossyScale;
                    if (parent != null) t.SetParent(parent, true);
                }
                clone.name = source.name + "(Clone)";
                if (clone.activeInHierarchy) Engine.ActivationChanged(clone, true);
                return (Object)map[original];
            }
            var copy = New(original.GetType());
            CopyFields(original, copy, map);
            ((Object)copy).name = original.name + "(Clone)";
            if (copy is ScriptableObject so) Engine.Awake(so);
            return (Object)copy;
        }

        static void Attach(Transform t, Transform parent)
        {
            if (parent == null) return;
            t._parent = parent;
            parent._children.Add(t);
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, false) { layer = source.layer };
            if (!source.activeSelf) go.SetActiveSilently(false);
            map[source] = go;
            foreach (var c in source._components)
            {
                if (c._destroyed) continue;
                var copy = (Component)New(c.GetType());
                go.Attach(copy);
                map[c] = copy;
            }
            var st = source.transform;
            var t = go.transform;
            t._localPosition = st._localPosition;
            t._localRotation = st._localRotation;
            t._localScale = st._localScale;
            foreach (var child in st._children)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform._parent = t;
                t._children.Add(cc.transform);
            }
            return go;
        }

        static object New(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(type, true);
            var o = FormatterServices.GetUninitializedObject(type);
            if (o is Object uo) { uo._id = Object.NextId(); Engine.Register(uo); }
            return o;
        }

        static FieldInfo[] SerializedFields(Type type)
        {
            if (_fields.TryGetValue(type, out var list)) return list;
            var result = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    bool engine = t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));
                    // A private field marked [SerializeField] in game code is skipped here,
                    // because only public fields pass; Unity copies it.
                    if (!engine && (f.IsInitOnly || !f.IsPublic || !Serializable(f.FieldType))) continue;
                    result.Add(f);
                }
            return _fields[type] = result.ToArray();
        }

        static bool Serializable(Type type)
        {
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type == typeof(object)) return false;
            if (type.IsArray) return Serializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            return type.Assembly == typeof(Copier).Assembly || (type.IsSerializable && type.Assembly != typeof(object).Assembly);
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, Value(f.GetValue(from), map));
        }

        static object Value(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType || value is Delegate) return value;
            if (value is Object) return map.TryGetValue(value, out var mapped) ? mapped : value;
            if (map.TryGetValue(value, out var done)) return done;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(Value(array.GetValue(i), map), i);
                return copy;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (var item in (IList)value) list.Add(Value(item, map));
                return list;
            }
            if (type.Assembly == typeof(object).Assembly)
            {
                if (!(value is ICollection) || !type.IsGenericType) return value;
                var collection = Activator.CreateInstance(type, value);
                map[value] = collection;
                return collection;
            }
            // Each plain object is copied once and reused through map, so shared references and
            // cycles survive and the runtime type is kept; Unity copies such values inline by the
            // field's declared type, so two fields sharing one object get separate copies.
            var plain = New(type);
            map[value] = plain;
            CopyFields(value, plain, map);
            return plain;
        }

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
