// Stand-in for UnityEngine (object model and frame loop), not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Object.Instantiate for GameObjects: copies the hierarchy with every component (field by field, by
    // reflection), then points references into the source hierarchy at their copies.
    internal static class Cloner
    {
        sealed class Context
        {
            public readonly Dictionary<Object, Object> Map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            public readonly Dictionary<object, object> Done = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        }

        const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_plainStruct = new Dictionary<Type, bool>();
        static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject SourceRoot(Object original) => original as GameObject ?? ((Component)original).gameObject;

        internal static Dictionary<Object, Object> CloneTree(GameObject src, out GameObject root)
        {
            var ctx = new Context();
            var pairs = new List<(Component src, Component dst)>();
            root = CopyObjects(src, ctx, pairs);
            foreach (var (s, d) in pairs)
                CopyFields(s, d, ctx);
            root.name = src.name + "(Clone)";
            return ctx.Map;
        }

        // Hangs the copy under parent keeping its local values (before any message runs).
        internal static void Attach(Transform t, Transform parent)
        {
            if (parent is null || parent.m_destroyed)
                return;
            t.m_parent = parent;
            parent.m_children.Add(t);
        }

        // Awake/OnEnable for the finished copy, in hierarchy order; returns the copy of the original.
        internal static T Finish<T>(T original, Dictionary<Object, Object> map, GameObject root) where T : Object
        {
            root.RefreshTree();
            return (T)map[original];
        }

        static GameObject CopyObjects(GameObject src, Context ctx, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            dst.m_activeSelf = src.m_activeSelf;
            ctx.Map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            ctx.Map[st] = dt;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
            dt.m_localScale = st.m_localScale;
            pairs.Add((st, dt));
            for (int i = 1; i < src.m_components.Count; i++)
            {
                Component c = src.m_components[i];
                Component d = dst.CreateComponent(c.GetType());
                ctx.Map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cc = CopyObjects(child.m_gameObject, ctx, pairs);
                cc.transform.m_parent = dt;
                dt.m_children.Add(cc.transform);
            }
            return dst;
        }

        // Fields declared below the engine's own bookkeeping types (Object, Component, Behaviour, MonoBehaviour,
        // Transform); Behaviour.enabled is copied explicitly.
        static void CopyFields(Component s, Component d, Context ctx)
        {
            for (Type t = s.GetType(); t != typeof(Transform) && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in FieldsOf(t))
                    f.SetValue(d, Copy(f.GetValue(s), f.GetValue(d), ctx));
            if (s is Behaviour sb)
                ((Behaviour)d).m_enabled = sb.m_enabled;
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            if (!s_fields.TryGetValue(t, out FieldInfo[] fields))
                s_fields[t] = fields = t.GetFields(Fields);
            return fields;
        }

        // Unity objects: the copy if inside the source hierarchy, else shared. Arrays, List<> and [Serializable]
        // classes are copied (elements remapped); structs are remapped field by field. Delegates are not copied.
        // Any other class keeps the copy's own constructor value when it has one (as a fresh Unity object
        // would), else is shared.
        static object Copy(object v, object fresh, Context ctx)
        {
            if (v == null)
                return null;
            if (v is Object o)
                return ctx.Map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is MemberInfo)
                return v;
            if (v is Delegate)
                return fresh;       // not serialized by Unity: the copy keeps its own (usually none)
            if (t.IsValueType)
            {
                if (PlainStruct(t))
                    return v;
                object box = s_memberwiseClone.Invoke(v, null);     // a new box: the source's stays untouched
                foreach (FieldInfo f in FieldsOf(t))
                    f.SetValue(box, Copy(f.GetValue(v), null, ctx));
                return box;
            }
            if (ctx.Done.TryGetValue(v, out object done))
                return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                ctx.Done[v] = c;
                if (a.Rank == 1 && !PlainStruct(t.GetElementType()))
                    for (int i = 0; i < a.Length; i++)
                        c.SetValue(Copy(a.GetValue(i), null, ctx), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var c = (IList)Activator.CreateInstance(t, src.Count);
                ctx.Done[v] = c;
                foreach (object e in src)
                    c.Add(Copy(e, null, ctx));
                return c;
            }
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System"))
            {
                object c = s_memberwiseClone.Invoke(v, null);
                ctx.Done[v] = c;
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in FieldsOf(bt))
                        f.SetValue(c, Copy(f.GetValue(v), null, ctx));
                return c;
            }
            return fresh ?? v;
        }

        // A value type whose fields hold no references (Vector3, Color...): copied as is.
        static bool PlainStruct(Type t)
        {
            if (t.IsPrimitive || t.IsEnum)
                return true;
            if (!t.IsValueType)
                return false;
            if (s_plainStruct.TryGetValue(t, out bool plain))
                return plain;
            s_plainStruct[t] = true;    // guards recursion
            plain = true;
            foreach (FieldInfo f in FieldsOf(t))
                plain &= PlainStruct(f.FieldType);
            return s_plainStruct[t] = plain;
        }
    }
}
