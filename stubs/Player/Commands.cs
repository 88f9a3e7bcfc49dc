// Host stand-in (plays Unity's player): the typed commands, as a user's mouse and keyboard; see the README.md at the repository root.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Runs one command line at a time. Run is an iterator: each yield lets the host run one frame, so a
/// command spans as many frames as it needs.
/// </summary>
class Commands
{
    public bool Quit;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    class Fail : Exception { public Fail(string m) : base(m) { } }

    struct Token { public string Text; public int Start; }

    static List<Token> Tokenize(string line)
    {
        var list = new List<Token>();
        for (int i = 0; i < line.Length;)
        {
            if (char.IsWhiteSpace(line[i])) { i++; continue; }
            int start = i;
            var sb = new StringBuilder();
            if (line[i] == '"')
            {
                for (i++; i < line.Length && line[i] != '"'; i++) sb.Append(line[i]);
                i++;
            }
            else for (; i < line.Length && !char.IsWhiteSpace(line[i]); i++) sb.Append(line[i]);
            list.Add(new Token { Text = sb.ToString(), Start = start });
        }
        return list;
    }

    /// <summary>The rest of the line from token i on, as typed (surrounding quotes removed).</summary>
    static string Rest(string line, List<Token> t, int i, int end = -1)
    {
        if (i >= t.Count) return "";
        string s = (end < 0 || end >= t.Count ? line.Substring(t[i].Start) : line.Substring(t[i].Start, t[end].Start - t[i].Start)).Trim();
        return s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s.Substring(1, s.Length - 2) : s;
    }

    static void Report(Exception e)
    {
        if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
        EngineHost.Print($"Exception: {e.GetType().Name}: {e.Message}");
    }

    static float Num(string s) =>
        float.TryParse(s, NumberStyles.Float, Inv, out var f) ? f : throw new Fail($"not a number: {s}");

    public IEnumerable<object> Run(string line)
    {
        var t = Tokenize(line);
        string cmd = t[0].Text.ToLowerInvariant();
        string Arg(int i) => i < t.Count ? t[i].Text : throw new Fail($"{cmd}: missing argument");
        IEnumerable<object> steps;
        try
        {
            steps = Start(cmd, line, t, Arg);
        }
        catch (Fail f) { EngineHost.Print("error: " + f.Message); yield break; }
        catch (Exception e) { Report(e); yield break; }
        if (steps == null) yield break;
        var it = steps.GetEnumerator();
        while (true)
        {
            try { if (!it.MoveNext()) break; }
            catch (Fail f) { EngineHost.Print("error: " + f.Message); break; }
            catch (Exception e) { Report(e); break; }
            yield return null;
        }
    }

    /// <summary>Does the immediate part of a command; returns the frame-spanning rest, or null.</summary>
    IEnumerable<object> Start(string cmd, string line, List<Token> t, Func<int, string> Arg)
    {
        switch (cmd)
        {
            case "click": UIHost.Click(Resolve(Arg(1)).go); return null;
            case "rightclick":
                InputHost.SetMousePosition(ScreenPoint(Resolve(Arg(1)).go));
                InputHost.SetMouseButton(1, true);
                return Then(() => InputHost.SetMouseButton(1, false));
            case "type": Get<TMP_InputField>(Arg(1)).HostType(Rest(line, t, 2)); return null;
            case "submit": Get<TMP_InputField>(Arg(1)).HostSubmit(); return null;
            // A user would open the list and click an option. Here the value is set directly,
            // truncating 1.7 to 1, and TMP_Dropdown's value setter still raises onValueChanged
            // when the value changes.
            case "select": Get<TMP_Dropdown>(Arg(1)).value = (int)Num(Arg(2)); return null;
            case "slide":
                // A drag of the handle: pointer down on the slider, the value, pointer up on the next frame.
                var slider = Get<Slider>(Arg(1));
                float v = Num(Arg(2));
                UIHost.Press(slider.gameObject, true);
                // A real handle drag derives the value from the pointer position; here v is
                // assigned as given. Slider still clamps it to its range and rounds it when
                // wholeNumbers is on.
                slider.value = v;
                return Then(() => UIHost.Press(slider.gameObject, false));
            case "key":
                string key = Arg(1).ToLowerInvariant();
                InputHost.SetKey(key, true);
                return Then(() => InputHost.SetKey(key, false));
            case "mouse": InputHost.SetMousePosition(new Vector2(Num(Arg(1)), Num(Arg(2)))); return null;
            case "press": InputHost.SetMouseButton(0, true); return null;
            case "release": InputHost.SetMouseButton(0, false); return null;
            case "tap":
                InputHost.SetMousePosition(ScreenPoint(Resolve(Arg(1)).go));
                InputHost.SetMouseButton(0, true);
                return Then(() => InputHost.SetMouseButton(0, false));
            // The pointer moves by wall-clock time from a Stopwatch, so Time.timeScale does not
            // change how long a drag or look takes.
            case "drag": return Drag(ScreenPoint(Resolve(Arg(1)).go), new Vector2(Num(Arg(2)), Num(Arg(3))), 0.3);
            case "look":
                var centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
                return Drag(centre, centre + new Vector2(Num(Arg(1)), Num(Arg(2))), 0.1);
            case "file":
                // The real StandaloneFileBrowser opens a native dialog. Here the paths are handed
                // over ahead as the answer, each made absolute against the process's working
                // directory.
                SFB.StandaloneFileBrowser.QueueAnswer(t.Skip(1).Select(x => System.IO.Path.GetFullPath(x.Text)).ToArray());
                return null;
            case "cancel": SFB.StandaloneFileBrowser.QueueAnswer(new string[0]); return null;
            case "call": Call(Resolve(Arg(1)), Arg(2), t.Skip(3).Select(x => x.Text).ToArray()); return null;
            case "timescale": Time.timeScale = Num(Arg(1)); return null;
            // Unlike WaitForSeconds, this wait runs on real time and ignores Time.timeScale, so it
            // still ends after timescale 0.
            case "wait": return Wait(Num(Arg(1)));
            case "until":
                float timeout = 15;
                int end = t.Count;
                if (t.Count > 3 && float.TryParse(t[^1].Text, NumberStyles.Float, Inv, out var s)) { timeout = s; end--; }
                Arg(2);
                return Until(Arg(1), Rest(line, t, 2, end < t.Count ? end : -1), timeout);
            case "show": Show(t.Count > 1 ? Resolve(Arg(1)).go : null); return null;
            case "quit": Quit = true; return null;
            default: throw new Fail($"unknown command: {cmd}");
        }
    }

    static IEnumerable<object> Then(Action after) { yield return null; after(); }

    static IEnumerable<object> Wait(double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds) yield return null;
    }

    static IEnumerable<object> Drag(Vector2 from, Vector2 to, double seconds)
    {
        InputHost.SetMousePosition(from);
        InputHost.SetMouseButton(0, true);
        yield return null;
        var clock = Stopwatch.StartNew();
        double f;
        while ((f = clock.Elapsed.TotalSeconds / seconds) < 1)
        {
            InputHost.SetMousePosition(Vector2.Lerp(from, to, (float)f));
            yield return null;
        }
        InputHost.SetMousePosition(to);
        yield return null;
        InputHost.SetMouseButton(0, false);
    }

    IEnumerable<object> Until(string target, string text, double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var found = TryResolve(target, out var r, out _) && r.go.activeInHierarchy ? TextOf(r.go) : null;
            if (found != null && found.Contains(text)) yield break;
            if (clock.Elapsed.TotalSeconds >= seconds)
            {
                EngineHost.Print("timeout");
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>The text a user reads on it: an input field's text, else its TMP_Text or the first one under it.</summary>
    static string TextOf(GameObject go)
    {
        var input = go.GetComponent<TMP_InputField>();
        if (input != null) return input.text;
        var text = go.GetComponent<TMP_Text>() ?? go.GetComponentInChildren<TMP_Text>();
        return text?.text;
    }

    // ---------------- targets ----------------

    struct Hit { public GameObject go; public Component comp; }

    // Type[i] then any chain of .field[j] (a field of a [Serializable] element may be followed further).
    static readonly Regex Head = new Regex(@"^(\w+)(?:\[(\d+)\])?((?:\.\w+(?:\[\d+\])?)*)$");
    static readonly Regex Step = new Regex(@"\.(\w+)(?:\[(\d+)\])?");

    static Hit Resolve(string target) => TryResolve(target, out var hit, out var why) ? hit : throw new Fail(why);

    static T Get<T>(string target) where T : Component =>
        Resolve(target).go.GetComponent<T>() ?? throw new Fail($"{target} has no {typeof(T).Name}");

    static bool TryResolve(string target, out Hit hit, out string why)
    {
        hit = default;
        var parts = target.Split('/');
        var m = Head.Match(parts[0]);
        Type type = m.Success ? FindType(m.Groups[1].Value) : null;
        if (type != null)
        {
            int index = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            var comps = Walk(null, true).SelectMany(g => g.GetComponents<Component>()).Where(type.IsInstanceOfType).ToList();
            if (index >= comps.Count) { why = $"no active {type.Name}[{index}] ({comps.Count} found)"; return false; }
            hit = new Hit { comp = comps[index], go = comps[index].gameObject };
            object value = hit.comp;
            string path = type.Name;
            foreach (Match f in Step.Matches(m.Groups[3].Value))
            {
                string fieldName = f.Groups[1].Value;
                FieldInfo field = null;
                for (var ty = value?.GetType(); ty != null && field == null; ty = ty.BaseType)
                    field = ty.GetField(fieldName, All | BindingFlags.DeclaredOnly);
                if (field == null) { why = $"{path} has no field {fieldName}"; return false; }
                value = field.GetValue(value);
                path += "." + fieldName;
                if (f.Groups[2].Success)
                {
                    int j = int.Parse(f.Groups[2].Value);
                    if (!(value is IList list) || j >= list.Count) { why = $"{path}[{j}]: no such element"; return false; }
                    value = list[j];
                    path += $"[{j}]";
                }
                if (value == null || value is UnityEngine.Object o && !o) { why = $"{path} is null"; return false; }
            }
            if (value is Component c) hit = new Hit { comp = c, go = c.gameObject };
            else if (value is GameObject g) hit = new Hit { go = g };
            else { why = $"{path} holds no object ({value})"; return false; }
        }
        else
        {
            var go = Walk(null, true).FirstOrDefault(g => g.name == parts[0]);
            if (go == null) { why = $"no active object named {parts[0]}"; return false; }
            hit = new Hit { go = go };
        }
        foreach (var step in parts.Skip(1))
        {
            Transform child = null;
            if (step.StartsWith("#") && int.TryParse(step.Substring(1), out int k))
                child = Children(hit.go.transform).Where(c => c.gameObject.activeSelf).ElementAtOrDefault(k);
            else
                child = Children(hit.go.transform).FirstOrDefault(c => c.name == step && c.gameObject.activeSelf)
                        ?? Children(hit.go.transform).FirstOrDefault(c => c.name == step);
            if (child == null) { why = $"{hit.go.name} has no child {step}"; return false; }
            hit = new Hit { go = child.gameObject };
        }
        why = null;
        return true;
    }

    static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

    static Type FindType(string name)
    {
        if (types.TryGetValue(name, out var known)) return known;
        Type found = null;
        foreach (var asm in new[] { typeof(Preload).Assembly, typeof(GameObject).Assembly })
        {
            Type[] all;
            try { all = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(x => x != null).ToArray(); }
            found ??= all.FirstOrDefault(x => x.Name == name && typeof(Component).IsAssignableFrom(x));
        }
        return types[name] = found;
    }

    static IEnumerable<Transform> Children(Transform t)
    {
        for (int i = 0; i < t.childCount; i++) yield return t.GetChild(i);
    }

    /// <summary>Objects in hierarchy order (depth first), from the roots or under one object.</summary>
    static IEnumerable<GameObject> Walk(GameObject from, bool activeOnly)
    {
        var roots = from != null ? new[] { from } : EngineHost.Roots().ToArray();
        foreach (var r in roots)
            foreach (var g in WalkOne(r, activeOnly)) yield return g;
    }

    static IEnumerable<GameObject> WalkOne(GameObject go, bool activeOnly)
    {
        if (!go || activeOnly && !go.activeInHierarchy) yield break;
        yield return go;
        foreach (var c in Children(go.transform).ToList())
            foreach (var g in WalkOne(c.gameObject, activeOnly)) yield return g;
    }

    /// <summary>Screen point of an object: its rect's centre under a Screen Space Overlay canvas, else its
    /// world position seen by Camera.main.</summary>
    static Vector2 ScreenPoint(GameObject go)
    {
        if (go.transform is RectTransform rt && OnOverlay(go.transform))
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Vector2((c[0].x + c[2].x) / 2, (c[0].y + c[2].y) / 2);
        }
        var cam = Camera.main ?? throw new Fail("no main camera");
        var p = cam.WorldToScreenPoint(go.transform.position);
        return new Vector2(p.x, p.y);
    }

    static bool OnOverlay(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            var canvas = t.GetComponent<Canvas>();
            if (canvas != null) return canvas.renderMode == RenderMode.ScreenSpaceOverlay;
        }
        return false;
    }

    // ---------------- call ----------------

    static void Call(Hit hit, string method, string[] args)
    {
        var candidates = (hit.comp != null ? new[] { hit.comp } : new Component[0]).Concat(hit.go.GetComponents<Component>());
        foreach (var comp in candidates)
        {
            var mi = comp.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (mi == null) continue;
            var ps = mi.GetParameters();
            var values = new object[args.Length];
            for (int i = 0; i < args.Length; i++) values[i] = Convert(args[i], ps[i].ParameterType);
            object result = mi.Invoke(comp, values);
            if (result is IEnumerator routine && comp is MonoBehaviour mb) mb.StartCoroutine(routine);
            else if (mi.ReturnType != typeof(void)) EngineHost.Print($"= {result ?? "null"}");
            return;
        }
        throw new Fail($"{hit.go.name} has no public method {method} with {args.Length} argument(s)");
    }

    static object Convert(string s, Type type)
    {
        if (type == typeof(string)) return s;
        if (type == typeof(int)) return int.Parse(s, Inv);
        if (type == typeof(float)) return Num(s);
        if (type == typeof(double)) return double.Parse(s, Inv);
        if (type == typeof(bool)) return bool.Parse(s);
        if (type.IsEnum) return Enum.Parse(type, s, true);
        throw new Fail($"cannot pass an argument of type {type.Name}");
    }

    // ---------------- show ----------------

    static void Show(GameObject from)
    {
        var roots = from != null ? new[] { from } : EngineHost.Roots().Where(r => r && r.activeInHierarchy).ToArray();
        foreach (var r in roots) ShowOne(r, 0);
        var line = new StringBuilder($"scene: {EngineHost.ActiveSceneIndex}");
        var sky = RenderSettings.skybox;
        var tex = sky != null ? sky.GetTexture("_MainTex") ?? sky.mainTexture : null;
        if (tex != null) line.Append($"  skybox: {tex.width}x{tex.height}");
        foreach (var vp in Walk(null, true).SelectMany(g => g.GetComponents<VideoPlayer>()))
            if (!string.IsNullOrEmpty(vp.url)) line.Append($"  video: {vp.url}");
        EngineHost.Print(line.ToString());
    }

    static void ShowOne(GameObject go, int depth)
    {
        var sb = new StringBuilder(new string(' ', depth * 2)).Append(go.name);
        bool inInput = go.GetComponentInParent<TMP_InputField>() != null;
        foreach (var c in go.GetComponents<Component>())
        {
            switch (c)
            {
                case TMP_Text text when !inInput && !string.IsNullOrEmpty(text.text): sb.Append($" \"{text.text}\""); break;
                case TMP_InputField input: sb.Append($" input=\"{input.text}\""); break;
                case Toggle toggle: sb.Append(toggle.isOn ? " [on]" : " [off]"); break;
                case TMP_Dropdown dd: sb.Append($" option=\"{(dd.value >= 0 && dd.value < dd.options.Count ? dd.options[dd.value].text : "")}\""); break;
                case Slider slider: sb.Append($" value={slider.value.ToString("0.##", Inv)}"); break;
                case CanvasGroup group when group.alpha < 1: sb.Append($" group-alpha={group.alpha.ToString("0.##", Inv)}"); break;
            }
            if (c is Selectable sel && !sel.interactable) sb.Append(" interactable=false");
            if (c is Image img)
            {
                if (img.sprite != null) sb.Append(" sprite=" + (img.sprite.name != "" ? img.sprite.name : $"{img.sprite.texture?.width}x{img.sprite.texture?.height}"));
                if (img.fillAmount < 1) sb.Append($" fill={img.fillAmount.ToString("0.##", Inv)}");
                if (!img.enabled) sb.Append(" disabled");
            }
            if (c is Graphic gr && gr.color.a < 1) sb.Append($" alpha={gr.color.a.ToString("0.##", Inv)}");
            if (c is MonoBehaviour && c.GetType().Assembly == typeof(Preload).Assembly) sb.Append($" <{c.GetType().Name}>");
        }
        var s = go.transform.localScale;
        if (s != Vector3.one) sb.Append($" scale=({s.x.ToString("0.##", Inv)},{s.y.ToString("0.##", Inv)},{s.z.ToString("0.##", Inv)})");
        EngineHost.Print(sb.ToString());
        foreach (var c in Children(go.transform))
            if (c.gameObject.activeSelf) ShowOne(c.gameObject, depth + 1);
    }
}
