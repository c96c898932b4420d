// Stand-in for Unity's player loop: the scene's game objects, Awake/OnEnable/Start/Update/
// OnDisable/OnDestroy by method name, Invoke, graphics rebuilt at the end of a frame, Destroy at the
// end of a frame, and Instantiate cloning a game object with its children and component fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class Engine
    {
        internal const float FrameSeconds = 0.05f;
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<(Object obj, float time)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly List<Invocation> s_invokes = new List<Invocation>();
        private static readonly HashSet<Graphic> s_dirtyGraphics = new HashSet<Graphic>();
        private static readonly Dictionary<(Type, string), MethodInfo?> s_methods = new Dictionary<(Type, string), MethodInfo?>();
        private static GameObject? s_prefabRoot;

        private sealed class Invocation
        {
            public MonoBehaviour Target = null!;
            public string Method = "";
            public float Due;
            public float Repeat;
        }

        /// <summary>An inactive holder: prefabs placed under it are templates that never wake.</summary>
        internal static GameObject PrefabRoot
        {
            get
            {
                if (s_prefabRoot == null)
                {
                    s_prefabRoot = new GameObject("Prefabs");
                    s_prefabRoot.SetActive(false);
                    s_prefabRoot.m_keep = true;
                }
                return s_prefabRoot;
            }
        }

        internal static void Call(Object target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo? info))
            {
                info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = info;
            }
            if (info == null) return;
            try
            {
                info.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine($"[Exception] {type.Name}.{method}: {e.InnerException}");
            }
        }

        internal static Component Attach(GameObject go, Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (!go.m_components.Exists(c => required.m_Type0.IsInstanceOfType(c))) go.AddComponent(required.m_Type0);
            }
            var c = (Component)Activator.CreateInstance(type, true)!;
            c.m_gameObject = go;
            go.m_components.Add(c);
            return c;
        }

        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || b.m_destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Call(b, "Awake");
            }
            if (!b.m_destroyed && b.m_enabled && !b.m_onEnabled && b.gameObject.activeInHierarchy)
            {
                b.m_onEnabled = true;
                if (b is Graphic g) g.SetVerticesDirty();
                Call(b, "OnEnable");
            }
        }

        /// <summary>The twin of Wake: a behaviour that had OnEnable gets OnDisable.</summary>
        internal static void Disable(Behaviour b)
        {
            if (!b.m_onEnabled) return;
            b.m_onEnabled = false;
            Call(b, "OnDisable");
        }

        /// <summary>Brings every component below this object in line with its active state.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go.m_destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is not Behaviour b || b.m_destroyed) continue;
                if (active) Wake(b);
                else Disable(b);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                Refresh(child.gameObject);
            }
        }

        internal static void MarkDirty(Graphic g) => s_dirtyGraphics.Add(g);

        /// <summary>One frame of 0.05 s: Start and Update, due invokes, graphics, destruction.</summary>
        internal static void Frame()
        {
            Time.s_frames++;
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is not MonoBehaviour mb || mb.m_destroyed || !mb.m_onEnabled) continue;
                    // Each behaviour's Start runs right before its own Update, so one component's
                    // Update can come before another's first Start in the same frame; Unity runs
                    // every pending Start before any Update of that frame.
                    if (!mb.m_started)
                    {
                        mb.m_started = true;
                        Call(mb, "Start");
                    }
                    if (!mb.m_destroyed && mb.m_onEnabled) Call(mb, "Update");
                }
            }
            RunInvokes();
            foreach (Graphic g in new List<Graphic>(s_dirtyGraphics))
            {
                if (g.m_destroyed) s_dirtyGraphics.Remove(g);
                else if (g.m_onEnabled)
                {
                    s_dirtyGraphics.Remove(g);
                    g.Rebuild();
                }
            }
            foreach ((Object obj, float time) in s_pendingDestroy.ToArray())
            {
                if (time > Time.time) continue;
                s_pendingDestroy.Remove((obj, time));
                DestroyNow(obj);
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            s_invokes.Add(new Invocation { Target = target, Method = method, Due = Time.time + delay, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour target) => s_invokes.RemoveAll(i => ReferenceEquals(i.Target, target));

        private static void RunInvokes()
        {
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(inv)) continue;
                if (inv.Target.m_destroyed)
                {
                    s_invokes.Remove(inv);
                    continue;
                }
                if (Time.time < inv.Due - 0.001f || !inv.Target.gameObject.activeInHierarchy) continue;
                if (inv.Repeat > 0f) inv.Due += inv.Repeat;
                else s_invokes.Remove(inv);
                Call(inv.Target, inv.Method);
            }
        }

        internal static void DestroyLater(Object obj, float delay) => s_pendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                if (go.m_destroying) return;
                go.m_destroying = true;
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                Component[] components = go.m_components.ToArray();
                foreach (Component c in components)
                {
                    if (c is Behaviour b) Disable(b);
                }
                foreach (Component c in components)
                {
                    if (c is Behaviour b && b.m_awoken) Call(b, "OnDestroy");
                    c.m_destroyed = true;
                    if (c is MonoBehaviour mb) CancelInvokes(mb);
                }
                go.transform.m_parent?.m_children.Remove(go.transform);
                s_objects.Remove(go);
                go.m_destroyed = true;
            }
            else if (obj is Component component)
            {
                if (component is Behaviour b)
                {
                    Disable(b);
                    if (b.m_awoken) Call(b, "OnDestroy");
                }
                if (component is MonoBehaviour mb) CancelInvokes(mb);
                component.gameObject.m_components.Remove(component);
                component.m_destroyed = true;
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        /// <summary>Destroys every root object; kept ones (DontDestroyOnLoad) survive unless all is set.</summary>
        internal static void DestroyScene(bool all)
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.m_destroyed && go.transform.m_parent is null && (all || !go.m_keep)) DestroyNow(go);
            }
            if (all)
            {
                s_pendingDestroy.Clear();
                s_invokes.Clear();
                s_dirtyGraphics.Clear();
            }
        }

        /// <summary>Copies the object with its children and component fields, then wakes it where it lands.</summary>
        internal static GameObject Clone(GameObject original, Transform? parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyHierarchy(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            copy.name = original.name + "(Clone)";
            copy.transform.SetParentQuiet(parent);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            Refresh(copy);
            // Unity neither prints nor removes clones; here any root clone with an AudioSource or
            // ParticleSystem below it is announced with its x and z, has its particles played, and
            // is destroyed 2 s later.
            if (parent is null && copy.activeInHierarchy)
            {
                Vector3 p = copy.transform.position;
                string what = copy.GetComponentInChildren<AudioSource>() != null ? "Sound" : copy.GetComponentInChildren<ParticleSystem>() != null ? "Effect" : "";
                if (what != "")
                {
                    System.Console.WriteLine($"[{what}] {original.name} at ({p.x:F1}, {p.z:F1})");
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>()) ps.Play();
                    DestroyLater(copy, 2f);
                }
            }
            return copy;
        }

        private static GameObject CopyHierarchy(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_activeSelf = original.m_activeSelf;
            copy.layer = original.layer;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component c in original.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true)!;
                added.m_gameObject = copy;
                copy.m_components.Add(added);
                map[c] = added;
            }
            foreach (Transform child in original.transform.m_children)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.SetParentQuiet(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type? t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field is copied, private ones included, unless it is
                    // NonSerialized or a delegate; Unity's Instantiate copies only serialized
                    // fields (public or marked SerializeField). Objects that are neither Unity
                    // objects, arrays nor generic lists, such as dictionaries or plain class
                    // instances, end up shared between original and copy here, where Unity
                    // deep-copies serializable classes and does not carry the others over.
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object? CopyValue(object? value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object? mapped) ? mapped : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType())!;
                foreach (object? item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            return value;
        }
    }
}
