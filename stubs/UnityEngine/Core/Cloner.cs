// Stand-in for Unity's Object.Instantiate copying: clones a GameObject hierarchy (new GameObjects,
// each component copied field by field from its concrete type down to Component, List/array/
// Dictionary/HashSet values copied into new containers, references into the source hierarchy
// remapped to the clones, other engine objects shared) and copies non-scene objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_componentFields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> s_assetFields = new Dictionary<Type, FieldInfo[]>();

        struct Pair
        {
            public Component Source;
            public Component Clone;
        }

        internal static Object CloneHierarchy(GameObject source, Component wanted, Transform parent, bool worldSpace, bool placed, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<Pair>();
            GameObject clone = CloneShell(source, null, map, pairs);
            foreach (Pair p in pairs)
            {
                CopyFields(p.Source, p.Clone, FieldsOf(p.Source.GetType(), typeof(Component), s_componentFields), map);
            }

            Transform ct = clone.m_transform;
            Transform st = source.m_transform;
            if ((object)parent != null && parent.m_destroyed)
            {
                parent = null;
            }
            if ((object)parent != null)
            {
                ct.m_parent = parent;
                parent.m_children.Add(ct);
            }
            if (placed)
            {
                ct.position = position;
                ct.rotation = rotation;
            }
            else if ((object)parent == null || worldSpace)
            {
                ct.position = st.position;
                ct.rotation = st.rotation;
                if ((object)parent != null)
                {
                    Vector3 ps = parent.lossyScale;
                    Vector3 s = st.lossyScale;
                    ct.m_localScale = new Vector3(ps.x != 0f ? s.x / ps.x : 0f, ps.y != 0f ? s.y / ps.y : 0f, ps.z != 0f ? s.z / ps.z : 0f);
                }
            }
            clone.m_name = source.m_name + "(Clone)";

            // Awake/OnEnable now, once every component holds its copied fields.
            clone.RefreshActive();
            if ((object)wanted != null)
            {
                return map.TryGetValue(wanted, out Object w) ? w : null;
            }
            return clone;
        }

        static GameObject CloneShell(GameObject source, GameObject parentClone, Dictionary<Object, Object> map, List<Pair> pairs)
        {
            var go = new GameObject(source.m_name, true);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            Transform st = source.m_transform;
            Transform ct = go.m_transform;
            map[st] = ct;
            ct.m_localPosition = st.m_localPosition;
            ct.m_localRotation = st.m_localRotation;
            ct.m_localScale = st.m_localScale;
            if ((object)parentClone != null)
            {
                ct.m_parent = parentClone.m_transform;
                parentClone.m_transform.m_children.Add(ct);
            }
            List<Component> comps = source.m_components;
            for (int i = 0; i < comps.Count; i++)
            {
                Component c = comps[i];
                if (c is Transform || c.m_destroyed)
                {
                    continue;
                }
                Component copy = go.AddComponentForClone(c.GetType());
                map[c] = copy;
                pairs.Add(new Pair { Source = c, Clone = copy });
            }
            List<Transform> children = st.m_children;
            for (int i = 0; i < children.Count; i++)
            {
                if (!children[i].m_gameObject.m_destroyed)
                {
                    CloneShell(children[i].m_gameObject, go, map, pairs);
                }
            }
            return go;
        }

        // A copy of a non-scene object with a new identity; its containers are new ones.
        internal static Object CopyAsset(Object source)
        {
            Type t = source.GetType();
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(source, copy, FieldsOf(t, typeof(Object), s_assetFields), null);
            copy.m_name = source.m_name;
            copy.InitAsNew();
            return copy;
        }

        // Instance fields declared from `type` up to, not including, `stopAt`.
        static FieldInfo[] FieldsOf(Type type, Type stopAt, Dictionary<Type, FieldInfo[]> cache)
        {
            if (!cache.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                {
                    list.AddRange(t.GetFields(flags));
                }
                fields = list.ToArray();
                cache[type] = fields;
            }
            return fields;
        }

        /// <summary>
        /// Every instance field is copied, public or private and whatever attributes it carries.
        /// Unity's Instantiate copies only serialized fields, and the clone's other fields keep the
        /// values a new instance starts with.
        /// </summary>
        static void CopyFields(object source, object clone, FieldInfo[] fields, Dictionary<Object, Object> map)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo f = fields[i];
                object v = f.GetValue(source);
                f.SetValue(clone, CopyValue(v, map));
            }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (map != null && v is Object o && map.TryGetValue(o, out Object clone))
            {
                return clone;
            }
            return v;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null || v is Object || v is string || v.GetType().IsValueType)
            {
                return Remap(v, map);
            }
            Type t = v.GetType();
            if (v is Array arr)
            {
                // A multi-dimensional array gets a shallow Array.Clone, so engine objects in it
                // are not remapped to the clones. Unity does not serialize such arrays at all.
                if (arr.Rank != 1)
                {
                    return arr.Clone();
                }
                Type e = t.GetElementType();
                Array copy = Array.CreateInstance(e, arr.Length);
                if (e.IsValueType || e == typeof(string))
                {
                    Array.Copy(arr, copy, arr.Length);
                }
                else
                {
                    for (int i = 0; i < arr.Length; i++)
                    {
                        copy.SetValue(Remap(arr.GetValue(i), map), i);
                    }
                }
                return copy;
            }
            if (!t.IsGenericType)
            {
                // A plain class instance is kept by reference and shared between source and clone,
                // here and as an element of a list, array, dictionary or set. Unity's Instantiate
                // gives the clone its own copy of a serializable plain class.
                return v;
            }
            Type def = t.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                var src = (IList)v;
                var list = (IList)Activator.CreateInstance(t, src.Count);
                for (int i = 0; i < src.Count; i++)
                {
                    list.Add(Remap(src[i], map));
                }
                return list;
            }
            // Dictionary and HashSet contents are carried into the clone here. Unity does not
            // serialize these types, so its Instantiate does not copy them.
            if (def == typeof(Dictionary<,>))
            {
                object comparer = t.GetProperty("Comparer").GetValue(v);
                var dict = (IDictionary)Activator.CreateInstance(t, comparer);
                foreach (DictionaryEntry entry in (IDictionary)v)
                {
                    dict[Remap(entry.Key, map)] = Remap(entry.Value, map);
                }
                return dict;
            }
            if (def == typeof(HashSet<>))
            {
                object comparer = t.GetProperty("Comparer").GetValue(v);
                object set = Activator.CreateInstance(t, comparer);
                MethodInfo add = t.GetMethod("Add");
                var args = new object[1];
                foreach (object item in (IEnumerable)v)
                {
                    args[0] = Remap(item, map);
                    add.Invoke(set, args);
                }
                return set;
            }
            return v;
        }
    }
}
