// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Shared helpers of the tag, technology object, watch/force table and unit stand-ins: SimaticML-shaped
// export and import of an object, instances from master copies and the services of PLC objects.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Siemens.Engineering.SW
{
    internal static class Sw2Objects
    {
        private const string Prefix = "Siemens.Engineering.";

        /// <summary>The SimaticML element name of an object type, e.g. "SW.Tags.PlcTagTable".</summary>
        internal static string ElementName(Type type)
        {
            return type.FullName.Substring(Prefix.Length);
        }

        /// <summary>
        /// Writes the object as a SimaticML-shaped document: the element named after the type, its
        /// attributes in an AttributeList and the items of its compositions in an ObjectList.
        /// </summary>
        internal static void Export(EngineeringObject item, FileInfo path, ExportOptions options)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (path.Directory != null && !path.Directory.Exists)
            {
                path.Directory.Create();
            }
            var document = new XDocument(new XElement("Document",
                new XElement("Engineering", new XAttribute("version", "V21")),
                ToElement(item, new int[1])));
            document.Save(path.FullName);
        }

        private static XElement ToElement(EngineeringObject item, int[] nextId)
        {
            var element = new XElement(ElementName(item.GetType()), new XAttribute("ID", (nextId[0]++).ToString(CultureInfo.InvariantCulture)));
            var attributes = new XElement("AttributeList");
            foreach (var attribute in item.Attributes)
            {
                var text = attribute.Value is bool flag ? (flag ? "true" : "false") : ModelFile.ToText(attribute.Value);
                if (text == null)
                {
                    continue;
                }
                attributes.Add(new XElement(attribute.Key, text));
            }
            element.Add(attributes);
            var objects = new XElement("ObjectList");
            foreach (var composition in item.Compositions)
            {
                foreach (var child in composition.Value.Items)
                {
                    var childElement = ToElement(child, nextId);
                    childElement.Add(new XAttribute("CompositionName", composition.Key));
                    objects.Add(childElement);
                }
            }
            if (objects.HasElements)
            {
                element.Add(objects);
            }
            return element;
        }

        /// <summary>
        /// Reads a document written by Export (or any SimaticML file of the same shape) and puts the
        /// object it holds into the composition; an object of the same name is replaced only with
        /// ImportOptions.Override.
        /// </summary>
        internal static T Import<T>(Composition<T> composition, FileInfo path, ImportOptions options) where T : EngineeringObject
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            var document = ModelFile.LoadXml(path);
            var name = ElementName(typeof(T));
            var element = document.Root?.Name.LocalName == name
                ? document.Root
                : document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            if (element == null)
            {
                throw new EngineeringException($"The file '{path.Name}' does not hold an object of the type {name}.");
            }
            var item = (T)FromElement(typeof(T), element);
            if (string.IsNullOrEmpty(item.NameValue))
            {
                throw new EngineeringException($"The object in the file '{path.Name}' has no name.");
            }
            if (composition.Find(item.NameValue) != null && !options.HasFlag(ImportOptions.Override))
            {
                throw new EngineeringException($"An object with the name '{item.NameValue}' already exists.");
            }
            return composition.Add(item);
        }

        private static EngineeringObject FromElement(Type type, XElement element)
        {
            var item = (EngineeringObject)Activator.CreateInstance(type, true);
            var attributes = element.Element("AttributeList");
            if (attributes != null)
            {
                foreach (var attribute in attributes.Elements())
                {
                    var key = attribute.Name.LocalName;
                    item.Attributes[key] = item.Attributes.TryGetValue(key, out var current) && current != null
                        ? ModelFile.FromImportText(current.GetType(), attribute.Value, true)
                        : attribute.Value;
                }
            }
            var objects = element.Element("ObjectList");
            if (objects != null)
            {
                foreach (var childElement in objects.Elements())
                {
                    var childType = typeof(Sw2Objects).Assembly.GetType(Prefix + childElement.Name.LocalName);
                    var composition = childType == null ? null : FindComposition(item, childType, (string)childElement.Attribute("CompositionName"));
                    if (composition != null)
                    {
                        composition.AddItem(FromElement(childType, childElement));
                    }
                }
            }
            return item;
        }

        /// <summary>The composition of the object that holds items of the given type.</summary>
        private static CompositionBase FindComposition(EngineeringObject item, Type itemType, string key)
        {
            var compositions = item.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => typeof(CompositionBase).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0)
                .Select(p => (CompositionBase)p.GetValue(item))
                .Where(c => c.ItemType.IsAssignableFrom(itemType))
                .ToList();
            return compositions.FirstOrDefault(c => key != null && item.Compositions.TryGetValue(key, out var keyed) && keyed == c)
                ?? compositions.FirstOrDefault();
        }

        /// <summary>A copy of the object of the given type that the master copy holds, put into the composition.</summary>
        internal static T CreateFrom<T>(Composition<T> composition, Library.MasterCopies.MasterCopy masterCopy) where T : EngineeringObject
        {
            if (masterCopy == null)
            {
                throw new ArgumentNullException(nameof(masterCopy));
            }
            var content = masterCopy.Descendants().OfType<T>().FirstOrDefault();
            if (content == null)
            {
                throw new EngineeringException($"The master copy does not hold an object of the type {ElementName(typeof(T))}.");
            }
            return composition.Add(ModelFile.Copy(content, composition.Parent));
        }

        /// <summary>The services a PLC object of these namespaces offers.</summary>
        internal static object CreateService(EngineeringObject owner, Type serviceType, bool compilable)
        {
            if (serviceType == typeof(CrossReference.CrossReferenceService))
            {
                return new CrossReference.CrossReferenceService(owner);
            }
            if (serviceType == typeof(FingerprintProvider))
            {
                return new FingerprintProvider(owner);
            }
            if (compilable && serviceType == typeof(Compiler.ICompilable))
            {
                return new Compiler.Compilable(owner);
            }
            return null;
        }
    }
}
