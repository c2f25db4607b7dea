// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds projects: a project is a folder <dir>/<name>/ holding the model file <name>.ap21 (ModelFile XML);
// Create/Save write it, OpenWithUpgrade reads it, Archive zips the folder and RetrieveWithUpgrade unzips it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Siemens.Engineering.Cax;
using Siemens.Engineering.HW;
using Siemens.Engineering.Security;
using Siemens.Engineering.SiVArc;
using Siemens.Engineering.SW;
using Siemens.Engineering.TestSuite;
using Siemens.Engineering.Umac;

namespace Siemens.Engineering
{
    public abstract class ProjectBase : EngineeringObject
    {
        internal const string FileExtension = ".ap21";

        internal ProjectBase()
        {
            Attributes["IsVirtualPlcDuringBlockCompilationEnabled"] = false;
            Attributes["LastModified"] = DateTime.Now;
        }

        /// <summary>The project file; set when the project is created, opened or saved under a new name.</summary>
        public FileInfo Path => PathValue;

        internal FileInfo PathValue { get; set; }

        public bool IsModified { get; internal set; }

        /// <summary>True for the first project open in the portal (see TiaPortal.PrimaryProject).</summary>
        public bool IsPrimary => Ancestor<TiaPortal>()?.PrimaryProject == this;

        public DateTime LastModified => Get<DateTime>("LastModified");

        public DeviceComposition Devices => Composition<DeviceComposition>("Devices");

        public DeviceUserGroupComposition DeviceGroups => Composition<DeviceUserGroupComposition>("DeviceGroups");

        public DeviceSystemGroup UngroupedDevicesGroup => Child<DeviceSystemGroup>("UngroupedDevicesGroup");

        public LanguageSettings LanguageSettings => Child<LanguageSettings>("LanguageSettings");

        public Siemens.Engineering.Library.ProjectLibrary ProjectLibrary => Child<Siemens.Engineering.Library.ProjectLibrary>("ProjectLibrary");

        internal bool InTransaction { get; set; }

        internal ProjectProtection Protection => Children.TryGetValue("Protection", out var protection) ? protection as ProjectProtection : null;

        /// <summary>Every device of the project: top level, in device groups, and ungrouped.</summary>
        internal IEnumerable<Device> AllDevices => Devices
            .Concat(DeviceGroups.SelectMany(group => group.AllDevices))
            .Concat(UngroupedDevicesGroup.Devices);

        internal override void Modified()
        {
            IsModified = true;
            Attributes["LastModified"] = DateTime.Now;
        }

        /// <summary>Protects the project: opening it later asks for these credentials (see Authenticate).</summary>
        public void ProtectProject(string user, SecureString password)
        {
            UmacConfigurator.ProtectProject(this, user, password);
            if (string.IsNullOrEmpty(user) || password == null || password.Length == 0)
            {
                throw new EngineeringException("The user name and the password of the project protection must not be empty.");
            }
            var protection = Child<ProjectProtection>("Protection");
            protection.Attributes["User"] = user;
            protection.Attributes["PasswordHash"] = ModelPath.Hash(user + "\n" + ModelPath.Plain(password));
            Modified();
        }

        /// <summary>
        /// For a protected project: raises the portal's Authentication event and calls the delegate with one
        /// UmacCredentials object; the project opens only when the name and password filled in match.
        /// </summary>
        internal void Authenticate(TiaPortal portal, UmacDelegate umacDelegate)
        {
            var protection = Protection;
            if (protection == null)
            {
                return;
            }
            var credentials = new UmacCredentials();
            portal?.Authenticate(credentials);
            umacDelegate?.Invoke(credentials);
            var user = protection.Get<string>("User");
            if (credentials.Name != user ||
                ModelPath.Hash(credentials.Name + "\n" + credentials.Password) != protection.Get<string>("PasswordHash"))
            {
                throw new EngineeringException($"Access to the protected project '{NameValue}' was denied: wrong user name or password.");
            }
        }

        public void ShowHwEditor(View view)
        {
            TiaPortal.ShowInEditor(this, view.ToString());
        }

        /// <summary>
        /// Writes the project texts (every multilingual text of the project) as a tab-separated text file:
        /// a header "Path, source culture, target culture", then one line per text.
        /// </summary>
        public void ExportProjectTexts(FileInfo path, CultureInfo sourceLanguage, CultureInfo targetLanguage)
        {
            if (path == null || sourceLanguage == null || targetLanguage == null)
            {
                throw new EngineeringException("The file and the languages must be given.");
            }
            if (LanguageSettings.Languages.Find(sourceLanguage) == null || LanguageSettings.Languages.Find(targetLanguage) == null)
            {
                throw new EngineeringException("The languages must be project languages.");
            }
            var lines = new List<string> { string.Join("\t", "Path", sourceLanguage.Name, targetLanguage.Name) };
            foreach (var text in Descendants().OfType<MultilingualText>())
            {
                lines.Add(string.Join("\t", ModelPath.Of(text), text.CellOf(sourceLanguage), text.CellOf(targetLanguage)));
            }
            path.Directory?.Create();
            File.WriteAllLines(path.FullName, lines, Encoding.UTF8);
        }

        /// <summary>
        /// Reads a file written by ExportProjectTexts and sets the target texts (and the source texts when
        /// updateSourceLanguage is set). Writes a log file beside the project file (or the import file) and
        /// returns its path: Error when the file is not such a file, Warning when some lines were not used.
        /// </summary>
        public ProjectTextResult ImportProjectTexts(FileInfo path, bool updateSourceLanguage)
        {
            if (path == null || !path.Exists)
            {
                throw new EngineeringException($"The file '{path?.FullName}' does not exist.");
            }
            var log = new List<string> { $"Import of project texts from '{path.FullName}'" };
            var state = ProjectTextResultState.Success;
            var lines = File.ReadAllLines(path.FullName, Encoding.UTF8);
            var header = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            CultureInfo source = null;
            CultureInfo target = null;
            try
            {
                if (header.Length == 3 && header[0] == "Path")
                {
                    source = CultureInfo.GetCultureInfo(header[1]);
                    target = CultureInfo.GetCultureInfo(header[2]);
                }
            }
            catch (CultureNotFoundException)
            {
                source = null;
            }
            if (source == null || target == null)
            {
                log.Add("Error: the file is not a project text file.");
                state = ProjectTextResultState.Error;
            }
            else
            {
                var texts = Descendants().OfType<MultilingualText>().ToDictionary(text => ModelPath.Of(text));
                foreach (var line in lines.Skip(1).Where(line => line.Length > 0))
                {
                    var cells = line.Split('\t');
                    if (cells.Length != 3 || !texts.TryGetValue(cells[0], out var text))
                    {
                        log.Add($"Warning: the text '{cells[0]}' was not found in the project.");
                        state = ProjectTextResultState.Warning;
                        continue;
                    }
                    text.SetFromCell(target, cells[2]);
                    if (updateSourceLanguage)
                    {
                        text.SetFromCell(source, cells[1]);
                    }
                    log.Add($"Imported: {cells[0]}");
                }
            }
            log.Add($"Result: {state}");
            var logDirectory = Path?.Directory ?? path.Directory;
            var logFile = new FileInfo(System.IO.Path.Combine(logDirectory.FullName, "Logs",
                "ProjectTextImport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".log"));
            logFile.Directory.Create();
            File.WriteAllLines(logFile.FullName, log, Encoding.UTF8);
            return new ProjectTextResult(state, logFile);
        }

        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(CaxProvider))
            {
                return new CaxProvider(this);
            }
            if (serviceType == typeof(Sivarc))
            {
                return new Sivarc(this);
            }
            if (serviceType == typeof(ObjectIdentifierProvider))
            {
                return new ObjectIdentifierProvider(this);
            }
            if (serviceType == typeof(PlcSimulationSettingsProvider))
            {
                return new PlcSimulationSettingsProvider(this);
            }
            if (serviceType == typeof(TestSuiteService))
            {
                return new TestSuiteService(this);
            }
            if (serviceType == typeof(UmacConfigurator))
            {
                return new UmacConfigurator(this);
            }
            if (serviceType == typeof(UmcServerConfigurator))
            {
                return new UmcServerConfigurator(this);
            }
            if (serviceType == typeof(PasswordPolicyConfigurator))
            {
                return new PasswordPolicyConfigurator(this);
            }
            if (serviceType == typeof(PlcPasswordPolicyService))
            {
                return new PlcPasswordPolicyService(this);
            }
            if (serviceType == typeof(LegacyPlcPasswordPolicyService))
            {
                return new LegacyPlcPasswordPolicyService(this);
            }
            return null;
        }

        /// <summary>Writes the model file.</summary>
        internal void WriteFile(FileInfo file)
        {
            file.Directory.Create();
            new XDocument(ModelFile.Write(this)).Save(file.FullName);
        }
    }

    /// <summary>The protection set by ProtectProject: the user and a hash of user and password.</summary>
    internal sealed class ProjectProtection : EngineeringObject
    {
        internal ProjectProtection()
        {
        }
    }

    public sealed class Project : ProjectBase
    {
        internal Project()
        {
        }

        public void Save()
        {
            WriteFile(PathValue);
            IsModified = false;
        }

        /// <summary>Closes the project (unsaved changes are dropped).</summary>
        public void Close()
        {
            var portal = Parent as TiaPortal;
            portal?.Projects.RemoveItem(this);
            Parent = null;
        }

        /// <summary>
        /// Saves the project into the given folder (which must not exist or be empty): the other files of the
        /// project folder are copied, the model file is written as &lt;folder name&gt;.ap21, and the project
        /// continues from there (Path, Name).
        /// </summary>
        public void SaveAs(DirectoryInfo targetDirectory)
        {
            if (targetDirectory == null)
            {
                throw new EngineeringException("The target directory must be given.");
            }
            targetDirectory.Refresh();
            if (targetDirectory.Exists && targetDirectory.EnumerateFileSystemInfos().Any())
            {
                throw new EngineeringException($"The directory '{targetDirectory.FullName}' is not empty.");
            }
            var name = targetDirectory.Name;
            if ((Parent as TiaPortal)?.Projects.Any(project => project != this && project.NameValue == name) == true)
            {
                throw new EngineeringException($"A project with the name '{name}' is already open.");
            }
            targetDirectory.Create();
            var source = PathValue?.Directory;
            if (source != null && source.Exists)
            {
                ModelFolder.Copy(source, targetDirectory, PathValue.Name);
            }
            NameValue = name;
            PathValue = new FileInfo(System.IO.Path.Combine(targetDirectory.FullName, name + FileExtension));
            Save();
        }

        /// <summary>
        /// Packs the project folder into the zip file &lt;targetDirectory&gt;/&lt;targetName&gt;; its entries sit in a
        /// folder named like the project, with the model file holding the current state.
        /// </summary>
        public void Archive(DirectoryInfo targetDirectory, string targetName, ProjectArchivationMode mode)
        {
            ModelFolder.Pack(targetDirectory, targetName, mode == ProjectArchivationMode.Compressed || mode == ProjectArchivationMode.DiscardRestorableDataAndCompressed,
                NameValue, PathValue, FileExtension, ModelFile.Write(this));
        }
    }

    public class ProjectComposition : Composition<Project>
    {
        internal ProjectComposition()
        {
        }

        /// <summary>Creates &lt;targetDirectory&gt;/&lt;name&gt;/&lt;name&gt;.ap21; an existing folder is refused.</summary>
        public Project Create(DirectoryInfo targetDirectory, string name)
        {
            var folder = ModelFolder.Create(this, targetDirectory, name, "project");
            var project = new Project();
            project.NameValue = name;
            project.PathValue = new FileInfo(System.IO.Path.Combine(folder.FullName, name + ProjectBase.FileExtension));
            Add(project);
            project.Save();
            return project;
        }

        /// <summary>Opens a project file; a protected project asks for credentials (ProjectBase.Authenticate).</summary>
        public Project OpenWithUpgrade(FileInfo path, UmacDelegate umacDelegate)
        {
            ModelFile.CheckFile(path, "project");
            if (this.Any(project => string.Equals(project.Path?.FullName, path.FullName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new EngineeringException($"The project '{path.FullName}' is already open.");
            }
            var element = ModelFile.Load(path, "project", root => (string)root.Attribute("Type") == typeof(Project).FullName);
            var project = (Project)ModelFile.Read(element, Owner);
            project.NameValue = System.IO.Path.GetFileNameWithoutExtension(path.Name);
            project.PathValue = path;
            if (Find(project.NameValue) != null)
            {
                throw new EngineeringException($"A project with the name '{project.NameValue}' is already open.");
            }
            project.Authenticate(Owner as TiaPortal, umacDelegate);
            Add(project);
            project.Attributes["LastModified"] = path.LastWriteTime;
            project.IsModified = false;
            return project;
        }

        /// <summary>Unpacks an archive made by Project.Archive into targetDirectory and opens the project file in it.</summary>
        public Project RetrieveWithUpgrade(FileInfo sourcePath, DirectoryInfo targetDirectory, UmacDelegate umacDelegate)
        {
            var file = ModelFolder.Unpack(sourcePath, targetDirectory, entry => entry.EndsWith(ProjectBase.FileExtension, StringComparison.OrdinalIgnoreCase), "project");
            return OpenWithUpgrade(file, umacDelegate);
        }
    }

    public enum ProjectTextResultState
    {
        Success,
        Warning,
        Error
    }

    public sealed class ProjectTextResult
    {
        internal ProjectTextResult(ProjectTextResultState state, FileInfo path)
        {
            State = state;
            Path = path;
        }

        public ProjectTextResultState State { get; }

        /// <summary>The log file of the import.</summary>
        public FileInfo Path { get; }
    }

    /// <summary>Gives each object a stable identifier computed from its path in the project model.</summary>
    public sealed class ObjectIdentifierProvider
    {
        private readonly ProjectBase _project;

        internal ObjectIdentifierProvider(ProjectBase project)
        {
            _project = project;
        }

        public string GetIdentifier(IEngineeringObject engineeringObject)
        {
            if (!(engineeringObject is EngineeringObject item) || item.Ancestor<ProjectBase>() != _project)
            {
                throw new EngineeringException("The object does not belong to this project.");
            }
            return ModelPath.Identifier(item.GetType().FullName + ":" + ModelPath.Of(item));
        }
    }
}
