// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the library types: type folders, types, type versions (in work / committed, default,
// content object as child "Content") and their instances (objects whose attribute "LibraryTypeVersionGuid"
// holds the Guid of a version of the project library).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Siemens.Engineering.Library.Types
{
    /// <summary>A type or a type folder that can be selected for a library operation.</summary>
    public interface ILibraryTypeOrFolderSelection
    {
    }

    /// <summary>A part of a project (a PLC software) that library updates may change.</summary>
    public interface IUpdateProjectScope
    {
    }

    /// <summary>A part of a project (a PLC software) in which instances of types are searched.</summary>
    public interface IInstanceSearchScope
    {
    }

    public abstract class LibraryTypeFolder : EngineeringObject, ILibraryTypeOrFolderSelection
    {
        internal LibraryTypeFolder()
        {
        }

        public string Name => NameValue;

        public LibraryTypeComposition Types => Composition<LibraryTypeComposition>("Types");

        public LibraryTypeUserFolderComposition Folders => Composition<LibraryTypeUserFolderComposition>("Folders");
    }

    /// <summary>The root type folder of a library (it has no name).</summary>
    public class LibraryTypeSystemFolder : LibraryTypeFolder
    {
        internal LibraryTypeSystemFolder()
        {
        }
    }

    public class LibraryTypeUserFolder : LibraryTypeFolder
    {
        internal LibraryTypeUserFolder()
        {
        }

        /// <summary>Deletes the folder with everything in it.</summary>
        public void Delete()
        {
            RemoveFromParent();
        }
    }

    public class LibraryTypeUserFolderComposition : Composition<LibraryTypeUserFolder>
    {
        internal LibraryTypeUserFolderComposition()
        {
        }

        public LibraryTypeUserFolder Create(string name)
        {
            return CreateItem<LibraryTypeUserFolder>(name);
        }
    }

    public class LibraryType : EngineeringObject, ILibraryTypeOrFolderSelection
    {
        internal LibraryType()
        {
            Attributes["Guid"] = System.Guid.NewGuid();
            Attributes["Author"] = string.Empty;
        }

        public string Name => NameValue;

        public string Author => Get<string>("Author");

        public Guid Guid => Get<Guid>("Guid");

        public MultilingualText Comment => Child<MultilingualText>("Comment");

        public LibraryTypeVersionComposition Versions => Composition<LibraryTypeVersionComposition>("Versions");

        /// <summary>
        /// The export formats of the content of the type: SimaticSD and SimaticML for blocks and PLC types,
        /// plus the external source format (SCL or AWL by the block's ProgrammingLanguage, UDT for PLC types);
        /// SimaticML for other contents.
        /// </summary>
        public IEnumerable<string> GetSupportedExportFormats()
        {
            var content = Versions.Select(version => version.Content).FirstOrDefault(item => item != null);
            if (content == null)
            {
                return new List<string>();
            }
            var typeName = content.GetType().FullName;
            if (typeName.StartsWith("Siemens.Engineering.SW.Blocks.", StringComparison.Ordinal))
            {
                var formats = new List<string> { "SimaticSD", "SimaticMLWithExportOptionsWithoutDocumentInfo" };
                var language = content.Attributes.TryGetValue("ProgrammingLanguage", out var value) ? value?.ToString() : null;
                if (language == "SCL")
                {
                    formats.Add("SCL");
                }
                else if (language == "STL" || language == "AWL")
                {
                    formats.Add("AWL");
                }
                return formats;
            }
            if (typeName.StartsWith("Siemens.Engineering.SW.Types.", StringComparison.Ordinal))
            {
                return new List<string> { "SimaticSD", "SimaticMLWithExportOptionsWithoutDocumentInfo", "UDT" };
            }
            return new List<string> { "SimaticMLWithExportOptionsWithoutDocumentInfo" };
        }

        /// <summary>Deletes the type with its versions; a type that has instances in the project is refused.</summary>
        public void Delete()
        {
            var project = Ancestor<ProjectBase>();
            if (project != null && LibraryOperations.InstancesIn(project).Any(item => Versions.Any(version => item.Get<Guid>(LibraryTypeVersion.InstanceAttribute) == version.Guid)))
            {
                throw new EngineeringException($"The type '{Name}' has instances and cannot be deleted.");
            }
            RemoveFromParent();
        }

        internal LibraryTypeVersion DefaultVersion =>
            Versions.FirstOrDefault(version => version.IsDefault)
            ?? Versions.Where(version => version.State == LibraryTypeVersionState.Committed).OrderByDescending(version => version.VersionNumber).FirstOrDefault();
    }

    public class LibraryTypeComposition : Composition<LibraryType>
    {
        internal LibraryTypeComposition()
        {
        }

        /// <summary>
        /// Creates a type from the object (a block, PLC data type, screen or VB script), named like it, with
        /// the released default version 0.0.1 holding a copy of the object; the object becomes its instance.
        /// </summary>
        public LibraryType Create(IEngineeringObject source)
        {
            LibraryTypeVersion version;
            switch (source)
            {
                case SW.Blocks.PlcBlock _:
                    version = new SW.Blocks.CodeBlockLibraryTypeVersion();
                    break;
                case SW.Types.PlcType _:
                    version = new SW.Types.PlcTypeLibraryTypeVersion();
                    break;
                case Hmi.Screen.Screen _:
                    version = new Hmi.Screen.ScreenLibraryTypeVersion();
                    break;
                case Hmi.RuntimeScripting.VBScript _:
                    version = new Hmi.RuntimeScripting.VBScriptLibraryTypeVersion();
                    break;
                default:
                    throw new EngineeringException($"A library type cannot be made of '{source}'.");
            }
            var item = (EngineeringObject)source;
            if (item.Attributes.ContainsKey(LibraryTypeVersion.InstanceAttribute))
            {
                throw new EngineeringException($"'{item.NameValue}' is already an instance of a library type.");
            }
            if (Find(item.NameValue) != null)
            {
                throw new EngineeringException($"The folder already holds a type named '{item.NameValue}'.");
            }
            var type = CreateItem<LibraryType>(item.NameValue);
            type.Attributes["Author"] = Environment.UserName;
            version.Attributes["Author"] = Environment.UserName;
            version.Attributes["State"] = LibraryTypeVersionState.Committed;
            version.Attributes["IsDefault"] = true;
            type.Versions.Add(version);
            version.SetContent(item);
            item.Set(LibraryTypeVersion.InstanceAttribute, version.Guid);
            return type;
        }
    }

    public enum LibraryTypeVersionState
    {
        Committed = 0,
        InWork = 1
    }

    /// <summary>
    /// A version of a type. Its content (the block, PLC type, screen, … it stands for) is the child "Content";
    /// the kind of version (CodeBlockLibraryTypeVersion, …) follows the namespace of the content type.
    /// </summary>
    public class LibraryTypeVersion : EngineeringObject
    {
        /// <summary>The attribute of an instance that holds the Guid of its type version.</summary>
        internal const string InstanceAttribute = "LibraryTypeVersionGuid";

        internal LibraryTypeVersion()
        {
            Attributes["Guid"] = System.Guid.NewGuid();
            Attributes["Author"] = string.Empty;
            Attributes["VersionNumber"] = new Version(0, 0, 1);
            Attributes["State"] = LibraryTypeVersionState.InWork;
            Attributes["IsDefault"] = false;
            Attributes["ModifiedDate"] = DateTime.Now;
        }

        public LibraryType TypeObject => Parent as LibraryType;

        public LibraryTypeVersionState State => Get<LibraryTypeVersionState>("State");

        public MultilingualText Comment => Child<MultilingualText>("Comment");

        public DateTime ModifiedDate => Get<DateTime>("ModifiedDate");

        public Guid Guid => Get<Guid>("Guid");

        public Version VersionNumber => Get<Version>("VersionNumber");

        public string Author => Get<string>("Author");

        internal bool IsDefault => Get<bool>("IsDefault");

        internal EngineeringObject Content => Children.TryGetValue("Content", out var content) ? content : null;

        /// <summary>
        /// A new object made from the content of the version, for the given parent, marked as instance of
        /// this version (attribute "LibraryTypeVersionGuid"). A version of a global library is first copied
        /// into the project library of the parent's project, and the instance is linked to that copy.
        /// </summary>
        internal EngineeringObject CreateInstanceCopy(IEngineeringObject parent)
        {
            var version = this;
            var project = (parent as EngineeringObject)?.Ancestor<ProjectBase>();
            if (project != null && Ancestor<ProjectLibrary>() != project.ProjectLibrary)
            {
                var type = LibraryOperations.CopyTypes(new[] { TypeObject }, project.ProjectLibrary.TypeFolder,
                    ForceUpdateMode.CopyAndUpdate, StructureConflictResolutionMode.CreateNew).FirstOrDefault();
                version = type?.Versions.FirstOrDefault(item => item.Guid == Guid)
                    ?? throw new EngineeringException($"Only released versions can be instantiated; '{TypeObject?.Name}' V{VersionNumber} is in work.");
            }
            if (version.Content == null)
            {
                throw new EngineeringException($"The type version '{TypeObject?.Name}' V{VersionNumber} has no content.");
            }
            var copy = ModelFile.Copy(version.Content, parent);
            copy.Attributes[InstanceAttribute] = version.Guid;
            return copy;
        }

        public IList<LibraryTypeInstanceInfo> FindInstances(IInstanceSearchScope searchScope)
        {
            if (!(searchScope is EngineeringObject scope))
            {
                throw new EngineeringException("The search scope must be given.");
            }
            return LibraryOperations.InstancesIn(scope)
                .Where(instance => instance.Get<Guid>(InstanceAttribute) == Guid)
                .Select(instance => new LibraryTypeInstanceInfo(instance, this))
                .ToList();
        }

        /// <summary>Creates the in-work version of the type from this committed version.</summary>
        public LibraryTypeVersion Edit()
        {
            return NewInWorkVersion(Content);
        }

        /// <summary>Creates the in-work version from the given instance of this version and links the instance to it.</summary>
        public LibraryTypeVersion Edit(LibraryTypeInstanceInfo instanceInfo)
        {
            if (!(instanceInfo?.LibraryTypeInstance is EngineeringObject instance) || instance.Get<Guid>(InstanceAttribute) != Guid)
            {
                throw new EngineeringException("The instance does not belong to this type version.");
            }
            var version = NewInWorkVersion(instance);
            instance.Set(InstanceAttribute, version.Guid);
            return version;
        }

        /// <summary>
        /// Releases the in-work version under the given number (greater than every released one): the content
        /// is taken from its instance in the project if it has one, and the version becomes the default.
        /// </summary>
        public void Release(CreateOrReleaseDependenciesMode mode, Version version, string author, string comment)
        {
            if (State != LibraryTypeVersionState.InWork)
            {
                throw new EngineeringException($"Only a version in work can be released; '{TypeObject?.Name}' V{VersionNumber} is committed.");
            }
            if (version == null)
            {
                throw new EngineeringException("The version number must be given.");
            }
            var highest = TypeObject.Versions.Where(item => item.State == LibraryTypeVersionState.Committed).Select(item => item.VersionNumber).OrderByDescending(item => item).FirstOrDefault();
            if (highest != null && version <= highest)
            {
                throw new EngineeringException($"The version number {version} must be greater than the released version {highest}.");
            }
            var project = Ancestor<ProjectBase>();
            var instance = project == null ? null : LibraryOperations.InstancesIn(project).FirstOrDefault(item => item.Get<Guid>(InstanceAttribute) == Guid);
            if (instance != null)
            {
                SetContent(instance);
            }
            Attributes["VersionNumber"] = version;
            Attributes["Author"] = author ?? string.Empty;
            Attributes["ModifiedDate"] = DateTime.Now;
            Attributes["State"] = LibraryTypeVersionState.Committed;
            if (!string.IsNullOrEmpty(comment))
            {
                var culture = project?.LanguageSettings.EditingLanguage?.Culture ?? System.Globalization.CultureInfo.GetCultureInfo("en-US");
                Comment.SetText(culture, comment);
            }
            MakeDefault();
        }

        /// <summary>Removes the in-work version; its instances are set back to the default version.</summary>
        public void Discard()
        {
            if (State != LibraryTypeVersionState.InWork)
            {
                throw new EngineeringException($"Only a version in work can be discarded; '{TypeObject?.Name}' V{VersionNumber} is committed.");
            }
            var type = TypeObject;
            var project = Ancestor<ProjectBase>();
            RemoveFromParent();
            var fallback = type.DefaultVersion;
            if (project != null)
            {
                foreach (var instance in LibraryOperations.InstancesIn(project).Where(item => item.Get<Guid>(InstanceAttribute) == Guid).ToList())
                {
                    if (fallback != null)
                    {
                        LibraryOperations.Replace(instance, fallback);
                    }
                    else
                    {
                        instance.Attributes.Remove(InstanceAttribute);
                    }
                }
            }
        }

        public void SetAsDefault()
        {
            if (State != LibraryTypeVersionState.Committed)
            {
                throw new EngineeringException($"Only a released version can be the default; '{TypeObject?.Name}' V{VersionNumber} is in work.");
            }
            MakeDefault();
        }

        /// <summary>Deletes the version; a version that has instances in the project is refused.</summary>
        public void Delete()
        {
            var project = Ancestor<ProjectBase>();
            if (project != null && LibraryOperations.InstancesIn(project).Any(item => item.Get<Guid>(InstanceAttribute) == Guid))
            {
                throw new EngineeringException($"The type version '{TypeObject?.Name}' V{VersionNumber} has instances and cannot be deleted.");
            }
            var type = TypeObject;
            var wasDefault = IsDefault;
            RemoveFromParent();
            if (wasDefault)
            {
                type?.DefaultVersion?.MakeDefault();
            }
        }

        /// <summary>
        /// Writes the content of the version into the directory: SimaticSD as &lt;fileName&gt;.s7dcl and
        /// &lt;fileName&gt;.s7res, SimaticML as &lt;fileName&gt;.xml, external sources as &lt;fileName&gt;.scl/.awl/.udt;
        /// a block or PLC data type in the shapes of its own exports, other contents as model XML (the .s7res
        /// then holds the comment texts). Existing files are refused unless the option Force is given.
        /// </summary>
        public TransferResult ExportAsDocuments(DirectoryInfo directory, string fileName, string format, LibraryExportOptions options)
        {
            if (directory == null || string.IsNullOrEmpty(fileName))
            {
                throw new EngineeringException("The directory and the file name must be given.");
            }
            if (TypeObject == null || !TypeObject.GetSupportedExportFormats().Contains(format))
            {
                throw new EngineeringException($"The format '{format}' is not supported by the type '{TypeObject?.Name}'.");
            }
            var content = Content ?? throw new EngineeringException($"The type version '{TypeObject.Name}' V{VersionNumber} has no content.");
            var unit = content is SW.Blocks.PlcBlock block ? SW.Sw1Code.ToUnit(block) : content is SW.Types.PlcType plcType ? SW.Sw1Code.ToUnit(plcType) : null;
            var files = new Dictionary<string, string>();
            switch (format)
            {
                case "SimaticSD":
                    files[".s7dcl"] = unit != null ? null : ModelFile.Write(content).ToString();
                    files[".s7res"] = unit != null ? null : ModelFile.Write(Comment).ToString();
                    break;
                case "SCL":
                case "AWL":
                case "UDT":
                    files["." + format.ToLowerInvariant()] = unit != null ? SW.Sw1Code.WriteSource(unit, true) : ModelFile.Write(content).ToString();
                    break;
                default:
                    files[".xml"] = (unit != null ? SW.Sw1Code.WriteXml(unit, ExportOptions.None, false, true).Root : ModelFile.Write(content)).ToString();
                    break;
            }
            directory.Create();
            foreach (var file in files)
            {
                var path = Path.Combine(directory.FullName, fileName + file.Key);
                if (File.Exists(path) && (options & LibraryExportOptions.Force) == 0)
                {
                    throw new EngineeringException($"The file '{path}' already exists.");
                }
                File.Delete(path);
                if (file.Value != null)
                {
                    File.WriteAllText(path, file.Value);
                }
            }
            if (format == "SimaticSD" && unit != null)
            {
                SW.Sw1Code.WriteDocuments(unit, directory, fileName, true);
            }
            return new TransferResult(TransferResultState.Successful);
        }

        private LibraryTypeVersion NewInWorkVersion(EngineeringObject content)
        {
            var type = TypeObject;
            if (State != LibraryTypeVersionState.Committed)
            {
                throw new EngineeringException($"The type version '{type?.Name}' V{VersionNumber} is already in work.");
            }
            if (Ancestor<ProjectLibrary>() == null)
            {
                throw new EngineeringException($"Types of a global library are edited in the project library; '{type?.Name}' belongs to a global library.");
            }
            if (type.Versions.Any(item => item.State == LibraryTypeVersionState.InWork))
            {
                throw new EngineeringException($"The type '{type.Name}' already has a version in work.");
            }
            var number = VersionNumber;
            var version = (LibraryTypeVersion)Activator.CreateInstance(GetType(), true);
            version.Attributes["VersionNumber"] = new Version(number.Major, Math.Max(number.Minor, 0), Math.Max(number.Build, 0) + 1);
            version.Attributes["Author"] = Environment.UserName;
            type.Versions.Add(version);
            if (content != null)
            {
                version.SetContent(content);
            }
            return version;
        }

        internal void SetContent(EngineeringObject content)
        {
            var copy = ModelFile.Copy(content, this);
            copy.Attributes.Remove(InstanceAttribute);
            Children["Content"] = copy;
            Modified();
        }

        private void MakeDefault()
        {
            foreach (var version in TypeObject.Versions)
            {
                version.Attributes["IsDefault"] = version == this;
            }
            Modified();
        }
    }

    public class LibraryTypeVersionComposition : Composition<LibraryTypeVersion>
    {
        internal LibraryTypeVersionComposition()
        {
        }

        public LibraryTypeVersion Find(Version version)
        {
            return this.FirstOrDefault(item => item.VersionNumber == version);
        }
    }

    /// <summary>The link of an object (an instance) to the type version it was made from.</summary>
    public class LibraryTypeInstanceInfo
    {
        internal LibraryTypeInstanceInfo(IEngineeringObject instance, LibraryTypeVersion version)
        {
            LibraryTypeInstance = instance;
            LibraryTypeVersion = version;
        }

        /// <summary>The info of an instance; its version is looked up by the Guid in its attribute "LibraryTypeVersionGuid".</summary>
        internal LibraryTypeInstanceInfo(EngineeringObject instance)
            : this(instance, instance.Attributes.TryGetValue(LibraryTypeVersion.InstanceAttribute, out var value) && value is Guid guid
                ? LibraryOperations.FindVersion(instance.Ancestor<ProjectBase>()?.ProjectLibrary, guid)
                : null)
        {
        }

        public IEngineeringObject LibraryTypeInstance { get; }

        public LibraryTypeVersion LibraryTypeVersion { get; }
    }

    public sealed class TransferResult
    {
        internal TransferResult(TransferResultState state)
        {
            TransferResultState = state;
        }

        public TransferResultState TransferResultState { get; }
    }

    public enum TransferResultState
    {
        Successful
    }

    public enum CreateOrReleaseDependenciesMode
    {
        Global,
        Local
    }

    /// <summary>How types are taken over (both the global library and the project library value sets).</summary>
    public enum ForceUpdateMode
    {
        No,
        Force,
        ForceOnlyLibraryLinks,
        CopyOnly,
        UpdateOnly,
        CopyAndUpdate
    }

    public enum DeleteUnusedVersionsMode
    {
        Yes,
        OnlyUserVersions,
        Scoped,
        Full
    }

    public enum StructureConflictResolutionMode
    {
        No,
        Generate,
        Merge,
        FailOnConflicts,
        CreateNew,
        OverrideExisting
    }

    public enum HarmonizeProjectOptions
    {
        Default,
        AddNewOutdated,
        OutdatedVersion,
        OutdatedNotVersioned,
        ExactlyAsLibrary,
        ImproveOnly
    }

    public enum CleanUpMode
    {
        Recursive,
        OnlyEmptyDirectories
    }
}
