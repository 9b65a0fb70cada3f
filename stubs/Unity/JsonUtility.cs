// Stand-in for UnityEngine.JsonUtility: JSON to and from an object's public and [SerializeField]
// fields (not properties, not [NonSerialized]): numbers, bools, strings, enums (as numbers; names
// are read too), arrays and List<T>, nested [Serializable] classes and structs, Unity's value
// types. Missing JSON keys leave fields as they are; null nested objects are written as empty ones.
// An engine object given by name reads as its blank placeholder (see Placeholders.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint ? 0 : -1, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Activator.CreateInstance(type, true);
            using (JsonDocument doc = Parse(json)) obj = ReadObject(doc.RootElement, obj, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("Cannot overwrite a value type.");
            using JsonDocument doc = Parse(json);
            ReadObject(doc.RootElement, objectToOverwrite, 0);
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static FieldInfo[] Fields(Type type) => Object.SerializedFields(type, all: false);

        // ---- reading --------------------------------------------------------------------------

        static object ReadObject(JsonElement e, object target, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object) return target;
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                if (!Supported(f.FieldType)) continue;
                f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target), depth + 1));
            }
            return target;
        }

        static object ReadValue(JsonElement v, Type type, object current, int depth)
        {
            if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? "" : v.GetRawText();
            if (type == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (type.IsEnum)
            {
                if (v.ValueKind == JsonValueKind.String && Enum.TryParse(type, v.GetString(), true, out object named)) return named;
                return Enum.ToObject(type, v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0L);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                double d = v.ValueKind switch
                {
                    JsonValueKind.Number => v.GetDouble(),
                    JsonValueKind.True => 1,
                    JsonValueKind.String when double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) => s,
                    _ => 0,
                };
                if (type == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) return l;
                if (type == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul)) return ul;
                if (type == typeof(char)) return v.ValueKind == JsonValueKind.String && v.GetString().Length > 0 ? v.GetString()[0] : (char)d;
                return Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray)
            {
                Type et = type.GetElementType();
                if (v.ValueKind != JsonValueKind.Array) return Array.CreateInstance(et, 0);
                var arr = Array.CreateInstance(et, v.GetArrayLength());
                int i = 0;
                foreach (JsonElement item in v.EnumerateArray()) arr.SetValue(ReadValue(item, et, null, depth + 1), i++);
                return arr;
            }
            if (IsList(type))
            {
                Type et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (v.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in v.EnumerateArray()) list.Add(ReadValue(item, et, null, depth + 1));
                return list;
            }
            // A JSON string here gives a blank placeholder found by that name; Unity's JsonUtility
            // does not look engine objects up by name from a string.
            if (typeof(Object).IsAssignableFrom(type)) return v.ValueKind == JsonValueKind.String ? Resources.Placeholder(v.GetString(), type) : current;
            object obj = current ?? Activator.CreateInstance(type, true);
            return ReadObject(v, obj, depth);
        }

        // ---- writing --------------------------------------------------------------------------

        static void WriteObject(StringBuilder sb, object obj, int indent, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                // Fields that hold an engine object are left out of the JSON here; Unity's
                // JsonUtility writes them as an object holding the instance ID.
                if (!Supported(f.FieldType) || typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, indent, 1);
                WriteString(sb, f.Name);
                sb.Append(indent >= 0 ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, indent < 0 ? -1 : indent + 1, depth + 1);
            }
            if (!first) NewLine(sb, indent, 0);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object value, Type type, int indent, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { sb.Append(Number((float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture))); return; }
            if (type == typeof(double)) { sb.Append(Number((double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture))); return; }
            if (type == typeof(char)) { WriteString(sb, value.ToString()); return; }
            if (type.IsPrimitive || type == typeof(decimal)) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || IsList(type))
            {
                Type et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value != null)
                    foreach (object item in (IList)value)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, indent, 1);
                        WriteValue(sb, item, et, indent < 0 ? -1 : indent + 1, depth + 1);
                    }
                if (!first) NewLine(sb, indent, 0);
                sb.Append(']');
                return;
            }
            if (depth > 10) { sb.Append("{}"); return; }
            WriteObject(sb, value ?? Activator.CreateInstance(type, true), indent, depth);
        }

        static string Number(double d, string text) => double.IsFinite(d) ? text : "0";

        static void NewLine(StringBuilder sb, int indent, int extra)
        {
            if (indent < 0) return;
            sb.Append('\n').Append(' ', (indent + extra) * 4);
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
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>What Unity serializes: primitives, strings, enums, arrays/lists of those and
        /// [Serializable] classes and structs (Unity's own value types included).</summary>
        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType());
            if (IsList(t)) return Supported(t.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsGenericType || t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
