/*
 * Tests the project lifecycle through the portal: each test mostly creates a project with Created,
 * which leaves it open as the current project, then calls portal or project operations and checks
 * names, files on disk and the exception types thrown on bad input. A rule checked several times
 * is that an open project with unsaved changes, made here by SetVirtualPlcSupport, blocks opening,
 * creating and retrieving another project with NotSupportedException and stays open. The virtual
 * PLC option, read back through GetProperty, also shows whether transactions committed or rolled
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;
using Impl = Siemens.TiaPortal.OpennessApi21_1.Implementations;

namespace Openness.Tests
{
    /// <summary>Open, copy, create, save, archive, delete projects, transactions, options, texts.</summary>
    [Collection(nameof(Host))]
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// Name of the project property behind SetVirtualPlcSupport, read back with GetProperty.
        /// </summary>
        private const string VirtualPlc = "IsVirtualPlcDuringBlockCompilationEnabled";
        private readonly Host _host;

        public ProjectTests(Host host)
        {
            _host = host;
        }

        private IPortal Portal => _host.Portal;

        public void Dispose() => _host.Clean();

        [Fact]
        public void OpensAProjectFileAndRefusesWrongInput()
        {
            var folder = _host.NewFolder("open");
            var file = Created(folder, "Line");
            // Closing first makes OpenProject start with no project open.
            _host.Portal.GetProject().Close();

            var project = Portal.OpenProject(file);
            Assert.Equal("Line", project.GetProperty("Name"));
            // The opened project becomes the portal's current project.
            Assert.Equal("Line", Portal.GetProject().GetProperty("Name"));

            // Another project is open with unsaved changes: it stays open.
            Created(_host.NewFolder("other"), "Other");
            // Created left Other open; this change makes it unsaved.
            Portal.GetProject().SetVirtualPlcSupport(true);
            Assert.Contains("unsaved", Assert.Throws<NotSupportedException>(() => Portal.OpenProject(file)).Message);
            Assert.Equal("Other", Portal.GetProject().GetProperty("Name"));
            // After saving, opening Line is allowed and replaces Other.
            Portal.GetProject().Save();
            Assert.Equal("Line", Portal.OpenProject(file).GetProperty("Name"));

            var text = Host.Write(folder, "Line.txt", "");
            // 95 characters plus ".ap21" make a 100-character file name, which is refused as out
            // of range.
            var longName = Host.Write(folder, new string('n', 95) + ".ap21", "");
            // A path of only white space counts as missing and gives ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => Portal.OpenProject(" "));
            Assert.Throws<FileNotFoundException>(() => Portal.OpenProject(Path.Combine(folder, "missing.ap21")));
            // A file without the .ap21 extension is refused.
            Assert.Throws<NotSupportedException>(() => Portal.OpenProject(text));
            Assert.Throws<ArgumentOutOfRangeException>(() => Portal.OpenProject(longName));
        }

        [Fact]
        public void OpensACopyOfTheWholeProjectFolder()
        {
            var file = Created(_host.NewFolder("source"), "Press");
            // A file that is not part of the project shows that the whole folder is copied.
            Host.Write(Path.GetDirectoryName(file), "notes.txt", "kept");
            var target = _host.NewFolder("copies");

            // The copy lands in a folder named after the project below the target.
            var copy = Portal.OpenProjectWithCopy(file, target, false);
            Assert.Equal("Press", copy.GetProperty("Name"));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "Press", "notes.txt")));

            // Without overwrite a second copy into the same target is refused.
            Assert.Contains("already exists", Assert.Throws<InvalidOperationException>(() => Portal.OpenProjectWithCopy(file, target, false)).Message);
            // The copy is closed before overwriting its folder.
            copy.Close();
            Host.Write(target, Path.Combine("Press", "stale.txt"), "");
            Assert.Equal("Press", Portal.OpenProjectWithCopy(file, target, true).GetProperty("Name"));
            // Overwriting empties the folder first, so the stale file is gone.
            Assert.False(File.Exists(Path.Combine(target, "Press", "stale.txt")));
        }

        [Fact]
        public void CreatesAProjectFolderWithItsFile()
        {
            var folder = _host.NewFolder("create");
            var project = Portal.CreateProject(folder, "Plant", false);
            Assert.Equal("Plant", project.GetProperty("Name"));
            // The project file sits in a folder named after the project: folder/Plant/Plant.ap21.
            Assert.True(File.Exists(Path.Combine(folder, "Plant", "Plant.ap21")));

            // A blank name and an empty folder both count as missing arguments.
            Assert.Throws<ArgumentNullException>(() => Portal.CreateProject(folder, " ", false));
            Assert.Throws<ArgumentNullException>(() => Portal.CreateProject("", "Plant", false));
            Assert.Throws<DirectoryNotFoundException>(() => Portal.CreateProject(Path.Combine(folder, "missing"), "Plant", false));
            // A 95-character name is too long, like the file name in the open test.
            Assert.Throws<ArgumentOutOfRangeException>(() => Portal.CreateProject(folder, new string('p', 95), false));
            // The folder Plant exists already.
            Assert.Throws<InvalidOperationException>(() => Portal.CreateProject(folder, "Plant", false));
            project.SetVirtualPlcSupport(true);
            // The unsaved change blocks creating another project until it is saved.
            Assert.Throws<NotSupportedException>(() => Portal.CreateProject(folder, "Second", false));
            project.Save();
            Assert.Equal("Second", Portal.CreateProject(folder, "Second", false).GetProperty("Name"));
        }

        [Fact]
        public void CurrentProjectSavesOptionsAndKnowsItsPortal()
        {
            var file = Created(_host.NewFolder("current"), "Cell");
            var project = Portal.GetProject();
            // The project reports the same portal process as the portal it came from.
            Assert.Equal(Portal.GetProcessId(), project.GetPortal().GetProcessId());

            project.SetVirtualPlcSupport(true);
            project.SetSimulationSupport(true);
            // Setting the option twice is accepted.
            project.SetSimulationSupport(true);
            project.Save();
            project.Close();
            // After Close the portal has no current project.
            Assert.Null(Portal.GetProject());

            var reopened = Portal.OpenProject(file);
            // Both options survived saving, closing and reopening.
            Assert.Equal(true, reopened.GetProperty(VirtualPlc));
            Assert.Equal(true, reopened.GetProperty("IsSimulationDuringBlockCompilationEnabled"));
            reopened.SetVirtualPlcSupport(false);
            Assert.Equal(false, reopened.GetProperty(VirtualPlc));
        }

        [Fact]
        public void SavesTheProjectUnderANewName()
        {
            var folder = _host.NewFolder("saveas");
            Created(folder, "Draft");
            var project = Portal.GetProject();
            var target = _host.NewFolder("saved");

            // SaveAs returns the new file path, target/Final/Final.ap21, and renames the open
            // project.
            var path = project.SaveAs(target, "Final");
            Assert.Equal(Path.Combine(target, "Final", "Final.ap21"), path);
            Assert.True(File.Exists(path));
            Assert.Equal("Final", project.GetProperty("Name"));

            Assert.Throws<ArgumentNullException>(() => project.SaveAs(" ", "Other"));
            // A null name gives NullReferenceException, not ArgumentNullException.
            Assert.Throws<NullReferenceException>(() => project.SaveAs(target, null));
            // The target folder Final exists now.
            Assert.Throws<InvalidOperationException>(() => project.SaveAs(target, "Final"));
        }

        [Fact]
        public void ArchivesAndRetrievesAProjectByTheNameInsideTheArchive()
        {
            Created(_host.NewFolder("archive"), "Mill");
            var project = Portal.GetProject();
            var archives = _host.NewFolder("archives");

            var archive = project.Archive(archives, "Backup", false);
            // The archive is named after the given name, not the project, with the extension
            // .zap21.
            Assert.Equal(Path.Combine(archives, "Backup.zap21"), archive);
            Assert.True(File.Exists(archive));
            Assert.Throws<InvalidOperationException>(() => project.Archive(archives, "Backup", false));
            // With overwrite the same path is returned again.
            Assert.Equal(archive, project.Archive(archives, "Backup", true));
            Directory.CreateDirectory(Path.Combine(archives, "Folder"));
            // A folder named like the archive also blocks it.
            Assert.Throws<InvalidOperationException>(() => project.Archive(archives, "Folder", false));
            Assert.Throws<ArgumentNullException>(() => project.Archive("", "Backup", false));

            var target = _host.NewFolder("retrieved");
            // Retrieving creates a folder named after the project inside the archive (Mill), not
            // after the archive (Backup).
            var retrieved = Portal.RetrieveArchive(target, archive, false);
            Assert.Equal("Mill", retrieved.GetProperty("Name"));
            Assert.True(File.Exists(Path.Combine(target, "Mill", "Mill.ap21")));
            retrieved.Close();

            // The project folder named inside the archive ("Mill") exists already.
            Assert.Contains("Mill", Assert.Throws<InvalidOperationException>(() => Portal.RetrieveArchive(target, archive, false)).Message);
            // Overwrite replaces the existing Mill folder.
            var mill = Portal.RetrieveArchive(target, archive, true);
            Assert.Equal("Mill", mill.GetProperty("Name"));
            // The retrieved project has unsaved changes: it stays open.
            mill.SetVirtualPlcSupport(true);
            var again = _host.NewFolder("retrieved-again");
            Assert.Contains("unsaved", Assert.Throws<NotSupportedException>(() => Portal.RetrieveArchive(again, archive, false)).Message);
            // The refused retrieve writes nothing into its target.
            Assert.Empty(Directory.GetFileSystemEntries(again));
            var wrong = Path.Combine(archives, "Backup.zip");
            File.Copy(archive, wrong);
            // The same archive under a .zip name is refused.
            Assert.Throws<NotSupportedException>(() => Portal.RetrieveArchive(target, wrong, false));
            Assert.Throws<FileNotFoundException>(() => Portal.RetrieveArchive(target, Path.Combine(archives, "missing.zap21"), false));
        }

        [Fact]
        public void DeletesTheProjectFolder()
        {
            var folder = _host.NewFolder("delete");
            var file = Created(folder, "Scrap");
            Portal.GetProject().Delete();
            // Delete removes the project folder folder/Scrap but keeps its parent and leaves no
            // current project.
            Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
            Assert.True(Directory.Exists(folder));
            Assert.Null(Portal.GetProject());
        }

        [Fact]
        public void TransactionsCommitOrRollBack()
        {
            Created(_host.NewFolder("transaction"), "Undo");
            var project = Portal.GetProject();

            // Ending or updating without an open transaction does not throw.
            project.EndTransaction(true);
            project.UpdateTransaction("nothing");
            project.StartTransaction("", "");
            // A second start while one is open is accepted as well.
            project.StartTransaction("again", "again");
            project.UpdateTransaction("Working");
            project.UpdateTransaction("");
            project.SetVirtualPlcSupport(true);
            project.EndTransaction(true);
            // EndTransaction(true) rolled the change back: the option is still false.
            Assert.Equal(false, project.GetProperty(VirtualPlc));

            project.StartTransaction("Enable virtual PLC", "Working");
            project.SetVirtualPlcSupport(true);
            project.EndTransaction(false);
            // EndTransaction(false) kept the change.
            Assert.Equal(true, project.GetProperty(VirtualPlc));
        }

        [Fact]
        public void ExportsAndImportsProjectAndLibraryTexts()
        {
            // Text export and import are members of the implementation type, hence the cast.
            var project = (Impl.Project)_host.NewProjectWithDevices("Texts");
            var folder = _host.NewFolder("texts");
            var export = Path.Combine(folder, "texts.tsv");

            // No target: one file per active language (en-US, de-DE).
            project.ExportProjectTexts(export);
            // The file name gets the culture appended before its extension: texts.tsv becomes
            // texts_en-US.tsv and texts_de-DE.tsv.
            Assert.True(File.Exists(Path.Combine(folder, "texts_en-US.tsv")));
            var german = Path.Combine(folder, "texts_de-DE.tsv");
            // Each per-language file has the columns Path, en-US and de-DE.
            Assert.StartsWith("Path\ten-US\tde-DE", File.ReadAllText(german));
            project.ExportProjectTexts(export, "en-US", "de-DE");
            // With a target language the export goes to the given path and matches the German
            // per-language file.
            Assert.Equal(File.ReadAllText(german), File.ReadAllText(export));
            Assert.Equal(ReturnCode.Success, project.ImportProjectTexts(export, false));
            var bad = Host.Write(folder, "bad.tsv", "not texts");
            // A file that holds no texts is reported through the return code, not an exception.
            Assert.Equal(ReturnCode.Error, project.ImportProjectTexts(bad, false));

            // Cultures that are not active languages of the project give OpennessAccessException;
            // an unknown culture name gives CultureNotFoundException.
            Assert.Throws<OpennessAccessException>(() => project.ExportProjectTexts(export, "fr-FR", "zh-CN"));
            Assert.Throws<CultureNotFoundException>(() => project.ExportProjectTexts(export, "xx-nope"));
            Assert.Throws<ArgumentNullException>(() => project.ExportProjectTexts(""));
            Assert.Throws<FileNotFoundException>(() => project.ImportProjectTexts(export + ".missing", false));

            var library = (Impl.ProjectLibrary)project.GetProjectLibrary();
            var libraryTexts = Path.Combine(folder, "library.tsv");
            library.ExportLibraryTexts(libraryTexts, "en-US", new List<string> { "de-DE" });
            Assert.True(File.Exists(libraryTexts));
            // Libraries report their own return codes, LibraryTextImportSuccess and
            // LibraryTextImportFail.
            Assert.Equal(ReturnCode.LibraryTextImportSuccess, library.ImportLibraryTexts(libraryTexts, false));
            Assert.Equal(ReturnCode.LibraryTextImportFail, library.ImportLibraryTexts(bad, false));

            var globalLibrary = (Impl.GlobalLibrary)Portal.CreateGlobalLibrary(folder, "Texts", false);
            var globalTexts = Path.Combine(folder, "shared.tsv");
            globalLibrary.ExportLibraryTexts(globalTexts, "en-US");
            Assert.True(File.Exists(globalTexts));
            Assert.Equal(ReturnCode.LibraryTextImportSuccess, globalLibrary.ImportLibraryTexts(globalTexts, false));
            // The global library is closed so it does not stay open after the test.
            globalLibrary.CloseGlobalLibrary();
        }

        /// <summary>A saved new project &lt;folder&gt;/&lt;name&gt;/&lt;name&gt;.ap21, left open; returns its file.</summary>
        private string Created(string folder, string name)
        {
            Portal.CreateProject(folder, name, false);
            // The path is built from the folder convention rather than taken from CreateProject.
            return Path.Combine(folder, name, name + ".ap21");
        }
    }
}
