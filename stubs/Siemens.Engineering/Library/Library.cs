// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the libraries: the project library, global libraries (a folder <dir>/<name>/ with the
// library file <name>.al21, ModelFile XML of the library), their composition and infos, and library texts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;

namespace Siemens.Engineering.Library
{
    /// <summary>A library: the project library or a global library.</summary>
    public interface ILibrary
    {
    }

    /// <summary>The library of a project; its state is part of the project model.</summary>
    public class ProjectLibrary : EngineeringObject, ILibrary
    {
        internal ProjectLibrary()
        {
        }

        public LibraryTypeFolder TypeFolder => Child<LibraryTypeSystemFolder>("TypeFolder");

        public MasterCopyFolder MasterCopyFolder => Child<MasterCopySystemFolder>("MasterCopyFolder");

        /// <summary>
        /// Recursive: removes the versions of the selected types that are neither default, in work nor used,
        /// the selected types without any instance in the project, then the empty folders;
        /// OnlyEmptyDirectories: removes only the empty folders of the selection.
        /// </summary>
        public void CleanUpLibrary(IEnumerable<ILibraryTypeOrFolderSelection> selection, CleanUpMode mode)
        {
            LibraryOperations.CleanUp(selection, mode == CleanUpMode.OnlyEmptyDirectories, Ancestor<ProjectBase>());
        }

        public void ExportLibraryTexts(FileInfo path, Language sourceLanguage, IEnumerable<Language> targetLanguages)
        {
            LibraryTexts.Export(this, path, sourceLanguage, targetLanguages, null);
        }

        public void ExportLibraryTexts(FileInfo path, Language sourceLanguage, IEnumerable<Language> targetLanguages, IEnumerable<IEngineeringObject> exportObjects)
        {
            LibraryTexts.Export(this, path, sourceLanguage, targetLanguages, exportObjects);
        }

        public LibraryTextResult ImportLibraryTexts(FileInfo path, bool updateSourceLanguage)
        {
            return LibraryTexts.Import(this, path, updateSourceLanguage);
        }

        /// <summary>Gives the instances of the selected types in the scopes the name of their type.</summary>
        public void HarmonizeProject(IEnumerable<ILibraryTypeOrFolderSelection> selection, IEnumerable<IUpdateProjectScope> scopes, HarmonizeProjectOptions options)
        {
            LibraryOperations.Harmonize(LibraryOperations.SelectedTypes(selection), scopes);
        }

        /// <summary>Copies the selected types (released versions) into the target library, see LibraryOperations.UpdateLibrary.</summary>
        public void UpdateLibrary(IEnumerable<ILibraryTypeOrFolderSelection> selection, ILibrary targetLibrary, ForceUpdateMode forceUpdateMode, DeleteUnusedVersionsMode deleteUnusedVersionsMode, StructureConflictResolutionMode structureConflictResolutionMode)
        {
            LibraryOperations.UpdateLibrary(selection, targetLibrary, forceUpdateMode, deleteUnusedVersionsMode, structureConflictResolutionMode);
        }

        /// <summary>Brings the instances of the selected types in the scopes to the default version of their type.</summary>
        public void UpdateProject(IEnumerable<ILibraryTypeOrFolderSelection> selection, IEnumerable<IUpdateProjectScope> scopes, DeleteUnusedVersionsMode deleteUnusedVersionsMode)
        {
            var types = LibraryOperations.SelectedTypes(selection).ToList();
            LibraryOperations.UpdateInstances(types, scopes);
            LibraryOperations.DeleteUnusedVersions(types, Ancestor<ProjectBase>());
        }
    }

    /// <summary>
    /// A global library. A library the stand-in knows as a system library is a plain GlobalLibrary (read-only);
    /// created and opened libraries are UserGlobalLibrary objects.
    /// </summary>
    public class GlobalLibrary : EngineeringObject, ILibrary
    {
        internal const string FileExtension = ".al21";

        internal GlobalLibrary()
        {
            Attributes["Author"] = string.Empty;
            Attributes["IsReadOnly"] = true;
            Attributes["IsModified"] = false;
        }

        public string Name => NameValue;

        public string Author => Get<string>("Author");

        public bool IsModified => Get<bool>("IsModified");

        public bool IsReadOnly => Get<bool>("IsReadOnly");

        public FileInfo Path => Get<string>("Path") == null ? null : new FileInfo(Get<string>("Path"));

        public LibraryTypeFolder TypeFolder => Child<LibraryTypeSystemFolder>("TypeFolder");

        internal override void Modified()
        {
            Attributes["IsModified"] = true;
        }

        public void HarmonizeProject(IEnumerable<ILibraryTypeOrFolderSelection> selection, IEnumerable<IUpdateProjectScope> scopes, HarmonizeProjectOptions options)
        {
            var project = LibraryOperations.ProjectOf(scopes, this);
            var types = LibraryOperations.CopyTypes(LibraryOperations.SelectedTypes(selection), project.ProjectLibrary.TypeFolder,
                ForceUpdateMode.CopyAndUpdate, StructureConflictResolutionMode.CreateNew);
            LibraryOperations.Harmonize(types, scopes);
        }

        public void UpdateLibrary(IEnumerable<ILibraryTypeOrFolderSelection> selection, ILibrary targetLibrary, ForceUpdateMode forceUpdateMode, DeleteUnusedVersionsMode deleteUnusedVersionsMode, StructureConflictResolutionMode structureConflictResolutionMode)
        {
            LibraryOperations.UpdateLibrary(selection, targetLibrary, forceUpdateMode, deleteUnusedVersionsMode, structureConflictResolutionMode);
        }

        /// <summary>
        /// Copies the selected types into the project library of the project the scopes belong to (or of the
        /// primary project), then brings their instances in the scopes to the default versions.
        /// </summary>
        public void UpdateProject(IEnumerable<ILibraryTypeOrFolderSelection> selection, IEnumerable<IUpdateProjectScope> scopes, ForceUpdateMode forceUpdateMode, DeleteUnusedVersionsMode deleteUnusedVersionsMode, StructureConflictResolutionMode structureConflictResolutionMode)
        {
            var project = LibraryOperations.ProjectOf(scopes, this);
            var types = LibraryOperations.CopyTypes(LibraryOperations.SelectedTypes(selection), project.ProjectLibrary.TypeFolder,
                forceUpdateMode, structureConflictResolutionMode);
            LibraryOperations.UpdateInstances(types, scopes);
            LibraryOperations.DeleteUnusedVersions(types, project);
        }

        /// <summary>Writes the library file.</summary>
        internal void WriteFile(FileInfo file)
        {
            file.Directory.Create();
            new XDocument(Model()).Save(file.FullName);
            Attributes["IsModified"] = false;
        }

        /// <summary>The model of the library as its file holds it: not modified.</summary>
        internal XElement Model()
        {
            var modified = IsModified;
            Attributes["IsModified"] = false;
            var model = ModelFile.Write(this);
            Attributes["IsModified"] = modified;
            return model;
        }
    }

    public class UserGlobalLibrary : GlobalLibrary
    {
        internal UserGlobalLibrary()
        {
            Attributes["IsReadOnly"] = false;
        }

        public void Save()
        {
            if (IsReadOnly)
            {
                throw new EngineeringException($"The global library '{Name}' is opened read-only and cannot be saved.");
            }
            WriteFile(Path);
        }

        /// <summary>Closes the library (unsaved changes are dropped).</summary>
        public void Close()
        {
            (Parent as TiaPortal)?.GlobalLibraries.RemoveItem(this);
            Parent = null;
        }

        /// <summary>
        /// Packs the library folder into the zip file &lt;targetDirectory&gt;/&lt;targetName&gt;; its entries sit in a
        /// folder named like the library, with the library file holding the current state.
        /// </summary>
        public void Archive(DirectoryInfo targetDirectory, string targetName, LibraryArchivationMode mode)
        {
            ModelFolder.Pack(targetDirectory, targetName, mode == LibraryArchivationMode.Compressed || mode == LibraryArchivationMode.DiscardRestorableDataAndCompressed,
                Name, Path, FileExtension, Model());
        }

        /// <summary>Removes the versions of the selected types that are neither default nor in work, then the empty folders.</summary>
        public void CleanUpLibrary(IEnumerable<ILibraryTypeOrFolderSelection> selection)
        {
            LibraryOperations.CleanUp(selection, false, null);
        }

        public void ExportLibraryTexts(FileInfo path, Language sourceLanguage, IEnumerable<Language> targetLanguages)
        {
            LibraryTexts.Export(this, path, sourceLanguage, targetLanguages, null);
        }

        public void ExportLibraryTexts(FileInfo path, Language sourceLanguage, IEnumerable<Language> targetLanguages, IEnumerable<IEngineeringObject> exportObjects)
        {
            LibraryTexts.Export(this, path, sourceLanguage, targetLanguages, exportObjects);
        }

        public LibraryTextResult ImportLibraryTexts(FileInfo path, bool updateSourceLanguage)
        {
            return LibraryTexts.Import(this, path, updateSourceLanguage);
        }
    }

    /// <summary>A library the portal knows: an opened library or a system library of the stand-in.</summary>
    public class GlobalLibraryInfo : EngineeringObject
    {
        internal GlobalLibraryInfo()
        {
        }

        public string Name => NameValue;

        public FileInfo Path => new FileInfo(Get<string>("Path"));
    }

    /// <summary>The global libraries open in the portal.</summary>
    public class GlobalLibraryComposition : Composition<GlobalLibrary>
    {
        internal GlobalLibraryComposition()
        {
        }

        /// <summary>The folder in which the stand-in finds its system libraries (&lt;name&gt;/&lt;name&gt;.al21 or &lt;name&gt;.al21).</summary>
        internal static string SystemLibraryDirectory => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stand-in-system-libraries");

        /// <summary>The open libraries, then the system libraries found in SystemLibraryDirectory that are not open.</summary>
        public IList<GlobalLibraryInfo> GetGlobalLibraryInfos()
        {
            var infos = this.Where(library => library.Path != null)
                .Select(library => NewInfo(library.Name, library.Path.FullName))
                .ToList();
            var directory = new DirectoryInfo(SystemLibraryDirectory);
            if (directory.Exists)
            {
                var files = directory.EnumerateFiles("*" + GlobalLibrary.FileExtension)
                    .Concat(directory.EnumerateDirectories().SelectMany(folder => folder.EnumerateFiles("*" + GlobalLibrary.FileExtension)));
                foreach (var file in files.OrderBy(file => file.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    if (!infos.Any(info => string.Equals(info.Get<string>("Path"), file.FullName, StringComparison.OrdinalIgnoreCase)))
                    {
                        infos.Add(NewInfo(System.IO.Path.GetFileNameWithoutExtension(file.Name), file.FullName));
                    }
                }
            }
            return infos;
        }

        /// <summary>The open library of the info, or the system library it names, opened read-only.</summary>
        public GlobalLibrary Open(GlobalLibraryInfo info)
        {
            if (info == null)
            {
                throw new EngineeringException("The library info must be given.");
            }
            var path = info.Get<string>("Path");
            var open = FindOpen(path);
            if (open != null)
            {
                return open;
            }
            var element = Load(new FileInfo(path));
            var library = new GlobalLibrary();
            ModelFile.Fill(library, element);
            return Register(library, new FileInfo(path), true);
        }

        public UserGlobalLibrary Open(FileInfo path, OpenMode openMode)
        {
            CheckFile(path);
            if (!string.Equals(path.Extension, GlobalLibrary.FileExtension, StringComparison.OrdinalIgnoreCase))
            {
                throw new EngineeringException($"The library '{path.FullName}' must be opened with upgrade.");
            }
            return OpenFile(path, openMode);
        }

        /// <summary>Opens a library file; a file of an older version (.al&lt;NN&gt;, NN &lt; 21) is written as &lt;name&gt;.al21 beside it first.</summary>
        public UserGlobalLibrary OpenWithUpgrade(FileInfo path)
        {
            CheckFile(path);
            if (!string.Equals(path.Extension, GlobalLibrary.FileExtension, StringComparison.OrdinalIgnoreCase))
            {
                var upgraded = new FileInfo(System.IO.Path.ChangeExtension(path.FullName, GlobalLibrary.FileExtension));
                if (upgraded.Exists)
                {
                    throw new EngineeringException($"The upgraded library '{upgraded.FullName}' already exists.");
                }
                Load(path).Save(upgraded.FullName);
                path = upgraded;
            }
            return OpenFile(path, OpenMode.ReadWrite);
        }

        /// <summary>Unpacks an archive made by UserGlobalLibrary.Archive into targetDirectory and opens the library file in it.</summary>
        public UserGlobalLibrary RetrieveWithUpgrade(FileInfo archivePath, DirectoryInfo targetDirectory, OpenMode openMode)
        {
            var file = ModelFolder.Unpack(archivePath, targetDirectory, entry => IsLibraryFile(System.IO.Path.GetExtension(entry)), "library");
            return string.Equals(file.Extension, GlobalLibrary.FileExtension, StringComparison.OrdinalIgnoreCase)
                ? OpenFile(file, openMode)
                : OpenWithUpgrade(file);
        }

        /// <summary>Creates &lt;targetDirectory&gt;/&lt;name&gt;/&lt;name&gt;.al21; an existing folder is refused.</summary>
        public T Create<T>(DirectoryInfo targetDirectory, string name) where T : UserGlobalLibrary
        {
            var folder = ModelFolder.Create(this, targetDirectory, name, "library");
            var library = (T)Activator.CreateInstance(typeof(T), true);
            library.NameValue = name;
            library.Attributes["Author"] = Environment.UserName;
            var file = new FileInfo(System.IO.Path.Combine(folder.FullName, name + GlobalLibrary.FileExtension));
            Register(library, file, false);
            library.Save();
            return library;
        }

        private static GlobalLibraryInfo NewInfo(string name, string path)
        {
            var info = new GlobalLibraryInfo();
            info.NameValue = name;
            info.Attributes["Path"] = path;
            return info;
        }

        private GlobalLibrary FindOpen(string path)
        {
            return this.FirstOrDefault(library => string.Equals(library.Get<string>("Path"), path, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsLibraryFile(string extension)
        {
            return extension != null && extension.Length > 3 && extension.StartsWith(".al", StringComparison.OrdinalIgnoreCase)
                && extension.Substring(3).All(char.IsDigit);
        }

        private static void CheckFile(FileInfo path)
        {
            ModelFile.CheckFile(path, "library");
            if (!IsLibraryFile(path.Extension))
            {
                throw new EngineeringException($"The file '{path.FullName}' is not a library file.");
            }
        }

        private static XElement Load(FileInfo path)
        {
            return ModelFile.Load(path, "library", root => (string)root.Attribute("Type") == typeof(GlobalLibrary).FullName
                || (string)root.Attribute("Type") == typeof(UserGlobalLibrary).FullName);
        }

        private UserGlobalLibrary OpenFile(FileInfo path, OpenMode openMode)
        {
            var open = FindOpen(path.FullName);
            if (open is UserGlobalLibrary openUserLibrary)
            {
                return openUserLibrary;
            }
            if (open != null)
            {
                throw new EngineeringException($"The library '{path.FullName}' is already open as a system library.");
            }
            var library = new UserGlobalLibrary();
            ModelFile.Fill(library, Load(path));
            return Register(library, path, openMode != OpenMode.ReadWrite);
        }

        private T Register<T>(T library, FileInfo path, bool readOnly) where T : GlobalLibrary
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(path.Name);
            if (Find(name) != null)
            {
                throw new EngineeringException($"A library with the name '{name}' is already open.");
            }
            library.NameValue = name;
            library.Attributes["Path"] = path.FullName;
            library.Attributes["IsReadOnly"] = readOnly;
            Add(library);
            library.Attributes["IsModified"] = false;
            return library;
        }
    }

    public enum LibraryArchivationMode
    {
        Compressed,
        DiscardRestorableDataAndCompressed
    }

    [Flags]
    public enum LibraryExportOptions
    {
        None = 0,
        Force = 1,
        IgnoreUnitSpecificDependencies = 2
    }

    /// <summary>The result of a library text import; Fail and Failed are the same value.</summary>
    public enum LibraryTextResultState
    {
        Success,
        Warning,
        Fail,
        Failed = Fail
    }

    public sealed class LibraryTextResult
    {
        internal LibraryTextResult(LibraryTextResultState state)
        {
            State = state;
        }

        public LibraryTextResultState State { get; }
    }

    /// <summary>
    /// Library texts: the multilingual texts (comments of types and versions) below the library or below the
    /// given objects, written as a tab-separated text file: a header "Path, source culture, target cultures…",
    /// then one line per text (its path in the model, then the texts).
    /// </summary>
    internal static class LibraryTexts
    {
        internal static void Export(EngineeringObject library, FileInfo path, Language sourceLanguage, IEnumerable<Language> targetLanguages, IEnumerable<IEngineeringObject> exportObjects)
        {
            if (path == null || sourceLanguage == null)
            {
                throw new EngineeringException("The file and the source language must be given.");
            }
            var cultures = new[] { sourceLanguage.Culture }.Concat((targetLanguages ?? Enumerable.Empty<Language>()).Select(language => language.Culture)).ToList();
            var roots = exportObjects == null ? new List<EngineeringObject> { library } : exportObjects.OfType<EngineeringObject>().ToList();
            var texts = roots.SelectMany(root => new[] { root }.Concat(root.Descendants())).OfType<MultilingualText>().Distinct();
            var lines = new List<string> { string.Join("\t", new[] { "Path" }.Concat(cultures.Select(culture => culture.Name))) };
            foreach (var text in texts)
            {
                lines.Add(string.Join("\t", new[] { ModelPath.Of(text) }.Concat(cultures.Select(culture => text.CellOf(culture)))));
            }
            path.Directory?.Create();
            File.WriteAllLines(path.FullName, lines, Encoding.UTF8);
        }

        /// <summary>Sets the target texts (and the source texts when asked) from a file written by Export.</summary>
        internal static LibraryTextResult Import(EngineeringObject library, FileInfo path, bool updateSourceLanguage)
        {
            if (path == null || !path.Exists)
            {
                throw new EngineeringException($"The file '{path?.FullName}' does not exist.");
            }
            var lines = File.ReadAllLines(path.FullName, Encoding.UTF8);
            var header = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            List<CultureInfo> cultures;
            try
            {
                cultures = header.Skip(1).Select(name => CultureInfo.GetCultureInfo(name)).ToList();
            }
            catch (CultureNotFoundException)
            {
                cultures = null;
            }
            if (header.Length < 2 || header[0] != "Path" || cultures == null)
            {
                return new LibraryTextResult(LibraryTextResultState.Fail);
            }
            var texts = library.Descendants().OfType<MultilingualText>().ToDictionary(text => ModelPath.Of(text), text => text);
            var state = LibraryTextResultState.Success;
            foreach (var line in lines.Skip(1).Where(line => line.Length > 0))
            {
                var cells = line.Split('\t');
                if (cells.Length != header.Length || !texts.TryGetValue(cells[0], out var text))
                {
                    state = LibraryTextResultState.Warning;
                    continue;
                }
                for (var i = updateSourceLanguage ? 0 : 1; i < cultures.Count; i++)
                {
                    text.SetFromCell(cultures[i], cells[i + 1]);
                }
            }
            return new LibraryTextResult(state);
        }
    }
}
