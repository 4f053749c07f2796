/*
 * Stand-in for Unity's GameObject, Component, Transform and RectTransform: the object tree, activation with
 * Awake/OnEnable/OnDisable, component queries and the scene on demand (Find creates what the scene would hold).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool selfActive = true, isPrefab, onDemand;
        internal readonly HashSet<Type> autoAdded = new HashSet<Type>();
        internal readonly HashSet<string> madePaths = new HashSet<string>();
        static readonly HashSet<string> madeRootPaths = new HashSet<string>();
        static GameObject orphans;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false)
        {
            Scene.roots.Add(this);
            onDemand = !Scene.loaded;
        }

        internal GameObject(string name, bool detached)
        {
            this.name = name;
            // Every object gets a RectTransform as comps[0], which transform casts. In Unity, a
            // GameObject made with new gets a plain Transform.
            comps.Add(new RectTransform { go = this });
        }

        // A prefab asset: outside the scene, runs no messages, fills itself on demand.
        public static GameObject CreatePrefab(string name) => new GameObject(name, true) { isPrefab = true, onDemand = true };

        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (transform.parentT == null || transform.parentT.go.activeInHierarchy);
        internal GameObject Root => transform.parentT == null ? this : transform.parentT.go.Root;
        internal bool InScene => !destroyed && !Root.isPrefab;
        internal bool Live => InScene && Scene.loaded && activeInHierarchy;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = Live;
            selfActive = value;
            Scene.Changed(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (!isPrefab && !Scene.loaded && InScene) Scene.pending.Add(c);
            else
            {
                if (onDemand) Fields.Fill(c);
                if (Live) Scene.Wake(c);
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)Get(typeof(T), true);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)InChildren(typeof(T), includeInactive, true);
        public T GetComponentInParent<T>() => (T)(object)InParent(typeof(T), true);

        internal Component Get(Type t, bool make)
        {
            foreach (var c in comps)
                if (t.IsInstanceOfType(c) && !c.destroyed) return c;
            // Unity's GetComponent gives null for a missing component. Here Make may add one to
            // on-demand objects.
            return make ? Make(t) : null;
        }

        // On-demand objects gain a missing component the first time the code asks for it.
        Component Make(Type t)
        {
            if (!onDemand || destroyed || autoAdded.Contains(t) || !typeof(Component).IsAssignableFrom(t)) return null;
            Type concrete = Fields.Concrete(t);
            if (concrete == null) return null;
            autoAdded.Add(t);
            return AddComponent(concrete);
        }

        internal Component InChildren(Type t, bool inactive, bool make)
        {
            return Search(this, t, inactive) ?? (make ? Make(t) : null);

            static Component Search(GameObject g, Type t, bool inactive)
            {
                if (!inactive && !g.activeInHierarchy) return null;
                var c = g.Get(t, false);
                if (c != null) return c;
                foreach (var ch in g.transform.children)
                    if ((c = Search(ch.go, t, inactive)) != null) return c;
                return null;
            }
        }

        internal Component InParent(Type t, bool make)
        {
            for (var g = this; g != null; g = g.transform.parentT?.go)
            {
                var c = g.Get(t, false);
                if (c != null) return c;
            }
            return make && Fields.IsEngine(t) ? Root.Make(t) : null;
        }

        // Unity's path rules: the last names must match the chain of parents; only active objects are found.
        // The first time nothing matches at all, the object (and missing parents) is made: the scene on demand.
        public static GameObject Find(string path)
        {
            string[] segs = path.Split('/');
            bool rooted = path.StartsWith("/");
            if (rooted) segs = segs.Skip(1).ToArray();
            var found = Scene.All().FirstOrDefault(g => g.activeInHierarchy && Matches(g, segs, rooted));
            // Unity's Find gives null on any miss. Here null comes only when an inactive object
            // matches or this path was made before; otherwise the objects are created.
            if (found != null || madeRootPaths.Contains(path) || Scene.All().Any(g => Matches(g, segs, rooted))) return found;
            madeRootPaths.Add(path);
            for (int k = segs.Length - 1; k > 0; k--)
            {
                var prefix = segs.Take(k).ToArray();
                var parents = Scene.All().Where(g => Matches(g, prefix, rooted)).ToList();
                var parent = parents.FirstOrDefault(g => g.activeInHierarchy) ?? parents.FirstOrDefault();
                if (parent == null) continue;
                var made = parent.transform.Make(segs.Skip(k)).go;
                return made.activeInHierarchy ? made : null;
            }
            return Orphans.transform.Make(segs).go;
        }

        // Made objects that match no parent go under one on-demand root canvas, as UI objects live in a canvas.
        static GameObject Orphans
        {
            get
            {
                if (orphans == null)
                {
                    orphans = new GameObject("Canvas", true) { onDemand = true };
                    orphans.transform.Link(null);
                    orphans.AddComponent<Canvas>();
                }
                return orphans;
            }
        }

        internal static bool Matches(GameObject g, string[] segs, bool rooted, Func<GameObject, string, bool> eq = null)
        {
            eq = eq ?? ((o, s) => o.name == s);
            Transform t = g.transform;
            for (int i = segs.Length - 1; i >= 0; i--, t = t.parentT)
                if (t == null || !eq(t.go, segs[i])) return false;
            return !rooted || t == null;
        }

        internal static void ResetStatics()
        {
            madeRootPaths.Clear();
            orphans = null;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set => go.name = value; }
        internal override bool Alive => base.Alive && go != null && !go.destroyed;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        // Calls the named method (any visibility) on every MonoBehaviour of this GameObject.
        public void SendMessage(string methodName)
        {
            bool any = false;
            foreach (var c in go.comps.OfType<MonoBehaviour>().ToArray())
                any |= Messages.Send(c, methodName);
            if (!any) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        internal virtual string Describe() => null;
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), pivotV = new Vector2(0.5f, 0.5f);
        internal Vector2 anchored, size = new Vector2(Screen.width, Screen.height);
        internal float z;
        internal bool sized;
        internal Vector3 euler;

        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            bool was = go.Live;
            Link(p);
            // The world position is kept only once size or anchors were set explicitly. Unity
            // always keeps it when worldPositionStays is true.
            if (sized && worldPositionStays) position = world;
            Scene.Changed(go, was);
        }

        internal void Link(Transform p)
        {
            if (parentT != null) parentT.children.Remove(this);
            else Scene.roots.Remove(go);
            parentT = p;
            if (p != null) p.children.Add(this);
            else if (!go.isPrefab) Scene.roots.Add(go);
            if (!sized && p != null) { size = p.RectOf.size; anchored = Vector2.zero; }
        }

        public void SetAsLastSibling()
        {
            var list = parentT?.children;
            // Unity also reorders a root among the scene's roots. Here a root is left where it is.
            if (list == null) return;
            list.Remove(this);
            list.Add(this);
        }

        // Relative path among children, inactive ones included; on-demand objects make what is missing.
        public Transform Find(string path)
        {
            string[] segs = path.Split('/');
            Transform t = this;
            foreach (var s in segs)
                if ((t = t?.children.FirstOrDefault(c => c.go.name == s)) == null) break;
            // Unity's Transform.Find gives null for a missing child. Here a parent that is on
            // demand makes the path the first time it is asked for.
            if (t != null || !go.onDemand || go.madePaths.Contains(path)) return t;
            go.madePaths.Add(path);
            return Make(segs);
        }

        internal Transform Make(IEnumerable<string> segs)
        {
            Transform t = this;
            foreach (var s in segs)
            {
                var next = t.children.FirstOrDefault(c => c.go.name == s);
                if (next == null)
                {
                    var g = new GameObject(s, true) { onDemand = true };
                    next = g.transform;
                    next.SetParent(t, false);
                }
                t = next;
            }
            return t;
        }

        internal Rect RectOf
        {
            get
            {
                Vector2 s = ParentRect.size;
                var sz = new Vector2(s.x * (aMax.x - aMin.x) + size.x, s.y * (aMax.y - aMin.y) + size.y);
                return new Rect(-pivotV.x * sz.x, -pivotV.y * sz.y, sz.x, sz.y);
            }
        }

        Rect ParentRect => parentT != null ? parentT.RectOf : new Rect(0, 0, Screen.width, Screen.height);
        Vector3 ParentWorld => parentT != null ? parentT.position : Vector3.zero;

        Vector2 AnchorRef
        {
            get
            {
                Rect p = ParentRect;
                float ax = aMin.x + (aMax.x - aMin.x) * pivotV.x, ay = aMin.y + (aMax.y - aMin.y) * pivotV.y;
                return new Vector2(p.x + p.width * ax, p.y + p.height * ay);
            }
        }

        public Vector3 localPosition
        {
            get { Vector2 a = AnchorRef + anchored; return new Vector3(a.x, a.y, z); }
            set { anchored = (Vector2)value - AnchorRef; z = value.z; }
        }

        public Vector3 position
        {
            // World position is the parent's world position plus localPosition, so parent rotation
            // and scale are ignored. Unity applies both.
            get => ParentWorld + localPosition;
            set => localPosition = value - ParentWorld;
        }

        public Vector3 localEulerAngles { get => euler; set => euler = value; }
        /// <summary>
        /// Angles are added axis by axis. Unity composes the rotations as quaternions.
        /// </summary>
        public Vector3 eulerAngles { get => euler + (parentT?.eulerAngles ?? Vector3.zero); set => euler = value - (parentT?.eulerAngles ?? Vector3.zero); }
    }

    public sealed class RectTransform : Transform
    {
        public Rect rect => RectOf;
        public Vector2 sizeDelta { get => size; set { size = value; sized = true; } }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 pivot { get => pivotV; set => pivotV = value; }
        public Vector2 anchorMin { get => aMin; set { aMin = value; sized = true; } }
        public Vector2 anchorMax { get => aMax; set { aMax = value; sized = true; } }

        public Vector2 offsetMin
        {
            get => anchored - new Vector2(size.x * pivotV.x, size.y * pivotV.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta = size - d;
                anchored += new Vector2(d.x * (1 - pivotV.x), d.y * (1 - pivotV.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchored + new Vector2(size.x * (1 - pivotV.x), size.y * (1 - pivotV.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta = size + d;
                anchored += new Vector2(d.x * pivotV.x, d.y * pivotV.y);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            // The corners ignore rotation and scale too, so they always form an axis-aligned box.
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.x, r.y);
            corners[1] = p + new Vector3(r.x, r.y + r.height);
            corners[2] = p + new Vector3(r.x + r.width, r.y + r.height);
            corners[3] = p + new Vector3(r.x + r.width, r.y);
        }

        internal bool Contains(Vector2 screen)
        {
            var c = new Vector3[4];
            GetWorldCorners(c);
            return screen.x >= c[0].x && screen.x <= c[2].x && screen.y >= c[0].y && screen.y <= c[2].y;
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect != null && rect.Contains(screenPoint);
        /// <summary>
        /// The camera is ignored. In Unity it matters for canvases that are not screen-space
        /// overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint);
    }

    /// <summary>
    /// Camera has no members in this stub.
    /// </summary>
    public class Camera : Behaviour { }
}
