// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Writes a tree of stand-in objects as plain XML and reads it back: the project file, the library
// file and the export files of the stand-in all use it; also the checks of the files an open or an
// import is given.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    internal static class ModelFile
    {
        internal static XElement Write(EngineeringObject item)
        {
            var element = new XElement("Object", new XAttribute("Type", item.GetType().FullName));
            foreach (var attribute in item.Attributes)
            {
                var text = ToText(attribute.Value);
                if (text != null)
                {
                    element.Add(new XElement("Attribute", new XAttribute("Name", attribute.Key),
                        new XAttribute("Type", attribute.Value.GetType().FullName), text));
                }
            }
            foreach (var child in item.Children)
            {
                element.Add(new XElement("Child", new XAttribute("Key", child.Key), Write(child.Value)));
            }
            foreach (var composition in item.Compositions)
            {
                element.Add(new XElement("Composition", new XAttribute("Key", composition.Key),
                    new XAttribute("Type", composition.Value.GetType().FullName),
                    composition.Value.Items.Select(Write)));
            }
            return element;
        }

        internal static EngineeringObject Read(XElement element, IEngineeringObject parent)
        {
            var item = (EngineeringObject)Activator.CreateInstance(FindType((string)element.Attribute("Type")), true);
            item.Parent = parent;
            Fill(item, element);
            return item;
        }

        /// <summary>Replaces the attributes, children and compositions of the object by those of the element.</summary>
        internal static void Fill(EngineeringObject item, XElement element)
        {
            foreach (var attribute in element.Elements("Attribute"))
            {
                item.Attributes[(string)attribute.Attribute("Name")] = FromText(FindType((string)attribute.Attribute("Type")), attribute.Value);
            }
            foreach (var child in element.Elements("Child"))
            {
                item.Children[(string)child.Attribute("Key")] = Read(child.Element("Object"), item);
            }
            foreach (var compositionElement in element.Elements("Composition"))
            {
                var composition = (CompositionBase)Activator.CreateInstance(FindType((string)compositionElement.Attribute("Type")), true);
                composition.Owner = item;
                item.Compositions[(string)compositionElement.Attribute("Key")] = composition;
                foreach (var itemElement in compositionElement.Elements("Object"))
                {
                    composition.AddItem(Read(itemElement, item));
                }
            }
        }

        /// <summary>Refuses a file to open that is not given or does not exist; kind names it in the messages ("project", "library").</summary>
        internal static void CheckFile(FileInfo path, string kind)
        {
            if (path == null)
            {
                throw new EngineeringException($"The {kind} file must be given.");
            }
            path.Refresh();
            if (!path.Exists)
            {
                throw new EngineeringException($"The {kind} file '{path.FullName}' does not exist.");
            }
        }

        /// <summary>Reads a file to open; a file that is no XML or whose root element is not accepted is not a file of the kind.</summary>
        internal static XElement Load(FileInfo path, string kind, Func<XElement, bool> accept)
        {
            XElement element;
            try
            {
                element = XElement.Load(path.FullName);
            }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
                throw new EngineeringException($"The file '{path.FullName}' is not a {kind} file: {e.Message}");
            }
            if (!accept(element))
            {
                throw new EngineeringException($"The file '{path.FullName}' is not a {kind} file.");
            }
            return element;
        }

        /// <summary>Reads an XML file given to an import; a missing or unreadable file is refused.</summary>
        internal static XDocument LoadXml(FileInfo path)
        {
            if (path == null || !path.Exists)
            {
                throw new EngineeringException($"The file '{path?.FullName}' does not exist.");
            }
            try
            {
                return XDocument.Load(path.FullName);
            }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
                throw new EngineeringException($"The file '{path.FullName}' is no XML file: {e.Message}");
            }
        }

        /// <summary>A copy of the object under a new parent.</summary>
        internal static T Copy<T>(T item, IEngineeringObject parent) where T : EngineeringObject
        {
            return (T)Read(Write(item), parent);
        }

        private static Type FindType(string name)
        {
            return typeof(ModelFile).Assembly.GetType(name) ?? Type.GetType(name, true);
        }

        /// <summary>The text of a value as the stand-in's files hold it; null for a value no file holds.</summary>
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case DateTime time:
                    return time.ToString("o", CultureInfo.InvariantCulture);
                case byte[] bytes:
                    return Convert.ToBase64String(bytes);
                case Enum _:
                case Guid _:
                case Version _:
                    return value.ToString();
                case IConvertible convertible:
                    return convertible.ToString(CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>The value of the type that a text written by ToText stands for.</summary>
        internal static object FromText(Type type, string text, bool ignoreCase = false)
        {
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(byte[]))
            {
                return Convert.FromBase64String(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, ignoreCase);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (type == typeof(Version))
            {
                return Version.Parse(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>FromText for a value of an import file: a text that does not fit the type is refused.</summary>
        internal static object FromImportText(Type type, string text, bool ignoreCase = false)
        {
            try
            {
                return FromText(type, text, ignoreCase);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                throw new EngineeringException($"The value '{text}' does not fit an attribute of type {type.Name}.");
            }
        }
    }
}
