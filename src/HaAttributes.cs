using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ---------------------------------------------------------------------------
//  Home Assistant attribute readings
// ---------------------------------------------------------------------------

internal static class HaAttributes
{
    // A numeric attribute, when present with a numeric value
    public static double? NumberOf(JObject attributes, string key)
    {
        JToken token = attributes != null ? attributes[key] : null;
        // Numeric strings such as "21.5" are ignored; only JSON integers and floats count.
        return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            ? token.Value<double?>() : null;
    }

    // A textual attribute, when present with a string value
    public static string TextOf(JObject attributes, string key)
    {
        JToken token = attributes != null ? attributes[key] : null;
        return token != null && token.Type == JTokenType.String ? token.Value<string>() : null;
    }

    // An array attribute, its text entries in order
    public static List<string> ListOf(JObject attributes, string key)
    {
        List<string> values = new List<string>();
        JArray array = attributes != null ? attributes[key] as JArray : null;
        // Booleans, objects and nulls in the array are skipped; numbers keep their JSON text, e.g.
        // 1.5 stays "1.5".
        if (array != null) foreach (JToken item in array)
            if (item.Type == JTokenType.String || item.Type == JTokenType.Integer
                || item.Type == JTokenType.Float)
                values.Add(item.ToString());
        return values;
    }

    // A machine value shown to the user: "heat_cool" becomes "Heat & Cool",
    // every other underscore becomes a space, and the first letter is
    // capitalised
    public static string Label(string option)
    {
        if (string.IsNullOrEmpty(option)) return "";
        // Checked before the underscore replacement, which would otherwise give "Heat cool".
        if (option == "heat_cool") return "Heat & Cool";
        string text = option.Replace('_', ' ');
        // Only the first character changes: "fan_only" becomes "Fan only".
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    // A list of machine values as an options list's (value, label) pairs, in
    // Home Assistant's own order
    public static List<KeyValuePair<string, string>> Options(List<string> options)
    {
        List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
        foreach (string option in options) pairs.Add(new KeyValuePair<string, string>(option, Label(option)));
        return pairs;
    }

    // The named capability attributes, present on the entity, as one JSON
    // document
    public static string CapabilitiesOf(JObject attributes, string[] keys)
    {
        JObject capabilities = new JObject();
        if (attributes != null) foreach (string key in keys)
        {
            JToken value = attributes[key];
            // Explicit JSON nulls are dropped like absent keys, so the document holds only present
            // values; no attributes give "{}".
            if (value != null && value.Type != JTokenType.Null) capabilities[key] = value;
        }
        return capabilities.ToString(Formatting.None);
    }
}
