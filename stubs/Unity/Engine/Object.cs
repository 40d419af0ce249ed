// Stand-in for UnityEngine.Object: identity, a destroyed object equals null, Destroy at the end of the frame,
// DontDestroyOnLoad, Instantiate (a copy of the whole hierarchy and its serialized fields) and FindObjectOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroyPending;
        [NonSerialized] private string objectName;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static void Destroy(Object obj)
        {
            if (obj) FrameLoop.ScheduleDestroy(obj);
        }

        /// <summary>At once, not at the end of the frame.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj) FrameLoop.DestroyNow(obj);
        }

        public static void DestroyObject(Object obj) { Destroy(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Cloner.CloneHierarchy(go, map);
            copy.name = go.name + "(Clone)";
            Cloner.CopyFields(map);
            FrameLoop.Activate(copy);
            return (T)map[original];
        }

        public static Object Instantiate(Object original) { return Instantiate<Object>(original); }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (var go in FrameLoop.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components)
                    if (type.IsInstanceOfType(c) && !c.destroyed) found.Add(c);
            }
            return found.ToArray();
        }
    }

    /// <summary>Instantiate's copy: new objects for the hierarchy, then the serialized fields, references into the copy pointing into the copy.</summary>
    internal static class Cloner
    {
        public static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType());
            copy.transform.CopyFrom(source.transform);
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.activeSelfValue = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
                CloneHierarchy(child.gameObject, map).transform.SetParentInternal(copy.transform);
            return copy;
        }

        public static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToList())
                if (pair.Key is Component)
                    for (var t = pair.Key.GetType(); t != typeof(Object); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (IsSerialized(f)) f.SetValue(pair.Value, Copy(f.GetValue(pair.Key), map));
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            // A null field stays null in the copy here, while Unity's serializer fills a null
            // field of a Serializable class with a new default instance.
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (value is Object)
            {
                Object mapped;
                return map.TryGetValue((Object)value, out mapped) ? mapped : value;
            }
            if (value is Events.UnityEventBase) return ((Events.UnityEventBase)value).CopyPersistent(map);
            if (value is Array)
            {
                var array = (Array)((Array)value).Clone();
                for (int i = 0; i < array.Length; i++) array.SetValue(Copy(array.GetValue(i), map), i);
                return array;
            }
            if (value is IList && value.GetType().IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in (IList)value) list.Add(Copy(item, map));
                return list;
            }
            var type = value.GetType();
            // Here a field whose class lacks the Serializable attribute is set to null in the
            // copy, whereas Unity does not serialize such a field, so the clone keeps the value
            // its own initializer gave it.
            if (!type.IsValueType && !type.IsDefined(typeof(SerializableAttribute), false)) return null;
            if (type.IsValueType && type.Namespace == typeof(Object).Namespace) return value;
            // A struct without the Serializable attribute is still copied field by field here,
            // though Unity serializes only structs that carry it.
            var result = type.IsValueType ? value : Activator.CreateInstance(type, true);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (IsSerialized(f)) f.SetValue(result, Copy(f.GetValue(value), map));
            return result;
        }

        /// <summary>A listener on an object of the copy, or a lambda that captured such objects, is pointed at the copy.</summary>
        public static Delegate Rebind(Delegate d, Dictionary<Object, Object> map)
        {
            Object mapped;
            var target = d.Target as Object;
            if (target != null && map.TryGetValue(target, out mapped))
                return Delegate.CreateDelegate(d.GetType(), mapped, d.Method);
            if (d.Target == null || !d.Target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false)) return d;
            var closure = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d.Target, null);
            foreach (var f in closure.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetValue(closure) is Object && map.TryGetValue((Object)f.GetValue(closure), out mapped)) f.SetValue(closure, mapped);
            return Delegate.CreateDelegate(d.GetType(), closure, d.Method);
        }
    }
}
