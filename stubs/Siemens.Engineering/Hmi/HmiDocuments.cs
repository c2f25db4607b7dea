// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the shared Comfort HMI export/import of single objects as plain XML files and CreateFrom.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering.Hmi
{
    internal static class HmiDocuments
    {
        /// <summary>Writes the object as a plain XML file (ModelFile) in a small document element.</summary>
        internal static void Export(EngineeringObject item, FileInfo path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            Directory.CreateDirectory(path.DirectoryName);
            new XDocument(new XElement("Document", ModelFile.Write(item))).Save(path.FullName);
        }

        /// <summary>Reads an export file and checks that it holds an object of the given type.</summary>
        internal static T Read<T>(FileInfo path, IEngineeringObject parent) where T : EngineeringObject
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            var element = ModelFile.LoadXml(path).Root?.Element("Object");
            var type = element == null ? null : typeof(ModelFile).Assembly.GetType((string)element.Attribute("Type") ?? string.Empty);
            if (type == null || !typeof(T).IsAssignableFrom(type))
            {
                throw new EngineeringException($"The file '{path.Name}' holds no {typeof(T).Name}.");
            }
            try
            {
                return (T)ModelFile.Read(element, parent);
            }
            catch (Exception e) when (!(e is EngineeringException))
            {
                throw new EngineeringException($"The file '{path.Name}' can not be read: {e.Message}");
            }
        }

        /// <summary>Imports the object of the file into the composition; a name in use needs Override.</summary>
        internal static T Import<T>(Composition<T> composition, FileInfo path, ImportOptions options) where T : EngineeringObject
        {
            var item = Read<T>(path, composition.Owner);
            if (string.IsNullOrEmpty(item.NameValue))
            {
                throw new EngineeringException($"The {typeof(T).Name} in '{path.Name}' has no name.");
            }
            if (composition.Find(item.NameValue) != null && (options & ImportOptions.Override) == 0)
            {
                throw new EngineeringException($"An object with the name '{item.NameValue}' already exists; import it with the option Override.");
            }
            return composition.Add(item);
        }

        /// <summary>Creates a copy of the object of the given type that the source (master copy, type version) holds.</summary>
        internal static T CreateFrom<T>(Composition<T> composition, EngineeringObject source) where T : EngineeringObject
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            var content = source as T ?? source.Descendants().OfType<T>().FirstOrDefault();
            if (content == null)
            {
                throw new EngineeringException($"'{source}' holds no {typeof(T).Name}.");
            }
            if (composition.Find(content.NameValue) != null)
            {
                throw new EngineeringException($"An object with the name '{content.NameValue}' already exists.");
            }
            return composition.Add(source is Library.Types.LibraryTypeVersion version
                ? (T)version.CreateInstanceCopy(composition.Owner)
                : ModelFile.Copy(content, composition.Owner));
        }
    }
}
