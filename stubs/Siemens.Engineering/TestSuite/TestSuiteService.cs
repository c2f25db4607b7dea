// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// The test suite service of a project (application tests, system tests, style guide rule sets) and
// the plain XML files its test cases and rule sets are saved to and loaded from.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.TestSuite.ApplicationTest;
using Siemens.Engineering.TestSuite.StyleGuide;
using Siemens.Engineering.TestSuite.SystemTest;

namespace Siemens.Engineering.TestSuite
{
    public class TestSuiteService : EngineeringObject
    {
        internal TestSuiteService(EngineeringObject owner)
        {
            Parent = owner;
        }

        /// <summary>The test suite content of the project, kept as a child of the project.</summary>
        private TestSuiteData Data => (((EngineeringObject)Parent).Ancestor<ProjectBase>() ?? (EngineeringObject)Parent).Child<TestSuiteData>("TestSuite");

        public ApplicationTestGroup ApplicationTestGroup => Data.Child<ApplicationTestGroup>("ApplicationTestGroup");

        public SystemTestGroup SystemTestGroup => Data.Child<SystemTestGroup>("SystemTestGroup");

        public StyleGuideGroup StyleGuideGroup => Data.Child<StyleGuideGroup>("StyleGuideGroup");
    }

    internal sealed class TestSuiteData : EngineeringObject
    {
    }

    /// <summary>
    /// A test suite file of the stand-in: a root element "TestSuiteFile" holding the objects (test
    /// cases, system test cases or rule sets) in the model file form.
    /// </summary>
    internal static class TestSuiteFile
    {
        private const string RootName = "TestSuiteFile";

        internal static bool Save(EngineeringObject item, FileInfo path)
        {
            if (path == null)
            {
                throw new EngineeringException("No file given.");
            }
            if (path.Directory == null || !path.Directory.Exists)
            {
                throw new EngineeringException($"The directory of the file '{path.FullName}' does not exist.");
            }
            new XDocument(new XElement(RootName, ModelFile.Write(item))).Save(path.FullName);
            return true;
        }

        /// <summary>
        /// Creates the objects of the file in the composition; an object of a name in use replaces
        /// the existing one with ImportOptions.Override and is refused otherwise.
        /// </summary>
        internal static IList<T> Load<T>(Composition<T> composition, FileInfo path, ImportOptions importOptions) where T : EngineeringObject
        {
            var document = ModelFile.LoadXml(path);
            var elements = document.Root?.Name == RootName
                ? document.Root.Elements("Object").Where(element => (string)element.Attribute("Type") == typeof(T).FullName).ToList()
                : new List<XElement>();
            if (elements.Count == 0)
            {
                throw new EngineeringException($"The file '{path.FullName}' holds no {typeof(T).Name}.");
            }
            var loaded = new List<T>();
            foreach (var element in elements)
            {
                var item = (T)ModelFile.Read(element, composition.Parent);
                if (string.IsNullOrEmpty(item.NameValue))
                {
                    throw new EngineeringException($"A {typeof(T).Name} in the file '{path.FullName}' has no name.");
                }
                if (composition.Find(item.NameValue) != null && (importOptions & ImportOptions.Override) == 0)
                {
                    throw new EngineeringException($"A {typeof(T).Name} with the name '{item.NameValue}' already exists.");
                }
                loaded.Add(composition.Add(item));
            }
            return loaded;
        }
    }
}
