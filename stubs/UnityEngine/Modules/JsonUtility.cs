// Stand-in for the Unity engine's JsonUtility, written for this project. Serializes what Unity
// serializes: public fields and [SerializeField] fields (not static, readonly or [NonSerialized])
// of [Serializable] classes and structs, the engine's structs (Vector3 {x,y,z}, Quaternion
// {x,y,z,w}, Color ...), primitives, strings, enums (as numbers), arrays and List<T>.
// Parsing uses System.Text.Json's JsonDocument for tokens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Writing walks the serialized fields of each value's runtime type recursively into a
    /// StringBuilder. Reading parses with JsonDocument and fills the fields of a new or given
    /// object, leaving alone any field the JSON does not name. Both directions share
    /// SerializedFields and Supported to decide which fields count.
    /// </summary>
    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var output = new StringBuilder();
            WriteObject(output, obj, prettyPrint, 0);
            return output.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Builds any type that has a parameterless constructor, even a MonoBehaviour or
            // ScriptableObject, which Unity refuses to create from JSON.
            object target = Create(type);
            FromJsonOverwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                    Fill(objectToOverwrite, document.RootElement);
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // ---- what is serialized ----

        static List<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var result = new List<FieldInfo>();
            foreach (Type t in chain)
                foreach (FieldInfo field in t.GetFields(Fields))
                {
                    if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) continue;
                    if (field.Name.EndsWith(">k__BackingField", StringComparison.Ordinal) && !field.IsDefined(typeof(SerializeField), true)) continue;
                    if (!Supported(field.FieldType)) continue;
                    result.Add(field);
                }
            return result;
        }

        static bool IsEngineStruct(Type type) => type.IsValueType && type.Namespace == "UnityEngine" && !type.IsEnum && !type.IsPrimitive;

        static bool IsComposite(Type type)
            => IsEngineStruct(type) || (!type.IsPrimitive && !type.IsEnum && type != typeof(string) && !type.IsArray
                && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)
                && type.IsDefined(typeof(SerializableAttribute), false) && !IsList(type));

        static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        static bool Supported(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            // Arrays and lists of arrays or lists pass because the element check recurses, whereas
            // Unity skips such nested collections.
            if (type.IsArray) return type.GetArrayRank() == 1 && Supported(type.GetElementType());
            if (IsList(type)) return Supported(ElementType(type));
            return IsComposite(type);
        }

        // ---- writing ----

        static void WriteObject(StringBuilder output, object value, bool pretty, int depth)
        {
            List<FieldInfo> fields = SerializedFields(value.GetType());
            output.Append('{');
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0) output.Append(',');
                NewLine(output, pretty, depth + 1);
                WriteString(output, fields[i].Name);
                output.Append(pretty ? ": " : ":");
                WriteValue(output, fields[i].FieldType, fields[i].GetValue(value), pretty, depth + 1);
            }
            if (fields.Count > 0) NewLine(output, pretty, depth);
            output.Append('}');
        }

        static void WriteValue(StringBuilder output, Type type, object value, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(output, (string)value ?? ""); return; }
            if (type == typeof(bool)) { output.Append((bool)value ? "true" : "false"); return; }
            if (type == typeof(float)) { WriteNumber(output, ((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { WriteNumber(output, ((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { output.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsEnum) { output.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { output.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var unityObject = value as Object;
                output.Append("{\"instanceID\":").Append(unityObject != null ? unityObject.GetInstanceID() : 0).Append('}');
                return;
            }
            if (type.IsArray || IsList(type))
            {
                Type element = ElementType(type);
                output.Append('[');
                int count = 0;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (count++ > 0) output.Append(',');
                        NewLine(output, pretty, depth + 1);
                        WriteValue(output, element, item, pretty, depth + 1);
                    }
                if (count > 0) NewLine(output, pretty, depth);
                output.Append(']');
                return;
            }
            WriteObject(output, value ?? Create(type), pretty, depth);
        }

        static void WriteNumber(StringBuilder output, string number)
        {
            if (number == "NaN" || number.Contains("∞") || number.Contains("Infinity")) output.Append('0');
            else output.Append(number);
        }

        static void NewLine(StringBuilder output, bool pretty, int depth)
        {
            if (!pretty) return;
            output.Append('\n').Append(' ', depth * 4);
        }

        static void WriteString(StringBuilder output, string value)
        {
            output.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': output.Append("\\\""); break;
                    case '\\': output.Append("\\\\"); break;
                    case '\n': output.Append("\\n"); break;
                    case '\r': output.Append("\\r"); break;
                    case '\t': output.Append("\\t"); break;
                    case '\b': output.Append("\\b"); break;
                    case '\f': output.Append("\\f"); break;
                    default:
                        if (c < 0x20) output.Append("\\u").Append(((int)c).ToString("x4"));
                        else output.Append(c);
                        break;
                }
            }
            output.Append('"');
        }

        // ---- reading ----

        static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            return Activator.CreateInstance(type, true);
        }

        static void Fill(object target, JsonElement json)
        {
            foreach (FieldInfo field in SerializedFields(target.GetType()))
                if (json.TryGetProperty(field.Name, out JsonElement value))
                    field.SetValue(target, Read(field.FieldType, value, field.GetValue(target)));
        }

        static object Read(Type type, JsonElement json, object current)
        {
            if (json.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
            if (type == typeof(bool)) return json.ValueKind == JsonValueKind.True || (json.ValueKind == JsonValueKind.Number && json.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, Number(json));
            if (type == typeof(float)) return (float)NumberDouble(json);
            if (type == typeof(double)) return NumberDouble(json);
            if (type == typeof(char)) return (char)Number(json);
            if (type.IsPrimitive) return Convert.ChangeType(Number(json), type, CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(type)) return null;
            if (type.IsArray || IsList(type))
            {
                Type element = ElementType(type);
                var items = new List<object>();
                if (json.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in json.EnumerateArray()) items.Add(Read(element, item, null));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            if (json.ValueKind != JsonValueKind.Object) return current;
            object result = Create(type);
            Fill(result, json);
            return result;
        }

        static long Number(JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.Number)
                return json.TryGetInt64(out long l) ? l : (long)json.GetDouble();
            if (json.ValueKind == JsonValueKind.String && long.TryParse(json.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out long s)) return s;
            if (json.ValueKind == JsonValueKind.True) return 1;
            return 0;
        }

        static double NumberDouble(JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.Number) return json.GetDouble();
            if (json.ValueKind == JsonValueKind.String && double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            return 0;
        }
    }
}
