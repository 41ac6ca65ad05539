// Stand-in for the engine's Unity.Options library, written from this project's calls: fills the
// public static fields of an options class from `--kebab-case-name=value` arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Unity.Options
{
    public static class OptionsParser
    {
        /// <summary>
        /// Every field is reset first, so each parse stands alone. A bool is set by its bare flag
        /// (or =true/false), an array collects the repeated option, an enum is read by name; case
        /// is ignored. An unknown option or a missing value throws ArgumentException.
        /// </summary>
        public static void Parse(Type optionsType, string[] args)
        {
            var fields = optionsType.GetFields(BindingFlags.Public | BindingFlags.Static);
            var values = new Dictionary<FieldInfo, List<string>>();
            foreach (var field in fields)
                field.SetValue(null, null);

            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                var name = separator < 0 ? arg : arg.Substring(0, separator);
                var field = fields.FirstOrDefault(f => string.Equals("--" + OptionName(f), name, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                    throw new ArgumentException($"Unknown option `{arg}`");
                if (separator < 0 && field.FieldType != typeof(bool))
                    throw new ArgumentException($"Option `{name}` needs a value");
                if (!values.TryGetValue(field, out var list))
                    values[field] = list = new List<string>();
                list.Add(separator < 0 ? "true" : arg.Substring(separator + 1));
            }

            foreach (var pair in values)
            {
                var type = pair.Key.FieldType;
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(type.GetElementType(), pair.Value.Count);
                    for (var i = 0; i < array.Length; i++)
                        array.SetValue(Convert(type.GetElementType(), pair.Value[i]), i);
                    pair.Key.SetValue(null, array);
                }
                else
                    pair.Key.SetValue(null, Convert(type, pair.Value.Last()));
            }
        }

        static string OptionName(FieldInfo field)
        {
            return Regex.Replace(field.Name, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant();
        }

        static object Convert(Type type, string value)
        {
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            if (type == typeof(bool))
                return bool.Parse(value);
            return value;
        }
    }
}
