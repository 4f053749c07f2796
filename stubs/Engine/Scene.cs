/*
 * Stand-in for Unity's scene runtime (no Unity API of its own): the scene roots, the lifecycle messages in
 * Unity's order, deferred Destroy, message dispatch by reflection and the filling of empty serialized fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    static class Scene
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Component> pending = new List<Component>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> doomed = new List<Object>();
        internal static bool loaded;

        internal static IEnumerable<GameObject> All() => roots.ToArray().SelectMany(Under);

        internal static IEnumerable<GameObject> Under(GameObject g)
        {
            yield return g;
            foreach (var c in g.transform.children.ToArray())
                foreach (var x in Under(c.go)) yield return x;
        }

        // The start's components get Awake/OnEnable in the order they were added, after their fields are filled.
        internal static void Load()
        {
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].go.onDemand && !pending[i].destroyed) Fields.Fill(pending[i]);
            loaded = true;
            var first = pending.ToArray();
            pending.Clear();
            foreach (var c in first)
                if (c.go.Live) Wake(c);
            Focus(true);
        }

        // The window gains or loses focus.
        internal static void Focus(bool on)
        {
            foreach (var m in behaviours.ToArray())
                if (!m.destroyed) Messages.Send(m, "OnApplicationFocus", on);
        }

        internal static void Changed(GameObject g, bool was)
        {
            bool now = g.Live;
            if (now && !was) Activate(g);
            else if (was && !now) Deactivate(g);
        }

        static void Activate(GameObject g)
        {
            foreach (var c in g.comps.ToArray())
            {
                if (!g.Live) return;
                Wake(c);
            }
            foreach (var ch in g.transform.children.ToArray())
                if (ch.go.selfActive && g.Live) Activate(ch.go);
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || c.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour m) behaviours.Add(m);
                Messages.Send(b, "Awake");
            }
            if (b.enabledSelf && !b.enableCalled && !b.destroyed && b.go.Live)
            {
                b.enableCalled = true;
                Messages.Send(b, "OnEnable");
            }
        }

        static void Deactivate(GameObject g)
        {
            foreach (var x in Under(g).ToArray())
                foreach (var c in x.comps.ToArray()) Disable(c);
        }

        internal static void Disable(Component c)
        {
            if (c is MonoBehaviour m) Routines.StopAll(m);
            if (c is Behaviour b && b.enableCalled)
            {
                b.enableCalled = false;
                Messages.Send(b, "OnDisable");
            }
        }

        internal static void DestroyLater(Object o)
        {
            var g = o as GameObject ?? ((Component)o).go;
            // Before the scene has loaded, or for an object outside it, Destroy takes effect at
            // once here. Unity always puts the actual destruction off until after the current
            // frame's Update loop.
            if (!loaded || !g.InScene) DestroyImmediateAny(o);
            else if (!doomed.Contains(o)) doomed.Add(o);
        }

        static void DestroyImmediateAny(Object o)
        {
            if (o is GameObject g) DestroyNow(g);
            else DestroyNow((Component)o);
        }

        internal static void DestroyNow(GameObject g)
        {
            if (g.destroyed) return;
            var all = Under(g).ToList();
            foreach (var x in all)
                foreach (var c in x.comps.ToArray()) Disable(c);
            foreach (var x in all)
                foreach (var c in x.comps.ToArray())
                    if (c is Behaviour b && b.awoken && !c.destroyed) Messages.Send(c, "OnDestroy");
            if (g.transform.parentT != null) g.transform.parentT.children.Remove(g.transform);
            else roots.Remove(g);
            foreach (var x in all)
            {
                x.destroyed = true;
                foreach (var c in x.comps) c.destroyed = true;
            }
        }

        internal static void DestroyNow(Component c)
        {
            // A Transform is silently skipped here. Unity refuses to destroy a Transform and logs
            // an error, so the only way to remove one is to destroy its GameObject.
            if (c.destroyed || c is Transform) return;
            Disable(c);
            if (c is Behaviour b && b.awoken) Messages.Send(c, "OnDestroy");
            c.destroyed = true;
            c.go.comps.Remove(c);
        }

        internal static void Starts()
        {
            for (int i = 0; i < behaviours.Count; i++)
            {
                var m = behaviours[i];
                if (!m.started && !m.destroyed && m.enableCalled)
                {
                    m.started = true;
                    Messages.Send(m, "Start");
                }
            }
        }

        internal static void Updates()
        {
            behaviours.RemoveAll(m => m.destroyed);
            foreach (var m in behaviours.ToArray())
                if (m.started && !m.destroyed && m.enableCalled) Messages.Send(m, "Update");
        }

        internal static void EndOfFrameDestroys()
        {
            while (doomed.Count > 0)
            {
                var list = doomed.ToArray();
                doomed.Clear();
                foreach (var o in list) DestroyImmediateAny(o);
            }
        }

        // Quit: OnApplicationQuit everywhere, Application.quitting, then every object is destroyed.
        internal static void Shutdown()
        {
            foreach (var m in behaviours.ToArray())
                if (!m.destroyed) Messages.Send(m, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var g in roots.ToArray()) DestroyNow(g);
        }

        internal static void ResetStatics()
        {
            roots.Clear();
            pending.Clear();
            behaviours.Clear();
            doomed.Clear();
            loaded = false;
        }
    }

    static class Messages
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string, bool), MethodInfo> cache = new Dictionary<(Type, string, bool), MethodInfo>();

        // The most derived method of that name (private, inherited or hiding ones too), as Unity finds messages.
        internal static MethodInfo Find(Type type, string name, bool boolArg = false)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name, boolArg), out var m)) return m;
                var args = boolArg ? new[] { typeof(bool) } : Type.EmptyTypes;
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, All, null, args, null);
                return cache[(type, name, boolArg)] = m;
            }
        }

        internal static bool Send(object target, string name, bool? arg = null)
        {
            var m = Find(target.GetType(), name, arg.HasValue);
            if (m == null) return false;
            try
            {
                m.Invoke(target, arg.HasValue ? new object[] { arg.Value } : null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return true;
        }
    }

    // Serialized fields that the scene would have filled: references, assets, lists and serializable classes.
    static class Fields
    {
        static readonly Assembly engine = typeof(Object).Assembly;

        internal static bool IsEngine(Type t) => t.Assembly == engine;

        internal static bool Serialized(FieldInfo f) => !f.IsNotSerialized && !f.IsStatic && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        internal static Type Concrete(Type t)
        {
            if (!t.IsAbstract && !t.IsInterface) return t;
            if (t == typeof(TMP_Text)) return typeof(TextMeshProUGUI);
            if (t == typeof(Graphic) || t == typeof(MaskableGraphic)) return typeof(Image);
            if (t == typeof(Selectable)) return typeof(Button);
            return null;
        }

        internal static Object Blank(Type t, string name)
        {
            if (t == typeof(Sprite)) return Sprite.Blank(name);
            if (t == typeof(Texture) || t == typeof(Texture2D)) return Texture2D.Blank(name);
            if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract) return ScriptableObject.Asset(t);
            return null;
        }

        internal static void Fill(Object owner)
        {
            var comp = owner as Component;
            for (Type t = owner.GetType(); t != null && !IsEngine(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f) || f.IsInitOnly) continue;
                    Type ft = f.FieldType;
                    object v = f.GetValue(owner);
                    if (typeof(Object).IsAssignableFrom(ft))
                    {
                        // An empty object reference gets an object made for it. Unity leaves an
                        // unassigned reference null, so code that works against this stub can
                        // still meet a missing reference in Unity.
                        if ((v as Object) == null && Make(ft, f.Name, comp) is Object n) f.SetValue(owner, n);
                    }
                    else if (v == null && ft.IsArray) f.SetValue(owner, Array.CreateInstance(ft.GetElementType(), 0));
                    else if (v is Object[] arr)
                    {
                        for (int i = 0; i < arr.Length; i++)
                            if (arr[i] == null) arr.SetValue(Make(ft.GetElementType(), $"{f.Name}[{i}]", comp), i);
                    }
                    else if (v == null && ft.IsClass && !ft.IsAbstract && ft.IsSerializable && ft.GetConstructor(Type.EmptyTypes) != null &&
                             (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) || ft.Assembly != typeof(object).Assembly))
                        f.SetValue(owner, Activator.CreateInstance(ft));
                }
        }

        // Component fields: the scene's existing project component, else a child named after the field holding one.
        static Object Make(Type ft, string name, Component owner)
        {
            if (!typeof(Component).IsAssignableFrom(ft) && ft != typeof(GameObject)) return Blank(ft, name);
            if (owner == null) return null;
            if (ft == typeof(GameObject))
                return name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0 ? GameObject.CreatePrefab(name) : Child(owner, name).go;
            if (typeof(Transform).IsAssignableFrom(ft)) return Child(owner, name);
            if (!IsEngine(ft))
            {
                var scope = owner.go.InScene ? Scene.All() : Scene.Under(owner.go.Root);
                var found = scope.Select(g => g.Get(ft, false)).FirstOrDefault(c => c != null);
                if (found != null) return found;
            }
            Type ct = Concrete(ft);
            if (ct == null) return null;
            var child = Child(owner, name).go;
            return child.Get(ct, false) ?? child.AddComponent(ct);
        }

        static Transform Child(Component owner, string name) => owner.transform.Make(new[] { name });
    }
}
