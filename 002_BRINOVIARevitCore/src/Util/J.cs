using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRINOVIA.Revit.Core.Util
{
    /// <summary>Small, null-tolerant helpers over System.Text.Json nodes.</summary>
    public static class J
    {
        /// <summary>Text of a node: a string as is, a number or bool invariant, an object or array as JSON; "" for null.</summary>
        public static string Str(JsonNode node)
        {
            if (node == null) return "";
            if (node is JsonValue v)
            {
                if (v.TryGetValue(out string s)) return s ?? "";
                if (v.TryGetValue(out bool b)) return b ? "true" : "false";
                if (TryNumber(v, out double d)) return d.ToString("R", CultureInfo.InvariantCulture);
            }
            return node.ToJsonString();
        }

        /// <summary>The first of the keys that is present with a non-null value, or null.</summary>
        public static JsonNode Pick(JsonNode node, params string[] keys)
        {
            if (!(node is JsonObject o)) return null;
            foreach (var k in keys)
                if (o.TryGetPropertyValue(k, out var v) && v != null) return v;
            return null;
        }

        /// <summary>Parses JSON text; null when the text is blank or not JSON.</summary>
        public static JsonNode Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return JsonNode.Parse(text); }
            catch (Exception) { return null; }
        }

        static readonly JsonSerializerOptions Indented = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver(),
        };

        public static string Serialize(JsonNode node, bool indent = false)
        {
            if (node == null) return "null";
            return node.ToJsonString(indent ? Indented : null);
        }

        /// <summary>true, a non-zero number, or "true"/"yes"/"on"/"1".</summary>
        public static bool Truthy(JsonNode node)
        {
            if (!(node is JsonValue v)) return false;
            if (v.TryGetValue(out bool b)) return b;
            if (v.TryGetValue(out string s))
            {
                s = (s ?? "").Trim().ToLowerInvariant();
                return s == "true" || s == "yes" || s == "on" || s == "1";
            }
            return TryNumber(v, out double d) && d != 0;
        }

        /// <summary>Null, JSON null or a blank string.</summary>
        public static bool IsBlank(JsonNode node)
        {
            if (node == null) return true;
            if (node is JsonValue v && v.TryGetValue(out string s)) return string.IsNullOrWhiteSpace(s);
            return false;
        }

        /// <summary>A JSON number, or a string holding one.</summary>
        public static bool TryNumber(JsonNode node, out double d)
        {
            d = 0;
            if (!(node is JsonValue v)) return false;
            if (v.TryGetValue(out string s))
                return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                       && !double.IsNaN(d) && !double.IsInfinity(d);
            if (v.TryGetValue(out bool _)) return false;
            if (v.TryGetValue(out d)) return true;
            if (v.TryGetValue(out long l)) { d = l; return true; }
            if (v.TryGetValue(out int i)) { d = i; return true; }
            if (v.TryGetValue(out decimal m)) { d = (double)m; return true; }
            if (v.TryGetValue(out float f)) { d = f; return true; }
            return v.TryGetValue(out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out d);
        }

        /// <summary>A number with no fractional part.</summary>
        public static bool IsInteger(JsonNode node, out long value)
        {
            value = 0;
            if (!TryNumber(node, out double d) || Math.Abs(d - Math.Round(d)) > 1e-9 || Math.Abs(d) > long.MaxValue / 2.0) return false;
            value = (long)Math.Round(d);
            return true;
        }

        /// <summary>A number rounded to <paramref name="places"/> decimals.</summary>
        public static JsonNode Num(double v, int places) => JsonValue.Create(Math.Round(v, places));

        public static JsonArray Array<T>(IEnumerable<T> items, Func<T, JsonNode> map)
        {
            var arr = new JsonArray();
            if (items != null) foreach (var x in items) arr.Add(map(x));
            return arr;
        }

        public static JsonArray Strings(IEnumerable<string> items) => Array(items, s => JsonValue.Create(s));

        public static byte[] Utf8(JsonNode node) => Encoding.UTF8.GetBytes(Serialize(node));
    }
}
