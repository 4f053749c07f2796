/*
 * Stand-in for the scene of an app under test and the SDK's work on it: the scenes come from a JSON
 * file (scene.json beside the program shows the shape) and every driver command reads or changes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

/// <summary>An error the driver turns into the SDK exception of that name.</summary>
public class AltError : Exception
{
    public readonly string Type;

    public AltError(string type, string message) : base(message)
    {
        Type = type;
    }
}

/// <summary>A game object (or UI Toolkit element); its JSON is its state.</summary>
public class Node
{
    public JObject Data;
    public Node Parent;
    public List<Node> Children = new List<Node>();

    public int Id => (int)Data["id"];
    public int TransformId => (int?)Data["transformId"] ?? Id;
    public string Name => (string)Data["name"];
    public bool Enabled => (bool?)Data["enabled"] ?? true;
    public bool Active => Enabled && (Parent == null || Parent.Active);
    public string Path => Parent?.Path + "/" + Name;
    public IEnumerable<JObject> Components => (Data["components"] as JArray ?? new JArray()).OfType<JObject>();

    public JObject TextComponent => Components.FirstOrDefault(c => c["properties"]?["text"] != null);
    public string Text => (string)TextComponent?["properties"]["text"];
}

public class Scene
{
    private readonly JArray definitions;
    private readonly List<KeyValuePair<string, List<Node>>> loaded = new List<KeyValuePair<string, List<Node>>>();
    private readonly int width;
    private readonly int height;
    private readonly Dictionary<int, PointF> touches = new Dictionary<int, PointF>();
    private readonly Dictionary<int, Node> touchStarts = new Dictionary<int, Node>();
    private PointF mouse;
    private Node pressed;
    private float timeScale = 1;

    /// <summary>Sends a notification (LOAD_SCENE, UNLOAD_SCENE) to the app's drivers.</summary>
    public Action<string, JToken> Notify = (name, data) => { };
    public string SdkVersion;

    public Scene(string json)
    {
        var file = JObject.Parse(json);
        definitions = (JArray)file["scenes"];
        width = (int?)file["screen"]?["width"] ?? 1920;
        height = (int?)file["screen"]?["height"] ?? 1080;
        // Quietly: the first line an app prints says it is connected (the tests wait for it).
        load((string)definitions[0]["name"], true, true);
    }

    public JToken Run(string command, JObject c)
    {
        switch (command)
        {
            // Answers with the --sdk-version text given to the program (or its default) rather
            // than a version built into the code.
            case "getServerVersion": return SdkVersion;
            case "getAllScenes": return new JArray(definitions.Select(d => d["name"]));
            case "getAllLoadedScenes": return new JArray(loaded.Select(s => s.Key));
            case "getAllActiveCameras": return new JArray(cameras().Select(n => altObject(n, n)));
            case "getAllLoadedScenesAndObjects": return objectList((bool)c["enabled"]);
            case "loadScene": load((string)c["sceneName"], (bool)c["loadSingle"]); return null;
            case "unloadScene": unload((string)c["sceneName"]); return null;
            case "findObject": case "findObjects":
                var camera = findCamera((string)c["cameraBy"], (string)c["cameraValue"]);
                var found = find((string)c["by"], (string)c["value"], (bool)c["enabled"]);
                if (command == "findObjects")
                {
                    return new JArray(found.Select(n => altObject(n, camera)));
                }
                if (found.Count == 0)
                {
                    throw new AltError("NotFoundException", "Object " + c["by"] + " " + c["value"] + " not found");
                }
                return altObject(found[0], camera);
            case "findObjectAtCoordinates":
                var hit = hitTest(point(c["coordinates"]));
                return hit == null ? null : altObject(hit, cameras().FirstOrDefault());
            case "getScreenshot": return screenshot(c);
            // The time scale is only stored and printed; nothing in this stub reads it. In Unity,
            // Time.timeScale changes how fast game time runs.
            case "setTimeScale": timeScale = (float)c["timeScale"]; Console.WriteLine("[Info] Time scale " + timeScale); return null;
            case "moveMouse": mouse = point(c["coordinates"]); return null;
            case "keyDown": keyDown((string)c["keyCode"]); return null;
            case "keyUp": keyUp((string)c["keyCode"]); return null;
            case "pressKey": keyDown((string)c["keyCode"]); keyUp((string)c["keyCode"]); return null;
            // Nothing is moved between the two points. A click happens only when both ends hit the
            // same drawn object. The SDK instead drags a touch along the path over the swipe's
            // duration.
            case "swipe":
                var start = hitTest(point(c["start"]));
                if (start != null && start == hitTest(point(c["end"])))
                {
                    click(start);
                }
                return null;
            case "beginTouch":
                int newFinger = 1;
                while (touches.ContainsKey(newFinger))
                {
                    newFinger++;
                }
                touches[newFinger] = point(c["coordinates"]);
                touchStarts[newFinger] = hitTest(touches[newFinger]);
                return newFinger;
            case "moveTouch": touches[(int)c["fingerId"]] = point(c["coordinates"]); return null;
            case "endTouch":
                int finger = (int)c["fingerId"];
                if (touches.TryGetValue(finger, out PointF end) && touchStarts[finger] != null && touchStarts[finger] == hitTest(end))
                {
                    click(touchStarts[finger]);
                }
                touches.Remove(finger);
                touchStarts.Remove(finger);
                return null;
        }
        return objectCommand(command, c, byId((int)c["altObject"]["id"]));
    }

    private JToken objectCommand(string command, JObject c, Node node)
    {
        switch (command)
        {
            case "getText":
                return node.TextComponent == null ? throw new AltError("NotFoundException", node.Name + " has no text component") : node.Text;
            case "setText":
                if (node.TextComponent == null)
                {
                    throw new AltError("NotFoundException", node.Name + " has no text component");
                }
                node.TextComponent["properties"]["text"] = (string)c["value"];
                return altObject(node, cameras().FirstOrDefault());
            case "getAllComponents":
                return new JArray(node.Components.Select(k => new JObject { ["componentName"] = k["name"], ["assemblyName"] = k["assembly"] }));
            case "getAllFields": return members(component(node, c), (bool)c["inherited"] ? "inheritedFields" : "fields");
            case "getAllProperties": return members(component(node, c), (bool)c["inherited"] ? "inheritedProperties" : "properties");
            case "getAllMethods": return component(node, c)[(bool)c["inherited"] ? "inheritedMethods" : "methods"] ?? new JArray();
            case "getComponentProperty": return componentProperty(node, c);
            case "getAllVisualElementProperties":
                return node.Data["visualElement"] ?? throw new AltError("AltException", node.Name + " is not a UI Toolkit element");
        }
        throw new AltError("AltException", "Unknown command " + command);
    }

    private IEnumerable<Node> all(bool enabledOnly)
    {
        IEnumerable<Node> walk(Node node) =>
            enabledOnly && !node.Enabled ? Enumerable.Empty<Node>() : new[] { node }.Concat(node.Children.SelectMany(walk));
        return loaded.SelectMany(scene => scene.Value.SelectMany(walk));
    }

    private Node byId(int id) =>
        all(false).FirstOrDefault(n => n.Id == id) ?? throw new AltError("NotFoundException", "Object with id " + id + " not found");

    private IEnumerable<Node> cameras() =>
        all(true).Where(n => n.Components.Any(k => (string)k["name"] == "UnityEngine.Camera"));

    private Node findCamera(string by, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return cameras().FirstOrDefault();
        }
        // A camera is named by its path or, as the desktop does, by its bare name.
        return find(by, by == "PATH" && !value.StartsWith("/") ? "//" + value : value, true).FirstOrDefault(n => cameras().Contains(n))
            ?? throw new AltError("AltCameraNotFoundException", "Camera " + by + " " + value + " not found");
    }

    private List<Node> find(string by, string value, bool enabledOnly)
    {
        var candidates = all(enabledOnly);
        switch (by)
        {
            case "NAME": return candidates.Where(n => n.Name == value).ToList();
            case "TAG": return candidates.Where(n => ((string)n.Data["tag"] ?? "Untagged") == value).ToList();
            case "LAYER": return candidates.Where(n => ((string)n.Data["layer"] ?? "Default") == value).ToList();
            case "TEXT": return candidates.Where(n => n.Text == value).ToList();
            case "COMPONENT":
                return candidates.Where(n => n.Components.Any(k => (string)k["name"] == value || ((string)k["name"]).Split('.').Last() == value)).ToList();
            case "ID":
                return candidates.Where(n => n.Id.ToString() == value || n.Components.Any(k => (string)k["properties"]?["altID"] == value)).ToList();
            case "TRANSFORM_ID": return candidates.Where(n => n.TransformId.ToString() == value).ToList();
            case "PATH":
                // "/A/B" from the scene roots, "//B" at any depth, "*" for any name.
                var steps = Regex.Matches(value ?? "", "(//?)([^/]+)").Cast<Match>().ToList();
                if (steps.Count == 0)
                {
                    throw new AltError("AltException", "Invalid path " + value);
                }
                var set = candidates.ToList();
                IEnumerable<Node> current = null;
                foreach (var step in steps)
                {
                    var scope = current == null ? loaded.SelectMany(s => s.Value) : current.SelectMany(n => n.Children);
                    if (step.Groups[1].Value == "//")
                    {
                        IEnumerable<Node> deep(Node n) => new[] { n }.Concat(n.Children.SelectMany(deep));
                        scope = scope.SelectMany(deep);
                    }
                    string name = step.Groups[2].Value;
                    current = scope.Where(n => name == "*" || n.Name == name).Distinct().ToList();
                }
                return current.Where(set.Contains).ToList();
        }
        throw new AltError("AltException", "Unknown selector " + by);
    }

    private JArray objectList(bool enabledOnly)
    {
        var list = new JArray();
        foreach (var scene in loaded)
        {
            list.Add(new JObject { ["name"] = scene.Key, ["id"] = 0, ["transformId"] = 0, ["transformParentId"] = 0, ["enabled"] = true });
            IEnumerable<Node> walk(Node node) =>
                enabledOnly && !node.Enabled ? Enumerable.Empty<Node>() : new[] { node }.Concat(node.Children.SelectMany(walk));
            foreach (var n in scene.Value.SelectMany(walk))
            {
                list.Add(new JObject
                {
                    ["name"] = n.Name, ["id"] = n.Id, ["enabled"] = n.Enabled, ["type"] = (string)n.Data["type"] ?? "UnityEngine.GameObject",
                    ["transformId"] = n.TransformId, ["transformParentId"] = n.Parent?.TransformId ?? 0
                });
            }
        }
        return list;
    }

    private void load(string name, bool single, bool quiet = false)
    {
        var definition = definitions.FirstOrDefault(d => (string)d["name"] == name)
            ?? throw new AltError("AltException", "Scene " + name + " not found");
        foreach (var scene in loaded.Where(s => single || s.Key == name).Select(s => s.Key).ToList())
        {
            unload(scene);
        }
        Node build(JObject data, Node parent)
        {
            var node = new Node { Data = data, Parent = parent };
            node.Children = (data["children"] as JArray ?? new JArray()).Select(child => build((JObject)child, node)).ToList();
            return node;
        }
        var objects = (JArray)definition["objects"].DeepClone();
        loaded.Add(new KeyValuePair<string, List<Node>>(name, objects.Select(o => build((JObject)o, null)).ToList()));
        if (!quiet)
        {
            Console.WriteLine("[Info] Scene " + name + " loaded" + (single ? "" : " additively"));
        }
        Notify("LOAD_SCENE", new JObject { ["sceneName"] = name, ["loadSceneMode"] = single ? "Single" : "Additive" });
    }

    private void unload(string name)
    {
        if (loaded.RemoveAll(s => s.Key == name) == 0)
        {
            throw new AltError("AltException", "Scene " + name + " is not loaded");
        }
        Console.WriteLine("[Info] Scene " + name + " unloaded");
        Notify("UNLOAD_SCENE", name);
    }

    private JObject component(Node node, JObject c)
    {
        string name = c["component"] is JObject given ? (string)given["componentName"] : (string)c["component"];
        return node.Components.FirstOrDefault(k => (string)k["name"] == name)
            ?? throw new AltError("ComponentNotFoundException", "Component " + name + " not found on " + node.Name);
    }

    private static JArray members(JObject component, string kind)
    {
        var list = new JArray();
        foreach (var member in component[kind] as JObject ?? new JObject())
        {
            var type = member.Value.Type == JTokenType.Object ? "OBJECT" : member.Value.Type == JTokenType.Array ? "ARRAY" : "PRIMITIVE";
            list.Add(new JObject { ["name"] = member.Key, ["value"] = type == "PRIMITIVE" ? member.Value.ToString() : "", ["type"] = type });
        }
        return list;
    }

    /// <summary>Reads a member path such as "position.x" or "items[1].name", nested up to maxDepth.</summary>
    private JToken componentProperty(Node node, JObject c)
    {
        var component = this.component(node, c);
        string path = (string)c["property"];
        JToken value = null;
        foreach (Match part in Regex.Matches(path, @"([^.\[\]]+)|\[(\d+)\]"))
        {
            if (value == null)
            {
                value = new[] { "fields", "properties", "inheritedFields", "inheritedProperties" }
                    .Select(kind => component[kind]?[part.Value]).FirstOrDefault(v => v != null);
            }
            else if (value.Type == JTokenType.Null)
            {
                throw new AltError("NullReferenceException", "Null value before " + part.Value + " in " + path);
            }
            else
            {
                value = part.Groups[2].Success ? (value as JArray)?.ElementAtOrDefault(int.Parse(part.Groups[2].Value)) : (value as JObject)?[part.Value];
            }
            if (value == null)
            {
                throw new AltError("PropertyNotFoundException", "Property " + path + " not found on " + component["name"]);
            }
        }
        return truncate(value, Math.Max(1, (int)c["maxDepth"]));
    }

    /// <summary>Objects and arrays deeper than depth come back empty, to be read by their own path.</summary>
    private static JToken truncate(JToken value, int depth)
    {
        if (value is JObject o)
        {
            return depth <= 0 ? new JObject() : new JObject(o.Properties().Select(p => new JProperty(p.Name, truncate(p.Value, depth - 1))));
        }
        if (value is JArray a)
        {
            return depth <= 0 ? new JArray() : new JArray(a.Select(v => truncate(v, depth - 1)));
        }
        return value;
    }

    private static PointF point(JToken p) => new PointF((float)p["x"], (float)p["y"]);

    /// <summary>Screen position (origin bottom left) from the object's rect, or from its world position through an orthographic camera.</summary>
    private float[] screen(Node node, Node camera)
    {
        if (node.Data["rect"] is JArray rect)
        {
            return new[] { (float)rect[0] + (float)rect[2] / 2, (float)rect[1] + (float)rect[3] / 2, 0f };
        }
        var world = node.Data["world"]?.ToObject<float[]>() ?? new float[3];
        var eye = camera?.Data["world"]?.ToObject<float[]>() ?? new float[3];
        // Projects only as an orthographic camera would, taking orthographicSize as 5 when it is
        // absent. Unity's own projection also handles perspective cameras. Example: with height
        // 1080 and size 5, one world unit is 1080 / 10 = 108 pixels.
        float unit = height / (2 * ((float?)camera?.Components.First(k => (string)k["name"] == "UnityEngine.Camera")["properties"]?["orthographicSize"] ?? 5));
        return new[] { width / 2 + (world[0] - eye[0]) * unit, height / 2 + (world[1] - eye[1]) * unit, world[2] - eye[2], unit };
    }

    private RectangleF? rectangle(Node node, Node camera)
    {
        if (node.Data["rect"] is JArray rect)
        {
            return new RectangleF((float)rect[0], (float)rect[1], (float)rect[2], (float)rect[3]);
        }
        if (node.Data["size"] is JArray size && camera != null)
        {
            var at = screen(node, camera);
            float w = (float)size[0] * at[3], h = (float)size[1] * at[3];
            return new RectangleF(at[0] - w / 2, at[1] - h / 2, w, h);
        }
        return null;
    }

    private JObject altObject(Node node, Node camera)
    {
        var at = screen(node, camera);
        var world = node.Data["world"]?.ToObject<float[]>() ?? new float[3];
        return new JObject
        {
            ["name"] = node.Name, ["id"] = node.Id, ["x"] = at[0], ["y"] = at[1], ["z"] = at[2],
            ["type"] = (string)node.Data["type"] ?? "UnityEngine.GameObject", ["enabled"] = node.Enabled,
            ["worldX"] = world[0], ["worldY"] = world[1], ["worldZ"] = world[2],
            ["transformId"] = node.TransformId, ["transformParentId"] = node.Parent?.TransformId ?? 0
        };
    }

    /// <summary>The topmost drawn object under a screen point.</summary>
    private Node hitTest(PointF p)
    {
        var camera = cameras().FirstOrDefault();
        // Only objects that have a "color" and a rectangle can be hit, and the last one in scene
        // order counts as topmost. Unity finds the object under a point by raycasting instead.
        return all(true).LastOrDefault(n => n.Data["color"] != null && (rectangle(n, camera)?.Contains(p) ?? false));
    }

    private void keyDown(string key)
    {
        if (key == "Mouse0")
        {
            pressed = hitTest(mouse);
        }
        foreach (var node in all(true).Where(n => (string)n.Data["onKey"] == key).ToList())
        {
            click(node);
        }
    }

    private void keyUp(string key)
    {
        if (key == "Mouse0" && pressed != null && pressed == hitTest(mouse))
        {
            click(pressed);
        }
        pressed = null;
    }

    /// <summary>
    /// A click on an object or its button-like parent: "onClick" counts into a text ("target",
    /// "format"), toggles an object ("toggle") or loads a scene ("loadScene").
    /// </summary>
    private void click(Node node)
    {
        Console.WriteLine("[Info] Clicked " + node.Path);
        while (node != null && node.Data["onClick"] == null)
        {
            node = node.Parent;
        }
        var onClick = node?.Data["onClick"] as JObject;
        if (onClick == null)
        {
            return;
        }
        int clicks = ((int?)node.Data["clicks"] ?? 0) + 1;
        node.Data["clicks"] = clicks;
        if (onClick["target"] != null)
        {
            byId((int)onClick["target"]).TextComponent["properties"]["text"] = string.Format((string)onClick["format"] ?? "{0}", clicks);
        }
        if (onClick["toggle"] != null)
        {
            var other = byId((int)onClick["toggle"]);
            other.Data["enabled"] = !other.Enabled;
        }
        if (onClick["loadScene"] != null)
        {
            load((string)onClick["loadScene"], true);
        }
    }

    /// <summary>A PNG of the objects' rectangles, fitted into size, scaled by quality (percent), with a highlight.</summary>
    private JObject screenshot(JObject c)
    {
        float scale = 1;
        var size = c["size"];
        if (size != null && (float)size["x"] > 0 && (float)size["y"] > 0)
        {
            scale = Math.Min(1, Math.Min((float)size["x"] / width, (float)size["y"] / height));
        }
        scale *= Math.Max(1, Math.Min(100, (int)c["quality"])) / 100f;
        Node highlight = null;
        if (c["id"] != null)
        {
            highlight = all(true).FirstOrDefault(n => n.Id == (int)c["id"] || n.TransformId == (int)c["id"]);
        }
        else if (c["coordinates"] != null)
        {
            highlight = hitTest(point(c["coordinates"]));
        }
        var image = Render(scale, highlight, c["color"], (float?)c["width"] ?? 0, out Size texture);
        return new JObject
        {
            ["image"] = Convert.ToBase64String(image),
            ["scaleDifference"] = new JObject { ["x"] = width, ["y"] = height },
            ["textureSize"] = new JObject { ["x"] = texture.Width, ["y"] = texture.Height, ["z"] = 0 },
            ["selectedObject"] = c["coordinates"] != null && highlight != null ? altObject(highlight, cameras().FirstOrDefault()) : null
        };
    }

    /// <summary>
    /// Draws each object's rectangle and text over the camera's background colour, not what a Unity
    /// camera would render.
    /// </summary>
    public byte[] Render(float scale, Node highlight, JToken color, float lineWidth, out Size texture)
    {
        texture = new Size(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        var camera = cameras().FirstOrDefault();
        using (var bitmap = new Bitmap(texture.Width, texture.Height))
        using (var g = Graphics.FromImage(bitmap))
        {
            g.ScaleTransform(scale, scale);
            var background = camera?.Components.First(k => (string)k["name"] == "UnityEngine.Camera")["properties"]?["backgroundColor"];
            g.Clear(background == null ? Color.FromArgb(49, 77, 121) : toColor(background));
            Font font = null;
            try
            {
                font = new Font(FontFamily.GenericSansSerif, 24);
            }
            catch (Exception)
            {
                // No fonts installed: the rectangles are drawn without their text.
            }
            foreach (var node in all(true))
            {
                var rect = rectangle(node, camera);
                if (rect == null)
                {
                    continue;
                }
                var r = flip(rect.Value);
                if (node.Data["color"] != null)
                {
                    using (var brush = new SolidBrush(toColor(node.Data["color"])))
                    {
                        g.FillRectangle(brush, r);
                    }
                }
                string text = node.Text ?? (string)node.Data["visualElement"]?["text"];
                if (font != null && text != null)
                {
                    var ink = node.TextComponent?["properties"]["color"];
                    var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    using (var brush = new SolidBrush(ink == null ? Color.Black : toColor(ink)))
                    {
                        g.DrawString(text, font, brush, r, centred);
                    }
                }
            }
            var highlightRect = highlight == null ? null : rectangle(highlight, camera);
            if (highlightRect != null && color != null)
            {
                using (var pen = new Pen(toColor(color), Math.Max(lineWidth, 1 / scale)))
                {
                    var r = flip(highlightRect.Value);
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                }
            }
            font?.Dispose();
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }

    private RectangleF flip(RectangleF r) => new RectangleF(r.X, height - r.Y - r.Height, r.Width, r.Height);

    private static Color toColor(JToken c)
    {
        int part(object v) => Math.Max(0, Math.Min(255, (int)Math.Round(Convert.ToSingle(v) * 255)));
        if (c is JArray a)
        {
            return Color.FromArgb(a.Count > 3 ? part(a[3]) : 255, part(a[0]), part(a[1]), part(a[2]));
        }
        return Color.FromArgb(part((float?)c["a"] ?? 1), part((float)c["r"]), part((float)c["g"]), part((float)c["b"]));
    }
}
