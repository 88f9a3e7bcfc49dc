// Host stand-in (plays Unity's player): helpers the scene builders use to lay out objects as a scene file would; see the README.md at the repository root.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class Kit
{
    static bool eventSystemMade;
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>Called by Program before each scene builder runs.</summary>
    public static void BeginScene() => eventSystemMade = false;

    public static GameObject Obj(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    public static T Comp<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();

    static MemberInfo Find(Type t, string field)
    {
        for (; t != null; t = t.BaseType)
        {
            var f = t.GetField(field, All | BindingFlags.DeclaredOnly);
            if (f != null) return f;
            var p = t.GetProperty(field, All | BindingFlags.DeclaredOnly);
            if (p != null && p.CanWrite) return p;
        }
        return null;
    }

    public static void Set(object target, string field, object value)
    {
        if (!TrySet(target, field, value)) throw new MissingFieldException(target.GetType().Name, field);
    }

    /// <summary>Sets the field or settable property when the type has it; false when it has not.</summary>
    public static bool TrySet(object target, string field, object value)
    {
        var m = Find(target.GetType(), field);
        if (m is FieldInfo f) f.SetValue(target, value);
        else if (m is PropertyInfo p) p.SetValue(target, value);
        else return false;
        return true;
    }

    /// <summary>Points an address field at --server; a type without the field is reported, not fatal.</summary>
    public static void SetServer(object target, string field)
    {
        if (Options.Server != null && !TrySet(target, field, Options.Server))
            EngineHost.Print($"host: {target.GetType().Name} has no field {field}; it keeps its built-in address");
    }

    public static GameObject Prefab(string name) => EngineHost.CreateAsset(name);

    public static Sprite Sprite(string name)
    {
        // Real sprites take the size of their imported image. Here each is a blank 4x4 texture,
        // named so that show can print it.
        var s = UnityEngine.Sprite.Create(Texture(name), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    public static Texture2D Texture(string name) => new Texture2D(4, 4) { name = name };

    public static Canvas Canvas(string name, int sortingOrder = 0)
    {
        var go = Obj(name);
        var c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = sortingOrder;
        go.AddComponent<CanvasScaler>();
        go.AddComponent<GraphicRaycaster>();
        // An EventSystem comes with the first canvas of each scene, as Unity's editor adds one
        // when the first canvas is created.
        if (!eventSystemMade) { eventSystemMade = true; Comp<EventSystem>("EventSystem"); }
        return c;
    }

    public static RectTransform Place(Component c, float x, float y, float w, float h)
    {
        var rt = (RectTransform)c.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>Stretches c's rect over its parent's.</summary>
    public static RectTransform Fill(Component c)
    {
        var rt = (RectTransform)c.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero; rt.sizeDelta = Vector2.zero;
        return rt;
    }

    public static Image Panel(string name, Transform parent, bool active = true)
    {
        var img = Comp<Image>(name, parent);
        Fill(img);
        if (!active) img.gameObject.SetActive(false);
        return img;
    }

    public static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        var t = Comp<TextMeshProUGUI>(name, parent);
        t.text = text;
        return t;
    }

    /// <summary>A text stretched over its parent that lets clicks through (a label).</summary>
    public static TextMeshProUGUI Label(Transform parent, string text, string name = "Text (TMP)")
    {
        var t = Text(name, parent, text);
        Fill(t);
        t.raycastTarget = false;
        return t;
    }

    public static Button Button(string name, Transform parent, string label = null)
    {
        var img = Comp<Image>(name, parent);
        var b = img.gameObject.AddComponent<Button>();
        TrySet(b, "targetGraphic", img);
        if (label != null) Label(b.transform, label);
        return b;
    }

    public static TMP_InputField Input(string name, Transform parent)
    {
        var img = Comp<Image>(name, parent);
        var f = img.gameObject.AddComponent<TMP_InputField>();
        // Text and Placeholder sit directly under the field, whereas TMP's menu-built input field
        // nests them in a masked Text Area child.
        var text = Label(f.transform, "", "Text");
        var ph = Label(f.transform, "Enter text...", "Placeholder");
        TrySet(f, "targetGraphic", img);
        TrySet(f, "textComponent", text);
        f.placeholder = ph;
        return f;
    }

    public static Toggle Toggle(string name, Transform parent, bool isOn = false, string label = null)
    {
        var img = Comp<Image>(name, parent);
        var t = img.gameObject.AddComponent<Toggle>();
        var check = Image("Checkmark", t.transform);
        Fill(check);
        check.raycastTarget = false;
        TrySet(t, "targetGraphic", img);
        TrySet(t, "graphic", check);
        t.isOn = isOn;
        if (label != null) Label(t.transform, label, "Label");
        return t;
    }

    public static Image Image(string name, Transform parent, Sprite sprite = null)
    {
        var img = Comp<Image>(name, parent);
        if (sprite != null) img.sprite = sprite;
        return img;
    }

    public static Slider Slider(string name, Transform parent)
    {
        // No handle or Fill Area is built, unlike Unity's menu-built slider.
        var s = Comp<Slider>(name, parent);
        var bg = Image("Background", s.transform);
        Fill(bg);
        var fill = Image("Fill", s.transform);
        Fill(fill);
        fill.raycastTarget = false;
        TrySet(s, "targetGraphic", bg);
        TrySet(s, "fillRect", fill.transform);
        return s;
    }

    public static TMP_Dropdown Dropdown(string name, Transform parent, params string[] options)
    {
        var img = Comp<Image>(name, parent);
        // There is no Template child, which TMP_Dropdown needs to open its list, so the choice
        // changes only when value is set.
        var d = img.gameObject.AddComponent<TMP_Dropdown>();
        var caption = Label(d.transform, options.Length > 0 ? options[0] : "", "Label");
        TrySet(d, "targetGraphic", img);
        TrySet(d, "captionText", caption);
        d.ClearOptions();
        d.AddOptions(new List<string>(options));
        return d;
    }

    public static GameObject Notification(string name, Transform parent)
    {
        var p = Panel(name, parent, false);
        Place(p, 0, 0, 700, 160);
        Label(p.transform, "");
        return p.gameObject;
    }

    /// <summary>A list hung from its parent's top edge (centred, 600 wide, 4000 high), items stacked down from there;
    /// move it with anchoredPosition (its pivot is its top centre).</summary>
    public static Transform List(string name, Transform parent)
    {
        var rt = (RectTransform)Comp<VerticalLayoutGroup>(name, parent).transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(600, 4000);
        return rt;
    }

    public static Camera Camera(string name, Transform parent = null)
    {
        var cam = Comp<Camera>(name, parent);
        cam.gameObject.tag = "MainCamera";
        return cam;
    }
}
