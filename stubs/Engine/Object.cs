/*
 * Stand-in for UnityEngine.Object (Unity's null rules, Destroy, Instantiate cloning with serialized fields),
 * ScriptableObject assets, Texture2D/Sprite with PNG/JPEG decoding (System.Drawing) and Resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] string objName = "";
        [NonSerialized] internal bool destroyed;

        public virtual string name { get => objName; set => objName = value; }
        internal virtual bool Alive => !destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || !o.Alive;

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null) && ReferenceEquals(b, null)) return true;
            if (ReferenceEquals(b, null)) return !a.Alive;
            if (ReferenceEquals(a, null)) return !b.Alive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // Only GameObjects and Components wait for the end of the frame in this stub; any
            // other Object, such as a ScriptableObject or a Texture2D, counts as destroyed at
            // once, unlike Unity, which delays every Destroy until after the current Update loop.
            if (obj is GameObject || obj is Component) Scene.DestroyLater(obj);
            else obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject g) Scene.DestroyNow(g);
            else if (obj is Component c) Scene.DestroyNow(c);
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // Clones the whole hierarchy: components, their serialized fields (references inside the clone re-pointed)
        // and persistent listeners; Awake/OnEnable run at once when the clone lands active in the scene.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.go;
            // Any other Object, a ScriptableObject for instance, makes this stub throw, unlike
            // Unity, which clones it too.
            if (src == null) throw new ArgumentException("Instantiate: not a GameObject or Component: " + original);
            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.Tree(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform)) Cloner.CopyFields(c, pair.Value, map);
            copy.name = src.name + "(Clone)";
            copy.isPrefab = true;
            foreach (var g in Scene.Under(copy).Where(g => g.onDemand).ToArray())
                foreach (var c in g.comps.ToArray()) Fields.Fill(c);
            copy.isPrefab = false;
            copy.transform.Link(parent);
            if (copy.InScene && !Scene.loaded) Scene.pending.AddRange(Scene.Under(copy).SelectMany(g => g.comps));
            Scene.Changed(copy, false);
            return (T)map[original];
        }
    }

    static class Cloner
    {
        internal static readonly object Skip = new object();

        internal static GameObject Tree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true) { selfActive = src.selfActive, onDemand = src.onDemand };
            map[src] = go;
            map[src.transform] = go.transform;
            CopyFields(src.transform, go.transform, map);
            foreach (var c in src.comps.Skip(1).Where(c => !c.destroyed))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = go;
                go.comps.Add(n);
                map[c] = n;
            }
            foreach (var ch in src.transform.children)
            {
                var t = Tree(ch.go, map).transform;
                t.parentT = go.transform;
                go.transform.children.Add(t);
            }
            return go;
        }

        // Engine types copy all their state; project types copy what Unity serializes.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = Fields.IsEngine(t);
                    if (f.IsNotSerialized || f.IsInitOnly && !engine || !engine && !Fields.Serialized(f)) continue;
                    object v = Copy(f.GetValue(from), engine, map, depth);
                    if (v != Skip) f.SetValue(to, v);
                }
        }

        static object Copy(object v, bool engine, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Events.UnityEventBase e: return e.CloneFor(map);
                case Delegate _: return engine ? v : Skip;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), engine, map, depth + 1), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) list.Add(Copy(x, engine, map, depth + 1));
                    return list;
            }
            Type t = v.GetType();
            if (t.IsValueType) return v;
            if (t.IsSerializable && depth < 8 && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var n = Activator.CreateInstance(t);
                CopyFields(v, n, map, depth + 1);
                return n;
            }
            return engine ? v : Skip;
        }
    }

    public class ScriptableObject : Object
    {
        static readonly Dictionary<Type, ScriptableObject> assets = new Dictionary<Type, ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)Create(typeof(T));

        // The one shared asset of T, made on first use with its field initialisers.
        public static T Asset<T>() where T : ScriptableObject => (T)Asset(typeof(T));

        internal static ScriptableObject Asset(Type t)
        {
            lock (assets)
            {
                if (assets.TryGetValue(t, out var a)) return a;
                assets[t] = a = (ScriptableObject)Activator.CreateInstance(t, true);
                a.name = t.Name;
                return Init(a);
            }
        }

        static ScriptableObject Create(Type t) => Init((ScriptableObject)Activator.CreateInstance(t, true));

        static ScriptableObject Init(ScriptableObject so)
        {
            Fields.Fill(so);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        internal static void ResetStatics()
        {
            lock (assets) assets.Clear();
        }
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public Vector2 texelSize => new Vector2(1f / width, 1f / height);
    }

    public class Texture2D : Texture
    {
        internal int w, h;
        internal byte[] bgra; // top row first, 4 bytes a pixel

        public Texture2D(int width, int height)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            bgra = new byte[w * h * 4];
        }

        public override int width => w;
        public override int height => h;

        internal static Texture2D Blank(string name)
        {
            var t = new Texture2D(64, 64) { name = name };
            for (int i = 0; i < t.bgra.Length; i++) t.bgra[i] = 0xD0;
            return t;
        }

        internal void SavePng(string file)
        {
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++) Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
                bmp.UnlockBits(data);
                bmp.Save(file, ImageFormat.Png);
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPEG into the texture and resizes it; false (texture unchanged) when the bytes are no image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var bmp = new Bitmap(ms))
                {
                    int w = bmp.Width, h = bmp.Height;
                    var px = new byte[w * h * 4];
                    var bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    for (int y = 0; y < h; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, px, y * w * 4, w * 4);
                    bmp.UnlockBits(bd);
                    tex.w = w;
                    tex.h = h;
                    tex.bgra = px;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        internal static Sprite Blank(string name) => new Sprite { name = name, texture = Texture2D.Blank(name) };
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // There are no resource files here: art comes back as a blank placeholder named after the path.
        public static T Load<T>(string path) where T : Object
        {
            lock (loaded)
            {
                if (!loaded.TryGetValue(path + ":" + typeof(T), out var o))
                    loaded[path + ":" + typeof(T)] = o = Fields.Blank(typeof(T), path);
                return o as T;
            }
        }
    }
}
