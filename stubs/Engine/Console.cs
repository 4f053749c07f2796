/*
 * Stand-in for the screen, mouse and keyboard (no Unity API of its own): the console commands tree, click, type,
 * choose, slide, key, mouse, shot, focus, wait and quit, and the pointer events that Unity's event system would raise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    static class Host
    {
        internal static float waitUntil;
        static HashSet<GameObject> hovered = new HashSet<GameObject>();
        static GameObject pressed;

        internal static void ResetStatics()
        {
            waitUntil = 0;
            hovered = new HashSet<GameObject>();
            pressed = null;
        }

        internal static void Command(string line, bool blocking)
        {
            var args = Tokens(line, out var rests);
            if (args.Count == 0) return;
            try
            {
                Run(args, rests, blocking);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static void Run(List<string> a, List<string> rest, bool blocking)
        {
            string cmd = a[0];
            int n = a.Count;
            GameObject target = null;
            if (new[] { "click", "type", "choose", "slide", "shot" }.Contains(cmd) && n >= 2 && (target = Resolve(a[1])) == null)
            {
                Out.Line($"error: no active object at '{a[1]}'");
                return;
            }
            switch (cmd)
            {
                case "tree" when n <= 2:
                    var sb = new StringBuilder();
                    if (n == 2)
                    {
                        var g = Resolve(a[1]);
                        if (g == null) Out.Line($"error: no active object at '{a[1]}'");
                        else Tree(g, 0, sb);
                    }
                    else foreach (var r in Scene.roots.ToArray()) Tree(r, 0, sb);
                    Out.Line(sb.ToString().TrimEnd('\n'));
                    return;
                case "click" when n == 2 || n == 3 && a[2] == "right":
                    Click(target, n == 3);
                    return;
                case "type" when n >= 3:
                    Type(target, rest[2]);
                    return;
                case "choose" when n == 3 && int.TryParse(a[2], out int index):
                    var d = (TMP_Dropdown)Find(target, typeof(TMP_Dropdown));
                    if (d == null || !d.interactable || index < 0 || index >= d.options.Count) Out.Line($"error: no interactable dropdown with option {index} at '{a[1]}'");
                    else d.value = index;
                    return;
                case "slide" when n == 3 && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v):
                    if (Find(target, typeof(Slider)) is Slider s && s.interactable) s.value = v;
                    else if (Find(target, typeof(Scrollbar)) is Scrollbar sb2 && sb2.interactable) sb2.value = v;
                    else Out.Line($"error: no interactable slider at '{a[1]}'");
                    return;
                case "shot" when n == 3:
                    var tex = (Find(target, typeof(RawImage)) as RawImage)?.texture as Texture2D ?? (Find(target, typeof(Image)) as Image)?.sprite?.texture;
                    if (tex == null) Out.Line($"error: no texture shown at '{a[1]}'");
                    else
                    {
                        tex.SavePng(a[2]);
                        Out.Line($"shot: {a[2]} ({tex.width}x{tex.height})");
                    }
                    return;
                case "key" when (n == 2 || n == 3 && (a[2] == "down" || a[2] == "up")) && Enum.TryParse(a[1], true, out KeyCode k) && !int.TryParse(a[1], out _):
                    if (n == 2 || a[2] == "down") Input.Key(k, true, 0);
                    if (n == 2) Input.Key(k, false, 1);
                    else if (a[2] == "up") Input.Key(k, false, 0);
                    return;
                case "mouse" when n >= 3 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                                  float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                    if (n == 3 || n == 4 && (a[3] == "down" || a[3] == "up")) Mouse(x, y, n == 4 ? a[3] : null);
                    else if (n == 5 && a[3] == "wheel" && float.TryParse(a[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                    {
                        Mouse(x, y, null);
                        Input.Scroll(w);
                    }
                    else break;
                    return;
                case "focus" when n == 2 && (a[1] == "on" || a[1] == "off"):
                    Scene.Focus(a[1] == "on");
                    return;
                case "wait" when n == 2 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float secs):
                    waitUntil = Time.realtimeSinceStartup + secs;
                    while (blocking && Time.realtimeSinceStartup < waitUntil && !Application.Done)
                    {
                        Application.Frame();
                        System.Threading.Thread.Sleep(1000 / Application.FrameRate);
                    }
                    return;
                case "quit" when n == 1:
                    Application.Quit();
                    return;
            }
            Out.Line($"error: unknown command or bad arguments: {string.Join(" ", a)} " +
                     "(tree [path] | click <path> [right] | type <path> <text> | choose <path> <i> | slide <path> <v> | " +
                     "key <KeyCode> [down|up] | mouse <x> <y> [down|up|wheel <d>] | shot <path> <file.png> | focus on|off | wait <s> | quit)");
        }

        // Words split on spaces; "double quotes" keep spaces. rests[i] is the raw text from word i to the end.
        static List<string> Tokens(string line, out List<string> rests)
        {
            var words = new List<string>();
            rests = new List<string>();
            int i = 0;
            while (true)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) return words;
                string rest = line.Substring(i).TrimEnd();
                rests.Add(rest.Length > 1 && rest[0] == '"' && rest.EndsWith("\"") ? rest.Substring(1, rest.Length - 2) : rest);
                var w = new StringBuilder();
                bool quoted = false;
                for (; i < line.Length && (quoted || !char.IsWhiteSpace(line[i])); i++)
                    if (line[i] == '"') quoted = !quoted;
                    else w.Append(line[i]);
                words.Add(w.ToString());
            }
        }

        // Console paths: names joined by '/', a leading '/' for a root, `Name#2` for the second same-named active sibling
        // (as `tree` lists them: pooled, hidden rows do not count).
        static GameObject Resolve(string path)
        {
            bool rooted = path.StartsWith("/");
            var segs = path.Trim('/').Split('/');
            return Scene.All().FirstOrDefault(g => g.activeInHierarchy && GameObject.Matches(g, segs, rooted, (o, s) => Seg(o) == s || s == o.name + "#1" && Seg(o) == o.name));
        }

        static string Seg(GameObject o)
        {
            var sibs = o.transform.parentT?.children.Select(t => t.go) ?? Scene.roots;
            int k = 1;
            foreach (var s in sibs)
            {
                if (s == o) break;
                if (s.name == o.name && s.activeSelf) k++;
            }
            return k == 1 ? o.name : o.name + "#" + k;
        }

        static void Tree(GameObject g, int depth, StringBuilder sb)
        {
            if (!g.activeInHierarchy) return;
            sb.Append(' ', depth * 2).Append(Seg(g));
            foreach (var c in g.comps)
            {
                string d = c.Describe() ?? (Fields.IsEngine(c.GetType()) ? null : "{" + c.GetType().Name + (c is Behaviour b && !b.enabled ? " disabled" : "") + "}");
                if (d != null) sb.Append("  ").Append(d);
            }
            sb.Append('\n');
            foreach (var ch in g.transform.children.ToArray()) Tree(ch.go, depth + 1, sb);
        }

        static Component Find(GameObject g, Type t) => g.Get(t, false) ?? g.InChildren(t, false, false);

        static PointerEventData Data => new PointerEventData { button = PointerEventData.InputButton.Left, position = Input.mousePosition };

        // A left click, or with right the right button (pointer events and Mouse1; buttons and toggles ignore it).
        static void Click(GameObject g, bool right)
        {
            var rt = (RectTransform)g.transform;
            Rect r = rt.rect;
            // The pointer goes to the centre of the rect and the events go straight to g. Unity's
            // event system would raycast there instead, so an object drawn on top of g does not
            // take the click here.
            Input.mousePosition = rt.position + new Vector3(r.x + r.width / 2, r.y + r.height / 2);
            var chain = new List<GameObject>();
            for (var x = g; x != null; x = x.transform.parentT?.go) chain.Insert(0, x);
            Hover(chain);
            if (g.Get(typeof(Selectable), false) is Selectable s && !s.interactable) Out.Line($"click: '{Seg(g)}' is not interactable");
            var data = Data;
            if (right) data.button = PointerEventData.InputButton.Right;
            Bubble<IPointerDownHandler>(g, h => h.OnPointerDown(data));
            Bubble<IPointerUpHandler>(g, h => h.OnPointerUp(data));
            Bubble<IPointerClickHandler>(g, h => h.OnPointerClick(data));
            Input.Key(right ? KeyCode.Mouse1 : KeyCode.Mouse0, true, 0);
            Input.Key(right ? KeyCode.Mouse1 : KeyCode.Mouse0, false, 1);
        }

        static void Type(GameObject g, string text)
        {
            var f = (TMP_InputField)Find(g, typeof(TMP_InputField));
            if (f == null || !f.interactable || f.readOnly)
            {
                Out.Line($"error: no editable input field at '{Seg(g)}'");
                return;
            }
            f.Select();
            // Unlike typing into a real TMP_InputField, the whole text is set at once and then
            // both onEndEdit and onSubmit fire.
            f.text = text;
            f.onEndEdit.Invoke(f.text);
            f.onSubmit.Invoke(f.text);
        }

        static void Mouse(float x, float y, string button)
        {
            Input.mousePosition = new Vector3(x, y);
            // Unity's event system raycasts only against graphics with raycastTarget on. Here any
            // active object whose rect holds the point counts, and the last one in Scene.All is
            // taken as the one on top.
            var under = Scene.All().Where(g => g.activeInHierarchy && ((RectTransform)g.transform).Contains(Input.mousePosition)).ToList();
            Hover(under);
            var top = under.LastOrDefault();
            if (button == "down")
            {
                pressed = top;
                if (top != null) Bubble<IPointerDownHandler>(top, h => h.OnPointerDown(Data));
                Input.Key(KeyCode.Mouse0, true, 0);
            }
            else if (button == "up")
            {
                if (pressed != null && !pressed.destroyed) Bubble<IPointerUpHandler>(pressed, h => h.OnPointerUp(Data));
                if (top != null && top == pressed) Bubble<IPointerClickHandler>(top, h => h.OnPointerClick(Data));
                pressed = null;
                Input.Key(KeyCode.Mouse0, false, 0);
            }
        }

        static void Hover(List<GameObject> now)
        {
            var set = new HashSet<GameObject>(now);
            foreach (var old in hovered.Where(o => !set.Contains(o) && !o.destroyed).ToArray())
                Send<IPointerExitHandler>(old, h => h.OnPointerExit(Data));
            foreach (var g in now.Where(o => !hovered.Contains(o)).ToArray())
                Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(Data));
            hovered = set;
        }

        static bool Send<T>(GameObject g, Action<T> act)
        {
            var hs = g.comps.OfType<T>().Where(c => !(c is Behaviour b) || b.isActiveAndEnabled).ToArray();
            foreach (var h in hs)
            {
                try
                {
                    act(h);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return hs.Length > 0;
        }

        static void Bubble<T>(GameObject g, Action<T> act)
        {
            for (var x = g; x != null && !Send(x, act); x = x.transform.parentT?.go) { }
        }
    }
}
