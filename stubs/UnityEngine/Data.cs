// Stand-in for Unity's data helpers (not Unity): PlayerPrefs (kept in a JSON file in
// Application.persistentDataPath) and JsonUtility (Unity's serialization rules over System.Text.Json).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's PlayerPrefs and JsonUtility. PlayerPrefs loads a lock-guarded in-memory
    /// cache of int and string keys on first use, and writes it as JSON to a temporary file that is
    /// then moved over the real one. JsonUtility sorts each type into a kind and caches the
    /// serialized members of each type. It then walks values recursively, building text by hand
    /// when writing and reading a System.Text.Json document when parsing.
    /// ISerializationCallbackReceiver hooks run on an object before it is written and after it is
    /// read.
    /// </summary>
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    /// <summary>Key/value preferences, loaded on first use and written by Save (and when the game quits).</summary>
    public class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static readonly object s_Lock = new object();
        static Dictionary<string, int> s_Ints;
        static Dictionary<string, string> s_Strings;
        static string s_LoadedFrom;
        static bool s_Dirty;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, FileName); } }

        static void Load()
        {
            if (s_Ints != null) return;
            s_Ints = new Dictionary<string, int>();
            s_Strings = new Dictionary<string, string>();
            s_LoadedFrom = FilePath;
            s_Dirty = false;
            try
            {
                if (!File.Exists(s_LoadedFrom)) return;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(s_LoadedFrom)))
                {
                    if (doc.RootElement.TryGetProperty("ints", out JsonElement ints) && ints.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in ints.EnumerateObject()) if (p.Value.TryGetInt32(out int v)) s_Ints[p.Name] = v;
                    if (doc.RootElement.TryGetProperty("strings", out JsonElement strs) && strs.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in strs.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.String) s_Strings[p.Name] = p.Value.GetString();
                }
            }
            catch (Exception e) { Console.Out.WriteLine("Warning: PlayerPrefs file unreadable (" + e.Message + "); starting empty."); }
        }

        /// <summary>Engine reset: forget the cache (unsaved changes too) so the next use reads the file again.</summary>
        internal static void Reset() { lock (s_Lock) { s_Ints = null; s_Strings = null; s_Dirty = false; } }

        /// <summary>Writes pending changes when the game quits, as Unity saves on exit.</summary>
        internal static void Flush()
        {
            lock (s_Lock)
            {
                if (s_Ints == null || !s_Dirty) return;
                try { Write(); } catch (Exception e) { Console.Out.WriteLine("Warning: PlayerPrefs not saved (" + e.Message + ")"); }
            }
        }

        static void Write()
        {
            string path = s_LoadedFrom ?? FilePath;
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    w.WriteStartObject("ints");
                    foreach (var kv in s_Ints) w.WriteNumber(kv.Key, kv.Value);
                    w.WriteEndObject();
                    w.WriteStartObject("strings");
                    foreach (var kv in s_Strings) w.WriteString(kv.Key, kv.Value);
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                File.Move(tmp, path, true);
            }
            s_Dirty = false;
        }

        public static void SetInt(string key, int value) { lock (s_Lock) { Load(); s_Strings.Remove(key); s_Ints[key] = value; s_Dirty = true; } }
        public static void SetString(string key, string value) { lock (s_Lock) { Load(); s_Ints.Remove(key); s_Strings[key] = value ?? ""; s_Dirty = true; } }
        public static int GetInt(string key, int defaultValue = 0) { lock (s_Lock) { Load(); return s_Ints.TryGetValue(key, out int v) ? v : defaultValue; } }
        public static string GetString(string key, string defaultValue = "") { lock (s_Lock) { Load(); return s_Strings.TryGetValue(key, out string v) ? v : defaultValue; } }
        public static bool HasKey(string key) { lock (s_Lock) { Load(); return s_Ints.ContainsKey(key) || s_Strings.ContainsKey(key); } }
        public static void DeleteKey(string key) { lock (s_Lock) { Load(); if (s_Ints.Remove(key) | s_Strings.Remove(key)) s_Dirty = true; } }
        public static void Save() { lock (s_Lock) { Load(); Write(); } }
    }

    /// <summary>
    /// Unity's JSON rules: public fields and [SerializeField] fields (not readonly, not [NonSerialized]) of the
    /// object and of nested [Serializable] classes/structs; arrays and List&lt;T&gt; of those; enums as numbers;
    /// Unity's value types (Vector3, Color, ...) by their fields; null strings, arrays and objects as empty ones.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, t, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using (JsonDocument doc = Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object target = NewInstance(type);
                return ReadObject(doc.RootElement, target, type, 0);
            }
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 512 }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // ---------------- schema ----------------
        enum Kind { Unsupported, Bool, Integer, Float, Double, String, Char, Enum, ObjectRef, Composite, Array, List }

        static readonly Dictionary<Type, Kind> s_Kinds = new Dictionary<Type, Kind>();
        static readonly Dictionary<Type, Member[]> s_Fields = new Dictionary<Type, Member[]>();

        static Kind KindOf(Type t)
        {
            lock (s_Kinds)
            {
                if (s_Kinds.TryGetValue(t, out Kind k)) return k;
                s_Kinds[t] = Kind.Unsupported;  // guards recursion
                k = Classify(t);
                s_Kinds[t] = k;
                return k;
            }
        }

        static Kind Classify(Type t)
        {
            if (t == typeof(bool)) return Kind.Bool;
            if (t == typeof(float)) return Kind.Float;
            if (t == typeof(double)) return Kind.Double;
            if (t == typeof(string)) return Kind.String;
            if (t == typeof(char)) return Kind.Char;
            if (t.IsEnum) return Kind.Enum;
            if (t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte))
                return Kind.Integer;
            if (typeof(Object).IsAssignableFrom(t)) return Kind.ObjectRef;
            if (t.IsArray)
            {
                if (t.GetArrayRank() != 1) return Kind.Unsupported;
                Type e = t.GetElementType();
                return IsElement(e) ? Kind.Array : Kind.Unsupported;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return IsElement(t.GetGenericArguments()[0]) ? Kind.List : Kind.Unsupported;
            if (t.IsInterface || t.IsAbstract || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || t.ContainsGenericParameters) return Kind.Unsupported;
            string ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.")) return Kind.Unsupported;
            if (ns == "UnityEngine" && t.IsValueType) return Kind.Composite;
            if (t.IsDefined(typeof(SerializableAttribute), false)) return Kind.Composite;
            return Kind.Unsupported;
        }

        static bool IsElement(Type e)
        {
            if (e.IsArray || (e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>))) return false;
            return KindOf(e) != Kind.Unsupported;
        }

        /// <summary>One serialized member: a field, or a property of a Unity value type that keeps private storage.</summary>
        sealed class Member
        {
            public string Name; public Type Type; public FieldInfo Field; public PropertyInfo Property;
            public object Get(object o) { return Field != null ? Field.GetValue(o) : Property.GetValue(o); }
            public void Set(object o, object v) { if (Field != null) Field.SetValue(o, v); else Property.SetValue(o, v); }
        }

        // Unity value types whose serialized names are not public fields here: (serialized name, property).
        static readonly Dictionary<string, string[]> s_UnityStructProperties = new Dictionary<string, string[]>
        {
            { "Rect", new[] { "x", "x", "y", "y", "width", "width", "height", "height" } },
            { "Vector2Int", new[] { "x", "x", "y", "y" } },
            { "Bounds", new[] { "m_Center", "center", "m_Extent", "extents" } },
        };

        static Member[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out Member[] members)) return members;
                var list = new List<Member>();
                bool unityStruct = type.IsValueType && type.Namespace == "UnityEngine" && !type.IsDefined(typeof(SerializableAttribute), false);
                if (unityStruct && s_UnityStructProperties.TryGetValue(type.Name, out string[] map))
                {
                    for (int i = 0; i < map.Length; i += 2)
                    {
                        PropertyInfo pi = type.GetProperty(map[i + 1], BindingFlags.Instance | BindingFlags.Public);
                        if (pi != null && pi.CanRead && pi.CanWrite && KindOf(pi.PropertyType) != Kind.Unsupported)
                            list.Add(new Member { Name = map[i], Type = pi.PropertyType, Property = pi });
                    }
                }
                else
                {
                    var chain = new List<Type>();
                    for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                         && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                        chain.Add(t);
                    chain.Reverse();
                    foreach (Type t in chain)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                            if (unityStruct ? !f.IsPublic : (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                            if (KindOf(f.FieldType) == Kind.Unsupported) continue;
                            list.Add(new Member { Name = f.Name, Type = f.FieldType, Field = f });
                        }
                }
                members = list.ToArray();
                s_Fields[type] = members;
                return members;
            }
        }

        static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return c != null ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---------------- writing ----------------
        static void Indent(StringBuilder sb, bool pretty, int level)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', level * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int level)
        {
            if (obj is ISerializationCallbackReceiver r) r.OnBeforeSerialize();
            Member[] fields = level > MaxDepth ? Array.Empty<Member>() : FieldsOf(type);
            sb.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Indent(sb, pretty, level + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].Get(obj), fields[i].Type, pretty, level + 1);
            }
            if (fields.Length > 0) Indent(sb, pretty, level);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int level)
        {
            switch (KindOf(type))
            {
                case Kind.Bool: sb.Append((bool)v ? "true" : "false"); break;
                case Kind.Integer: sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
                case Kind.Float: WriteFloat(sb, (float)v); break;
                case Kind.Double: WriteDouble(sb, (double)v); break;
                case Kind.Char: sb.Append(((int)(char)v).ToString(CultureInfo.InvariantCulture)); break;
                case Kind.Enum: sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); break;
                case Kind.String: WriteString(sb, (string)v ?? ""); break;
                case Kind.ObjectRef:
                    sb.Append(pretty ? "{\n" : "{");
                    if (pretty) sb.Append(' ', (level + 1) * 4);
                    sb.Append(pretty ? "\"instanceID\": " : "\"instanceID\":");
                    sb.Append(Object.IsNullOrDestroyed((Object)v) ? 0 : ((Object)v).GetInstanceID());
                    Indent(sb, pretty, level);
                    sb.Append('}');
                    break;
                case Kind.Composite:
                    if (v == null) v = level > MaxDepth ? null : NewInstance(type);
                    if (v == null) { sb.Append("{}"); break; }
                    WriteObject(sb, v, type, pretty, level);
                    break;
                case Kind.Array:
                case Kind.List:
                    {
                        Type et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                        IList list = v as IList;
                        sb.Append('[');
                        int n = list == null ? 0 : list.Count;
                        for (int i = 0; i < n; i++)
                        {
                            if (i > 0) sb.Append(',');
                            Indent(sb, pretty, level + 1);
                            WriteValue(sb, list[i], et, pretty, level + 1);
                        }
                        if (n > 0) Indent(sb, pretty, level);
                        sb.Append(']');
                        break;
                    }
                default: sb.Append("null"); break;
            }
        }

        static void WriteFloat(StringBuilder sb, float f)
        {
            if (float.IsNaN(f)) { sb.Append("\"NaN\""); return; }
            if (float.IsInfinity(f)) { sb.Append(f > 0 ? "\"Infinity\"" : "\"-Infinity\""); return; }
            AppendNumber(sb, f.ToString("R", CultureInfo.InvariantCulture));
        }

        static void WriteDouble(StringBuilder sb, double d)
        {
            if (double.IsNaN(d)) { sb.Append("\"NaN\""); return; }
            if (double.IsInfinity(d)) { sb.Append(d > 0 ? "\"Infinity\"" : "\"-Infinity\""); return; }
            AppendNumber(sb, d.ToString("R", CultureInfo.InvariantCulture));
        }

        static void AppendNumber(StringBuilder sb, string s)
        {
            int e = s.IndexOf('E');
            if (e >= 0) { sb.Append(s.Replace("E+", "e").Replace("E", "e")); return; }
            sb.Append(s);
            if (s.IndexOf('.') < 0) sb.Append(".0");
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------- reading ----------------
        static object ReadObject(JsonElement e, object target, Type type, int level)
        {
            if (level <= MaxDepth)
                foreach (Member f in FieldsOf(type))
                {
                    if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                    object current = f.Get(target);
                    if (TryRead(v, f.Type, current, level + 1, out object value)) f.Set(target, value);
                }
            if (target is ISerializationCallbackReceiver r) r.OnAfterDeserialize();
            return target;
        }

        static bool TryRead(JsonElement v, Type type, object current, int level, out object value)
        {
            value = null;
            switch (KindOf(type))
            {
                case Kind.Bool:
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                    if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; }
                    return false;
                case Kind.Integer:
                case Kind.Char:
                case Kind.Enum:
                    {
                        if (type.IsEnum && v.ValueKind == JsonValueKind.String)
                        {
                            try { value = Enum.Parse(type, v.GetString(), true); return true; } catch (Exception) { return false; }
                        }
                        if (v.ValueKind != JsonValueKind.Number) return false;
                        Type it = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                        object n;
                        if (it == typeof(ulong)) n = v.TryGetUInt64(out ulong u) ? u : (ulong)v.GetDouble();
                        else n = v.TryGetInt64(out long x) ? x : (long)v.GetDouble();
                        try
                        {
                            if (type.IsEnum) value = Enum.ToObject(type, n);
                            else if (type == typeof(char)) value = (char)Convert.ToInt64(n, CultureInfo.InvariantCulture);
                            else value = Convert.ChangeType(n, type, CultureInfo.InvariantCulture);
                            return true;
                        }
                        catch (OverflowException) { return false; }
                    }
                case Kind.Float:
                    {
                        if (!ReadDouble(v, out double d)) return false;
                        value = (float)d; return true;
                    }
                case Kind.Double:
                    {
                        if (!ReadDouble(v, out double d)) return false;
                        value = d; return true;
                    }
                case Kind.String:
                    if (v.ValueKind == JsonValueKind.String) { value = v.GetString(); return true; }
                    if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetRawText(); return true; }
                    return false;
                case Kind.ObjectRef:
                    return false;
                case Kind.Composite:
                    {
                        if (v.ValueKind != JsonValueKind.Object) return false;
                        object target = current ?? NewInstance(type);
                        value = ReadObject(v, target, type, level);
                        return true;
                    }
                case Kind.Array:
                case Kind.List:
                    {
                        if (v.ValueKind != JsonValueKind.Array) return false;
                        Type et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                        int n = v.GetArrayLength();
                        IList list;
                        if (type.IsArray) list = Array.CreateInstance(et, n);
                        else list = (IList)Activator.CreateInstance(type, n);
                        int i = 0;
                        bool composite = KindOf(et) == Kind.Composite;
                        foreach (JsonElement item in v.EnumerateArray())
                        {
                            object ev;
                            if (!TryRead(item, et, null, level, out ev)) ev = composite ? NewInstance(et) : (et.IsValueType ? Activator.CreateInstance(et) : (et == typeof(string) ? "" : null));
                            if (type.IsArray) list[i] = ev; else list.Add(ev);
                            i++;
                        }
                        value = list;
                        return true;
                    }
            }
            return false;
        }

        static bool ReadDouble(JsonElement v, out double d)
        {
            d = 0;
            if (v.ValueKind == JsonValueKind.Number) { d = v.GetDouble(); return true; }
            if (v.ValueKind == JsonValueKind.String)
            {
                string s = v.GetString();
                if (s == "NaN") { d = double.NaN; return true; }
                if (s == "Infinity") { d = double.PositiveInfinity; return true; }
                if (s == "-Infinity") { d = double.NegativeInfinity; return true; }
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            return false;
        }
    }
}
