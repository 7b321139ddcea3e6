// Stand-in for the Unity engine (UnityEngine): Object.Instantiate, copying serialized data by value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
#pragma warning disable SYSLIB0050 // the Serializable/NonSerialized flags mark what Unity copies

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly object Skip = new object();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static T Clone<T>(T original, Transform parent, bool worldStays, bool pose, Vector3 pos, Quaternion rot) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is not GameObject && original is not Component)
            {
                var o = (Object)Blank(original.GetType());
                map[original] = o;
                CopyFields(original, o, map, false);
                o.name = original.name + "(Clone)";
                return (T)o;
            }
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var pairs = new List<(Component, Component)>();
            GameObject root = Build(src, map, pairs);
            foreach ((Component s, Component d) in pairs)
            {
                CopyFields(s, d, map, false);
                if (s is Behaviour b) ((Behaviour)d).enabled = b.enabled;
            }
            root.name = src.name + "(Clone)";
            Transform st = src.transform, rt = root.transform;
            if (parent != null) rt.Attach(parent); // local values kept (worldPositionStays false)
            if (pose) rt.SetPositionAndRotation(pos, rot);
            else if (parent == null || worldStays) rt.SetWorld(st.position, st.rotation, st.lossyScale);
            GameObject.Wake(root); // Awake only after the whole clone is built and placed
            return (T)map[original];
        }

        static GameObject Build(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(s.name) { layer = s.layer, tag = s.tag };
            g._active = s._active;
            Transform st = s.transform, t = g.transform;
            map[s] = g;
            map[st] = t;
            t._lp = st._lp; t._lr = st._lr; t._ls = st._ls;
            foreach (Component c in s._comps)
            {
                if (c is Transform || c._destroyed) continue;
                var d = (Component)Blank(c.GetType());
                g.Add(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform ch in st._children) Build(ch.gameObject, map, pairs).transform.Attach(t);
            return g;
        }

        // New instance with field initializers run when there is a parameterless constructor.
        static object Blank(Type t)
        {
            object o = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            if (o is Object u && u._id == 0) u._id = Object.NextId();
            return o;
        }

        // Engine bookkeeping (Object/Component/Behaviour/MonoBehaviour) is never copied. Components copy
        // public or [SerializeField] fields; serializable classes and structs copy all fields; [NonSerialized] never.
        static void CopyFields(object s, object d, Dictionary<object, object> map, bool all)
        {
            for (Type t = s.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    // Readonly fields are copied here as well, but Unity's serializer leaves
                    // static, const and readonly fields out.
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!all && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    object v = Copy(f.GetValue(s), map);
                    if (v != Skip) f.SetValue(d, v);
                }
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            // A null field of a serializable class stays null in the clone here. Unity's
            // serializer instead fills such a field with a new default instance.
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Type) return v;
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : uo; // outside the hierarchy: kept
            if (map.TryGetValue(v, out object done)) return done;
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var a = (Array)v;
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) { object e = Copy(a.GetValue(i), map); if (e != Skip) n.SetValue(e, i); }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (object e in (IList)v) { object x = Copy(e, map); n.Add(x == Skip ? null : x); }
                return n;
            }
            // Dictionaries are copied entry by entry here, though Unity's serializer does not
            // serialize dictionaries and so does not carry them into a clone.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var n = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                map[v] = n;
                foreach (DictionaryEntry e in (IDictionary)v)
                {
                    object k = Copy(e.Key, map), x = Copy(e.Value, map);
                    if (k != null && k != Skip) n[k] = x == Skip ? null : x;
                }
                return n;
            }
            // Every struct, and every field of a [Serializable] class (private ones too, since all
            // is true), is copied here. Unity copies only [Serializable] structs, and only their
            // public or [SerializeField] fields.
            if (t.IsValueType || ((t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t)))
            {
                object n = Blank(t);
                // The map keeps a shared class instance shared in the clone. Unity serializes
                // plain classes inline, so two fields pointing at one object become two separate
                // copies there.
                if (!t.IsValueType) map[v] = n;
                CopyFields(v, n, map, true);
                return n;
            }
            return Skip; // delegates and non-serializable classes keep the new instance's default
        }
    }
}
