// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Unified HMI documents: a plain YAML-like text ("<kind>:" then "  - Name: ..." items) written and read back.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Siemens.Engineering.HmiUnified
{
    internal static class UnifiedDocuments
    {
        internal const string Extension = ".hmi.yml";

        /// <summary>Writes the objects (name first, then their other attributes) as a document of the given kind.</summary>
        internal static void Write(string path, string kind, IEnumerable<EngineeringObject> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = new StringBuilder();
            text.Append(kind).Append(":\n");
            foreach (var item in items)
            {
                var prefix = "  - ";
                foreach (var attribute in item.Attributes.OrderBy(a => a.Key == "Name" ? 0 : 1))
                {
                    var value = ModelFile.ToText(attribute.Value);
                    if (value != null)
                    {
                        text.Append(prefix).Append(attribute.Key).Append(": ").Append(Quote(value)).Append('\n');
                        prefix = "    ";
                    }
                }
            }
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>Reads a document of the given kind: one attribute map per item.</summary>
        internal static List<Dictionary<string, string>> Read(string path, string kind)
        {
            if (!File.Exists(path))
            {
                throw new EngineeringException($"The document '{path}' does not exist.");
            }
            var lines = File.ReadAllLines(path).Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")).ToList();
            if (lines.Count == 0 || lines[0].Trim() != kind + ":")
            {
                throw new EngineeringException($"The document '{Path.GetFileName(path)}' holds no {kind}.");
            }
            var items = new List<Dictionary<string, string>>();
            foreach (var line in lines.Skip(1))
            {
                var entry = line.Trim();
                if (entry.StartsWith("- "))
                {
                    items.Add(new Dictionary<string, string>());
                    entry = entry.Substring(2).Trim();
                }
                var colon = entry.IndexOf(':');
                if (items.Count == 0 || colon <= 0)
                {
                    throw new EngineeringException($"The document '{Path.GetFileName(path)}' has a bad line: '{line}'.");
                }
                items[items.Count - 1][entry.Substring(0, colon).Trim()] = Unquote(entry.Substring(colon + 1).Trim());
            }
            return items;
        }

        /// <summary>Creates or updates, by name, one object of the composition per item read.</summary>
        internal static void Fill<T>(Composition<T> composition, IEnumerable<Dictionary<string, string>> items) where T : EngineeringObject
        {
            foreach (var values in items)
            {
                if (!values.TryGetValue("Name", out var name) || string.IsNullOrEmpty(name))
                {
                    throw new EngineeringException($"An item of the document has no name ({typeof(T).Name}).");
                }
                var item = composition.Find(name) ?? composition.CreateItem<T>(name);
                foreach (var pair in values)
                {
                    item.Attributes.TryGetValue(pair.Key, out var current);
                    item.Attributes[pair.Key] = current == null || current is string ? pair.Value : ModelFile.FromImportText(current.GetType(), pair.Value);
                }
                item.Modified();
            }
        }

        private static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        private static string Unquote(string text)
        {
            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"')
            {
                return text;
            }
            var result = new StringBuilder();
            for (var i = 1; i < text.Length - 1; i++)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length - 1)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
