// Stand-in for UnityEngine (serialization rules, Instantiate, JsonUtility): see the README.md at the repository root.
#pragma warning disable SYSLIB0050 // TypeAttributes.Serializable / IsNotSerialized: Unity's [Serializable] and [NonSerialized]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>Unity's serializer rules: which fields are serialized and which types it handles.</summary>
    internal static class Serialization
    {
        static readonly Dictionary<(Type, bool), FieldInfo[]> cache = new Dictionary<(Type, bool), FieldInfo[]>();
        static readonly Type[] coreBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(object), typeof(ValueType) };

        static bool IsUnityEvent(Type t) => typeof(Events.UnityEventBase).IsAssignableFrom(t);
        static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        internal static bool IsSerializableClass(Type t) => !IsPlain(t) && !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition
            && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System")
            && ((t.Attributes & TypeAttributes.Serializable) != 0 || t.IsValueType && t.Assembly == typeof(Object).Assembly);
        internal static Type ElementType(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool IsSerializableType(Type t)
        {
            var e = ElementType(t);
            if (e != null) return ElementType(e) == null && IsSerializableType(e);
            return IsPlain(t) || typeof(Object).IsAssignableFrom(t) || IsSerializableClass(t);
        }

        /// <summary>Serialized fields (public or [SerializeField], not static/readonly/[NonSerialized]).
        /// With allEngine, types of the stand-in itself have all their fields copied (their state is not declared as Unity's is).</summary>
        internal static FieldInfo[] Fields(Type type, bool allEngine = false)
        {
            if (cache.TryGetValue((type, allEngine), out var r)) return r;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !coreBases.Contains(t); t = t.BaseType)
            {
                bool engine = allEngine && t.Assembly == typeof(Object).Assembly;
                list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (engine || f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        && IsSerializableType(f.FieldType) && !IsUnityEvent(f.FieldType)));
            }
            return cache[(type, allEngine)] = list.ToArray();
        }

        internal static object NewInstance(Type t) => Activator.CreateInstance(t, true);

        /// <summary>As Unity's serializer leaves an object: null strings, arrays, lists and [Serializable] objects are filled.</summary>
        internal static void FillNulls(object obj, int depth = 0)
        {
            if (obj == null || depth > 7) return;
            foreach (var f in Fields(obj.GetType()))
            {
                var v = f.GetValue(obj);
                var t = f.FieldType;
                if (v == null)
                {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (ElementType(t) != null || IsSerializableClass(t) && !t.IsValueType && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) v = NewInstance(t);
                    else continue;
                    f.SetValue(obj, v);
                }
                if (IsSerializableClass(t) && !t.IsValueType) FillNulls(v, depth + 1);
            }
        }
    }

    /// <summary>Object.Instantiate: a deep clone of a hierarchy with references into it remapped.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Objects outside any GameObject get a shallow MemberwiseClone in this stub, so
                // reference-type fields such as lists, arrays and [Serializable] class instances
                // are shared with the original; Unity copies such objects through serialization,
                // giving the copy its own instances.
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.name = original.name + "(Clone)"; copy.id = Object.NewId();
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = null;
            Engine.Deferred(() =>
            {
                root = CloneObject(srcGo, map, pairs);
                root.name = srcGo.name + "(Clone)";
                foreach (var (src, dst) in pairs)
                {
                    foreach (var f in Serialization.Fields(src.GetType(), true)) f.SetValue(dst, Copy(f.GetValue(src), map));
                    if (src is Behaviour b) ((Behaviour)dst).enabled = b.enabled;
                }
                if (parent != null) root.transform.SetParent(parent, false);
                if (pos.HasValue) root.transform.position = pos.Value;
                if (rot.HasValue) root.transform.rotation = rot.Value;
            });
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneObject(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { tag = src.tag };
            go.SetActive(src.activeSelf);
            Transform s = src.transform, d = go.transform;
            if (s is RectTransform sr)
            {
                var dr = Engine.MakeRect(go);
                dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.anchoredPosition = sr.anchoredPosition;
                dr.sizeDelta = sr.sizeDelta; dr.pivot = sr.pivot; d = dr;
            }
            d.localPos = s.localPos; d.localRotation = s.localRotation; d.localScale = s.localScale;
            map[src] = go; map[s] = d;
            foreach (var c in src.components.Skip(1).ToList())
            {
                var n = go.AddComponent(c.GetType());
                map[c] = n; pairs.Add((c, n));
            }
            foreach (var child in s.children.ToList()) CloneObject(child.gameObject, map, pairs).transform.SetParent(d, false);
            return go;
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth = 0)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map, depth), i);
                    return arr;
                case IList l when Serialization.ElementType(v.GetType()) != null:
                    var list = (IList)Serialization.NewInstance(v.GetType());
                    foreach (var e in l) list.Add(Copy(e, map, depth));
                    return list;
            }
            var t = v.GetType();
            // Structs are returned as they are, so an Object reference held inside a serializable
            // struct field still points into the original hierarchy after cloning, whereas Unity
            // remaps such references to the clone as it does for plain fields.
            if (t.IsValueType || !Serialization.IsSerializableClass(t) || depth > 7) return v;
            var n = Serialization.NewInstance(t);
            foreach (var f in Serialization.Fields(t)) f.SetValue(n, Copy(f.GetValue(v), map, depth + 1));
            return n;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter();
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                WriteObject(w, obj, obj.GetType(), 0);
            return sw.ToString();
        }

        static void WriteObject(JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            if (depth <= 10)
            {
                if (obj == null) obj = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Serialization.NewInstance(t) : null;
                if (obj != null)
                    foreach (var f in Serialization.Fields(t))
                    {
                        w.WritePropertyName(f.Name);
                        WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                    }
            }
            w.WriteEndObject();
        }

        static void WriteValue(JsonWriter w, object v, Type t, int depth)
        {
            var e = Serialization.ElementType(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) WriteValue(w, x, e, depth);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteValue((string)v ?? "");
            else if (t.IsEnum) w.WriteValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteValue((float)v);
            else if (t == typeof(double)) w.WriteValue((double)v);
            else if (t == typeof(bool)) w.WriteValue((bool)v);
            else if (t == typeof(char)) w.WriteValue((int)(char)v);
            else if (t.IsPrimitive || t == typeof(decimal)) w.WriteRawValue(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            else if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject(); w.WritePropertyName("instanceID");
                w.WriteValue(Object.IsNull((Object)v) ? 0 : ((Object)v).GetInstanceID()); w.WriteEndObject();
            }
            else WriteObject(w, v, t, depth + 1);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            var obj = Serialization.NewInstance(type);
            Read(Parse(json), obj);
            return obj;
        }

        static JObject Parse(string json)
        {
            JToken tok;
            try { tok = Load(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            return tok as JObject ?? throw new ArgumentException("JSON must represent an object type.");
        }

        /// <summary>Strings stay as written: date-like text is not turned into dates.</summary>
        internal static JToken Load(string json) =>
            JToken.ReadFrom(new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None });

        static void Read(JObject jo, object target)
        {
            foreach (var f in Serialization.Fields(target.GetType()))
                if (jo.TryGetValue(f.Name, out var tok)) f.SetValue(target, ReadValue(tok, f.FieldType, f.GetValue(target)));
        }

        static object ReadValue(JToken tok, Type t, object existing)
        {
            try
            {
                var e = Serialization.ElementType(t);
                if (e != null)
                {
                    var items = tok is JArray ja ? ja.Select(x => ReadValue(x, e, null)).ToList() : new List<object>();
                    if (t.IsArray) { var a = Array.CreateInstance(e, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                    var l = (IList)Serialization.NewInstance(t); foreach (var x in items) l.Add(x); return l;
                }
                if (t == typeof(string)) return tok.Type == JTokenType.Null ? "" : tok is JValue sv && tok.Type != JTokenType.Object ? Convert.ToString(sv.Value, System.Globalization.CultureInfo.InvariantCulture) : existing;
                if (typeof(Object).IsAssignableFrom(t)) return existing;
                if (t.IsEnum) return Enum.ToObject(t, tok.Type == JTokenType.String ? Enum.Parse(t, (string)tok) : (long)tok);
                if (t.IsPrimitive || t == typeof(decimal)) return tok is JValue v && v.Value != null ? Convert.ChangeType(v.Value, t, System.Globalization.CultureInfo.InvariantCulture) : existing;
                var obj = existing ?? Serialization.NewInstance(t);
                if (tok is JObject jo) Read(jo, obj);
                return obj;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException) { return existing ?? (t.IsValueType ? Activator.CreateInstance(t) : null); }
        }
    }
}
