/*
 * Runs xUnit tests of project and global library operations through the shared Host fixture. Each
 * test starts from a fresh project made by NewProject, which closes whatever project is still
 * open, and most tests also import the Valve and Motor sources into that project's library. This
 * gives them types and linked instances to work with. After each test, Dispose calls Host.Clean,
 * which closes the open project and restores the log path. Global libraries are not touched by
 * Clean, so the tests that create them close them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;
using Impl = Siemens.TiaPortal.OpennessApi21_1.Implementations;

namespace Openness.Tests
{
    /// <summary>
    /// Joining the Host collection makes xUnit hand every test the same Host instance. With
    /// parallelization disabled for the assembly, the tests therefore run one after another against
    /// one adapter and one portal.
    /// </summary>
    [Collection(nameof(Host))]
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Any state a test leaves in the portal reaches the next test unless it is undone, such as
        /// an open project, an open global library or a redirected log.
        /// </summary>
        private readonly Host _host;

        /// <summary>
        /// xUnit builds a new LibraryTests for each test method and injects the one collection
        /// fixture into it.
        /// </summary>
        public LibraryTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// Runs after each test, passed or failed. It closes the open project with its unsaved
        /// changes dropped and restores the log file if a test redirected it.
        /// </summary>
        public void Dispose() => _host.Clean();

        [Fact]
        public void ProjectLibraryImportMakesTypesOfTheDocumentsAndLinksTheImportedObjects()
        {
            var project = ImportedProject("Import");
            var library = project.GetProjectLibrary();

            // The expected order is Valve before Motor, so the assertion also depends on the order
            // in which GetTypes lists the types.
            Assert.Equal(new[] { "Valve", "Motor" }, library.GetTypes().Select(type => type.GetName()));
            var motor = library.FindLibraryType("Motor");
            // The relative path joins the library folder "Lib" given to Import with the subfolder
            // "Motors" where Sources() wrote Motor.s7dcl.
            Assert.Equal("Lib/Motors", motor.GetRelativePath());
            var version = Assert.Single(motor.GetVersions());
            // The expected first version is 0.0.1, not the VERSION : 0.1 written in the source
            // file.
            Assert.Equal(new Version(0, 0, 1), version.GetVersionNumber());
            // Commited is the enum member's own spelling.
            Assert.Equal(LibraryTypeVersionState.Commited, version.GetState());

            var plc = project.GetPlcs().Single();
            // The instance folder "Imported" given to Import gains the source subfolder, giving
            // "Imported/Motors". The cast to Impl.ProgramBlock reaches IsLibraryType and the type
            // GUID getters.
            var block = (Impl.ProgramBlock)plc.GetProgramBlocks("Imported/Motors").Single();
            Assert.True(block.IsLibraryType());
            // GetTypeGuid returns a string, so the library's Guid is compared in its ToString
            // form.
            Assert.Equal(motor.GetGuid().ToString(), block.GetTypeGuid());
            Assert.Equal(version.GetGuid().ToString(), block.GetTypeVersionGuid());
            // Valve.s7dcl sits in the root of Sources(), so its UDT is expected in the root group,
            // named by string.Empty.
            var udt = (Impl.UserDataType)plc.GetUserDataTypes(string.Empty).Single();
            Assert.Equal(library.FindLibraryType("Valve").GetGuid().ToString(), udt.GetTypeGuid());

            // The texts of one type of the project library.
            var texts = Path.Combine(_host.NewFolder("type-texts"), "Motor.tsv");
            ((Impl.LibraryType)motor).ExportLibraryTexts(texts, "en-US", new List<string> { "de-DE" });
            // Only the existence of the exported text file is checked, not its content.
            Assert.True(File.Exists(texts));

            // Imported again, or for an unknown device or unit: the folders are made, no type.
            library.Import(Sources(), "PLC_1", string.Empty, "Imported", "Lib");
            // An unknown device name as the second argument.
            library.Import(Sources(), "Unknown", string.Empty, string.Empty, "Other");
            // A known device with an unknown software unit as the third argument.
            library.Import(Sources(), "PLC_1", "Unknown", string.Empty, "Other");
            // The count stays at 2, so none of the three extra imports added a type or a
            // duplicate.
            Assert.Equal(2, library.GetTypes().Count);
            Assert.Null(library.FindLibraryType("Nothing"));
            // A source folder that does not exist is expected to raise DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => library.Import(Path.Combine(Sources(), "missing"), "PLC_1", string.Empty, string.Empty, "Lib"));
        }

        [Fact]
        public void GlobalLibraryIsCreatedListedArchivedRetrievedAndOpenedFromACopy()
        {
            var folder = _host.NewFolder("global");
            var created = _host.Portal.CreateGlobalLibrary(folder, "Parts", false);
            // The library is created in a subfolder named after it, for example
            // folder/Parts/Parts.al21.
            var file = Path.Combine(folder, "Parts", "Parts.al21");
            Assert.True(File.Exists(file));
            Assert.Contains("Parts", _host.Portal.GetGlobalLibraryInfos().Select(info => info.GetName()));
            // Looking up "PARTS" finds the library created as "Parts", so the name match is
            // expected to ignore case.
            Assert.Equal(file, _host.Portal.GetGlobalLibrary("PARTS").GetPath().FullName);
            Assert.Null(_host.Portal.GetGlobalLibrary("Unknown"));
            created.CreateFolder("Valves");
            created.Save();
            // Writes folder/PartsArchive.zal21, the archive that is retrieved below.
            created.Archive(folder, "PartsArchive", false);
            created.CloseGlobalLibrary();
            // Once closed, the library is no longer found by name.
            Assert.Null(_host.Portal.GetGlobalLibrary("Parts"));

            var retrievedFolder = _host.NewFolder("retrieved");
            // Retrieving unpacks into the target folder under the library's name, mirroring the
            // layout used by CreateGlobalLibrary.
            var retrieved = _host.Portal.RetrieveArchiveLibrary(retrievedFolder, Path.Combine(folder, "PartsArchive.zal21"), false);
            Assert.Equal(Path.Combine(retrievedFolder, "Parts", "Parts.al21"), retrieved.GetPath().FullName);
            retrieved.CreateFolder("Valves");
            // Valves was saved before the archive was made, so creating it again is expected to
            // leave the retrieved library unmodified.
            Assert.False(retrieved.IsModified());
            retrieved.CloseGlobalLibrary();

            var copyFolder = _host.NewFolder("copy");
            var copy = _host.Portal.OpenGlobalLibraryWithCopy(file, copyFolder, false);
            Assert.Equal(Path.Combine(copyFolder, "Parts", "Parts.al21"), copy.GetPath().FullName);
            copy.CloseGlobalLibrary();
            // A second copy into a folder that already holds one is expected to throw rather than
            // overwrite it.
            Assert.Throws<InvalidOperationException>(() => _host.Portal.OpenGlobalLibraryWithCopy(file, copyFolder, false));

            var opened = _host.Portal.OpenGlobalLibrary(file);
            Assert.False(opened.IsReadOnly());
            opened.CloseGlobalLibrary();

            // A name of only whitespace is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => _host.Portal.CreateGlobalLibrary(folder, " ", false));
            // Parts already exists in this folder.
            Assert.Throws<InvalidOperationException>(() => _host.Portal.CreateGlobalLibrary(folder, "Parts", false));
            var text = Host.Write(folder, "Parts.txt", string.Empty);
            // A file that is not a .zal21 archive is rejected with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => _host.Portal.RetrieveArchiveLibrary(retrievedFolder, text, false));
            Assert.Throws<FileNotFoundException>(() => _host.Portal.RetrieveArchiveLibrary(retrievedFolder, Path.Combine(folder, "Missing.zal21"), false));
        }

        [Fact]
        public void GlobalLibraryKeepsItsFoldersAndTypesAndSaysWhatItIs()
        {
            var folder = _host.NewFolder("maintenance");
            var library = _host.Portal.CreateGlobalLibrary(folder, "Kit", false);
            try
            {
                Assert.Equal("Kit", library.GetName());
                // A new library's author is expected to be the current user's name.
                Assert.Equal(Environment.UserName, library.GetAuthor());
                Assert.False(library.IsModified());
                library.CreateFolder("A/B");
                library.CreateFolder("A/C");
                // Creating folders marks the library modified until the next Save.
                Assert.True(library.IsModified());
                library.DeleteFolder("A/C");
                // Deleting an unknown folder and creating an empty path are expected to pass
                // without an exception.
                library.DeleteFolder("A/Unknown");
                library.CreateFolder(string.Empty);
                library.Save();
                Assert.False(library.IsModified());
                var saved = File.ReadAllText(library.GetPath().FullName);
                // A folder name appears in the saved XML file as the text of an Attribute element,
                // which is why these string checks find B and not the deleted C.
                Assert.Contains(">B</Attribute>", saved);
                Assert.DoesNotContain(">C</Attribute>", saved);

                // The project's library pushes its types into the open global library named "Kit".
                // With a null type list, both Valve and Motor are expected to arrive.
                ImportedProject("Kit").GetProjectLibrary().UpdateLibrary(null, "Kit", UpdateMode.CopyAndUpdate, DeleteMode.Scoped, ConflictMode.Fail);
                Assert.Equal(new[] { "Valve", "Motor" }, library.GetTypes().Select(type => type.GetName()));
                // The type keeps its relative folder Lib/Motors in the global library.
                Assert.Equal("Lib/Motors", library.FindLibraryType("Motor").GetRelativePath());
                Assert.Null(library.FindLibraryType("Unknown"));

                library.Save();
                library.CleanUp("Unknown");
                // Cleaning up a folder that does not exist leaves the just-saved library
                // unmodified.
                Assert.False(library.IsModified());
                // Cleaning up A removes the empty folder B under it, which the saved file confirms
                // below.
                library.CleanUp("A");
                library.Save();
                Assert.DoesNotContain(">B</Attribute>", File.ReadAllText(library.GetPath().FullName));
                library.Archive(folder, "KitArchive", false);
                Assert.True(File.Exists(Path.Combine(folder, "KitArchive.zal21")));
                // An archive of the same name is not overwritten unless the last argument is true.
                Assert.Throws<InvalidOperationException>(() => library.Archive(folder, "KitArchive", false));
                library.Archive(folder, "KitArchive", true);
                Assert.Throws<InvalidOperationException>(() => library.Archive(folder, "Kit", false));
            }
            finally
            {
                // Closing in finally keeps a failing assertion from leaving the library open for
                // later tests, because Host.Clean closes only the project.
                library.CloseGlobalLibrary();
            }
        }

        [Fact]
        public void GlobalLibraryUpdatesTheProjectLibraryAndHarmonizesTheInstances()
        {
            var library = _host.Portal.CreateGlobalLibrary(_host.NewFolder("shared"), "Shared", false);
            try
            {
                // The Source project's Valve and Motor types are copied into Shared. Its GUIDs are
                // then used to pick types in the target.
                ImportedProject("Source").GetProjectLibrary().UpdateLibrary(null, "Shared", UpdateMode.CopyAndUpdate, DeleteMode.Scoped, ConflictMode.Fail);
                var valveGuid = library.FindLibraryType("Valve").GetGuid();

                // NewProject calls Clean, so Source is closed unsaved and Target becomes the open
                // project.
                var project = NewProject("Target");
                // With an empty library name, the update is expected to reach the open project's
                // library. The GUID list limits it to Valve alone.
                library.UpdateLibrary(new List<string> { valveGuid.ToString() }, string.Empty, UpdateMode.Force, DeleteMode.Yes, ConflictMode.Generate);
                Assert.Equal(new[] { "Valve" }, project.GetProjectLibrary().GetTypes().Select(type => type.GetName()));
                // Updating the project is expected to bring the remaining type, Motor, into Target
                // as well.
                library.UpdateProject(UpdateMode.No, DeleteMode.OnlyUserVersions, ConflictMode.No);
                Assert.Equal(new[] { "Valve", "Motor" }, project.GetProjectLibrary().GetTypes().Select(type => type.GetName()));

                // A version is instantiated from the project library (a global library's version finds no project).
                var plc = project.GetPlcs().Single();
                library.FindLibraryType("Valve").GetVersions().Single().Instantiate("PLC_1", string.Empty, string.Empty);
                Assert.Empty(plc.GetUserDataTypes(string.Empty));
                project.GetProjectLibrary().FindLibraryType("Valve").GetVersions().Single().Instantiate("PLC_1", string.Empty, string.Empty);
                // The instance carries the same GUID as the global library's Valve, so the copy
                // kept the type's identity.
                var udt = (Impl.UserDataType)plc.GetUserDataTypes(string.Empty).Single();
                Assert.Equal(valveGuid.ToString(), udt.GetTypeGuid());
                // Renaming makes the instance differ from its library version, and
                // HarmonizeProject is expected to restore the name Valve.
                udt.SetProperty("Name", "Valve_Renamed");
                library.HarmonizeProject(LibraryHarmonizeOptions.OutdatedVersion);
                Assert.Equal("Valve", plc.GetUserDataTypes(string.Empty).Single().GetName());

                // A library name that cannot be found raises InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => library.UpdateLibrary(null, "Unknown", UpdateMode.Force, DeleteMode.Yes, ConflictMode.No));
                // UpdateMode.Unknown is a defined enum value but is rejected as out of range.
                Assert.Throws<ArgumentOutOfRangeException>(() => library.UpdateLibrary(null, string.Empty, UpdateMode.Unknown, DeleteMode.Yes, ConflictMode.No));
                // DeleteMode.No is rejected for UpdateProject.
                Assert.Throws<ArgumentOutOfRangeException>(() => library.UpdateProject(UpdateMode.Force, DeleteMode.No, ConflictMode.No));
                // An undefined enum value such as 42 raises InvalidEnumArgumentException, a
                // different exception from the one for defined but rejected values.
                Assert.Throws<InvalidEnumArgumentException>(() => library.UpdateProject(UpdateMode.Force, DeleteMode.Yes, (ConflictMode)42));
                project.Close();
                // With no project open, an update with an empty library name is expected to
                // complete without throwing.
                library.UpdateLibrary(null, string.Empty, UpdateMode.Force, DeleteMode.Yes, ConflictMode.No);
            }
            finally
            {
                // Closing in finally keeps the global library from staying open if an assertion
                // fails.
                library.CloseGlobalLibrary();
            }
        }

        [Fact]
        public void ProjectLibraryFoldersAreCreatedDeletedAndCleanedUp()
        {
            var project = ImportedProject("Folders");
            var library = project.GetProjectLibrary();
            library.CreateFolder("X/Y");
            library.CreateFolder("X/Z");
            library.DeleteFolder("X/Z");
            library.DeleteFolder("X/Unknown");
            // An empty folder path is expected to be ignored.
            library.CreateFolder(string.Empty);
            project.Save();
            // FileOf works because Host.NewProject recorded the file under this project's name.
            var file = _host.FileOf(project);
            Assert.Contains(">Y</Attribute>", File.ReadAllText(file));
            Assert.DoesNotContain(">Z</Attribute>", File.ReadAllText(file));

            // A type without instances goes, with the folder it leaves empty; an unknown folder changes nothing.
            project.GetPlcs().Single().GetProgramBlocks("Imported/Motors").Single().Delete();
            library.CleanUp(LibraryCleanUpMode.Recursive, "Unknown");
            // Both types remain after the unknown folder is cleaned up.
            Assert.Equal(2, library.GetTypes().Count);
            // Motor lost its only instance with the deleted block and goes. Valve still has its
            // UDT instance and stays.
            library.CleanUp(LibraryCleanUpMode.Recursive, "Lib");
            Assert.Equal(new[] { "Valve" }, library.GetTypes().Select(type => type.GetName()));
            // A null path with OnlyEmptyDirectories cleans the whole library, removing the empty
            // folders X and Y.
            library.CleanUp(LibraryCleanUpMode.OnlyEmptyDirectories, null);
            project.Save();
            Assert.DoesNotContain(">X</Attribute>", File.ReadAllText(file));

            var plc = project.GetPlcs().Single();
            plc.GetUserDataTypes(string.Empty).Single().SetProperty("Name", "Valve_2");
            // ExactlyAsLibrary is expected to put back the library's name for the renamed UDT.
            library.HarmonizeProject(LibraryHarmonizeOptions.ExactlyAsLibrary);
            Assert.Equal("Valve", plc.GetUserDataTypes(string.Empty).Single().GetName());
            // A type whose instance is gone is deleted.
            plc.GetUserDataTypes(string.Empty).Single().Delete();
            // Deleting the type leaves the library empty once the type has no instance.
            library.FindLibraryType("Valve").Delete();
            Assert.Empty(library.GetTypes());

            // An undefined value such as 42 raises InvalidEnumArgumentException, while the defined
            // Unknown value raises ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => library.UpdateLibrary(null, "Shared", UpdateMode.Unknown, DeleteMode.Scoped, ConflictMode.Fail));
            Assert.Throws<InvalidEnumArgumentException>(() => library.UpdateLibrary(null, "Shared", (UpdateMode)42, DeleteMode.Scoped, ConflictMode.Fail));
            Assert.Throws<ArgumentOutOfRangeException>(() => library.UpdateProject(DeleteMode.Unknown));
            // For an unknown target library, the project library raises OpennessAccessException,
            // unlike the global library's InvalidOperationException above.
            Assert.Throws<OpennessAccessException>(() => library.UpdateLibrary(null, "Unknown", UpdateMode.Copy, DeleteMode.Global, ConflictMode.Skip));
        }

        [Fact]
        public void TypeVersionsAreExportedEditedReleasedInstantiatedAndSetBackByTheProjectUpdate()
        {
            var project = ImportedProject("Versions");
            var library = project.GetProjectLibrary();
            var plc = project.GetPlcs().Single();
            var valve = library.FindLibraryType("Valve");
            // Versions are looked up by their dotted number as a string.
            var first = valve.FindVersion("0.0.1");
            Assert.Null(valve.FindVersion("9.9.9"));
            // Text that is not a version number raises FormatException instead of returning null.
            Assert.Throws<FormatException>(() => valve.FindVersion("1.x"));
            Assert.Equal("Valve", Assert.Single(first.FindInstances("PLC_1")).GetName());
            Assert.Contains("ExternalSource", first.GetSupportedExportFormat());

            var export = _host.NewFolder("export");
            // With the empty format, the type is written under its relative folder, here
            // export/Lib/Valve.s7dcl.
            first.Export(export, string.Empty, LibraryExportOptions.None, true);
            Assert.StartsWith("TYPE \"Valve\"", File.ReadAllText(Path.Combine(export, "Lib", "Valve.s7dcl")));
            first.Export(export, "ExternalSource", LibraryExportOptions.None);
            first.Export(export, "AWL", LibraryExportOptions.None);
            // ExternalSource adds Valve.udt at the root, and AWL adds nothing, so exactly these
            // two entries remain.
            Assert.Equal(new[] { "Lib", "Valve.udt" }, Directory.GetFileSystemEntries(export).Select(Path.GetFileName).OrderBy(name => name));

            // Edit on a device that does not exist returns null.
            Assert.Null(first.Edit("Unknown"));
            var udt = (Impl.UserDataType)plc.GetUserDataTypes(string.Empty).Single();
            Assert.Equal(first.GetGuid().ToString(), udt.GetTypeVersionGuid());
            var work = first.Edit("PLC_1");
            Assert.Equal(LibraryTypeVersionState.InWork, work.GetState());
            // An empty version number is expected neither to throw nor to end the work, since the
            // same work version is released again below.
            work.Release(LibraryDependenciesMode.Global, string.Empty, "Tester", "Second");
            // "two" is not a version number, so it raises ArgumentException.
            Assert.Throws<ArgumentException>(() => work.Release(LibraryDependenciesMode.Global, "two", "Tester", "Second"));
            work.Release(LibraryDependenciesMode.Local, "0.0.2", "Tester", "Second");
            var second = valve.FindVersion("0.0.2");
            Assert.Equal(LibraryTypeVersionState.Commited, second.GetState());
            Assert.Equal("Second", second.GetComment());
            // Releasing moves the existing UDT instance to the new version 0.0.2.
            Assert.Equal(second.GetGuid().ToString(), udt.GetTypeVersionGuid());
            // Editing and then discarding creates no third version.
            second.Edit(string.Empty).Discard();
            Assert.Equal(2, valve.GetVersions().Count);

            first.SetAsDefault();
            // Once 0.0.1 is the default, the project update is expected to link the instance back
            // to it and remove 0.0.2, leaving a single version.
            library.UpdateProject(DeleteMode.Scoped);
            Assert.Equal(first.GetGuid().ToString(), ((Impl.UserDataType)plc.GetUserDataTypes(string.Empty).Single()).GetTypeVersionGuid());
            Assert.Equal(new[] { new Version(0, 0, 1) }, valve.GetVersions().Select(version => version.GetVersionNumber()));

            // Instantiated again after the block is deleted: a new instance in the folder given.
            plc.GetProgramBlocks("Imported/Motors").Single().Delete();
            var motor = library.FindLibraryType("Motor").GetVersions().Single();
            // An unknown device gets no instance, so no Motor block appears anywhere.
            motor.Instantiate("Unknown", string.Empty, "Again");
            Assert.DoesNotContain(plc.GetProgramBlocks(string.Empty), block => block.GetName() == "Motor");
            motor.Instantiate("PLC_1", string.Empty, "Again");
            // The new block lands in the folder "Again" given as the third argument and is linked
            // to Motor's single version.
            var again = (Impl.ProgramBlock)plc.GetProgramBlocks("Again").Single();
            Assert.Equal(motor.GetGuid().ToString(), again.GetTypeVersionGuid());
            var sources = _host.NewFolder("plain");
            Host.Write(sources, "Plain.scl", "FUNCTION \"Plain\" : Void\nBEGIN\nEND_FUNCTION\n");
            // A plain SCL block imported outside the library serves as a contrast case.
            plc.ImportBlocks(sources, string.Empty, GeneralImportOptions.Override);
            var plain = (Impl.ProgramBlock)plc.GetProgramBlocks(string.Empty).Single(block => block.GetName() == "Plain");
            Assert.False(plain.IsLibraryType());
            // A block that is not linked to a type has a null type GUID.
            Assert.Null(plain.GetTypeGuid());
        }

        [Fact]
        public void MasterCopiesAreMadeOfADeviceAndABlockAndInstantiatedByTheirContent()
        {
            var project = ImportedProject("Masters");
            var plc = project.GetPlcs().Single();
            var library = (Impl.ProjectLibrary)project.GetProjectLibrary();
            // CreateMasterCopy is reached through the Impl.BaseScripting cast. The device copy
            // goes into the master-copy folder "Devices".
            var device = ((Impl.BaseScripting)plc).CreateMasterCopy("Devices");
            var block = ((Impl.BaseScripting)plc.GetProgramBlocks("Imported/Motors").Single()).CreateMasterCopy(string.Empty);
            // A library type is expected to yield no master copy, giving null.
            Assert.Null(((Impl.BaseScripting)library.GetTypes().First()).CreateMasterCopy(string.Empty));

            // Both copies are expected, listed with the block's Motor before the device's PLC_1.
            Assert.Equal(new[] { "Motor", "PLC_1" }, library.GetMasterCopies().Select(copy => copy.GetName()));
            Assert.Equal("Siemens.Engineering.HW.Device", device.GetContentType());
            Assert.Equal("PLC_1", device.GetContentName());
            Assert.StartsWith("Siemens.Engineering.SW.Blocks.", block.GetContentType());
            Assert.Equal(Environment.UserName, block.GetAuthor());

            // A device master copy puts a second PLC into the project.
            device.Instantiate(string.Empty, string.Empty, "Line");
            // Instantiating the device master copy is expected to add a second PLC to the project.
            Assert.Equal(2, project.GetPlcs().Count);

            plc.GetProgramBlocks("Imported/Motors").Single().Delete();
            // An unknown device, an HMI device and an unknown software unit are each expected to
            // place no block.
            block.Instantiate("Unknown", string.Empty, string.Empty);
            block.Instantiate("HMI_2", string.Empty, string.Empty);
            block.Instantiate("PLC_1", "NoUnit", string.Empty);
            Assert.DoesNotContain("Motor", plc.GetProgramBlocks(string.Empty).Select(item => item.GetName()));
            block.Instantiate("PLC_1", string.Empty, "Copies");
            // The block is placed in the folder "Copies" under its original name.
            Assert.Equal("Motor", plc.GetProgramBlocks("Copies").Single().GetName());

            // A tag table goes into the folder given; a tag into the table that the path names, made when missing.
            var tags = _host.NewFolder("tags");
            // The tag table Tags holds one Bool tag, Start, at %I0.0.
            Host.Write(tags, "Tags.xml", "<Document><Engineering version=\"V21\" /><SW.Tags.PlcTagTable ID=\"0\"><AttributeList><Name>Tags</Name></AttributeList><ObjectList>" +
                "<SW.Tags.PlcTag ID=\"1\" CompositionName=\"Tags\"><AttributeList><Name>Start</Name><DataTypeName>Bool</DataTypeName><LogicalAddress>%I0.0</LogicalAddress></AttributeList></SW.Tags.PlcTag>" +
                "</ObjectList></SW.Tags.PlcTagTable></Document>");
            plc.ImportPlcTags(tags, string.Empty, GeneralImportOptions.Override);
            var table = plc.GetPlcTagTables(string.Empty).Single();
            // Master copies are made of both the table and its single tag.
            var tableCopy = ((Impl.BaseScripting)table).CreateMasterCopy(string.Empty);
            var tagCopy = ((Impl.BaseScripting)table.GetPlcTags().Single()).CreateMasterCopy(string.Empty);
            tableCopy.Instantiate("PLC_1", string.Empty, "Copies");
            tagCopy.Instantiate("PLC_1", string.Empty, "Copies/Extra");
            // Names are sorted, so the assertion does not depend on listing order.
            Assert.Equal(new[] { "Extra", "Tags" }, plc.GetPlcTagTables("Copies").Select(item => item.GetName()).OrderBy(name => name));
            Assert.Equal("Start", plc.GetPlcTagTables("Copies").Single(item => item.GetName() == "Extra").GetPlcTags().Single().GetName());
        }

        /// <summary>A new project with the devices (the open project closed first).</summary>
        private IProject NewProject(string name)
        {
            // Closing the open project first ensures the new project becomes the portal's only
            // open one.
            _host.Clean();
            return _host.NewProjectWithDevices(name);
        }

        /// <summary>A project with the devices whose library holds the types made from Sources() in the folder "Lib".</summary>
        private IProject ImportedProject(string name)
        {
            var project = NewProject(name);
            // Import arguments are the source folder, device PLC_1, the default software unit
            // (empty), the instance folder "Imported" and the library folder "Lib".
            project.GetProjectLibrary().Import(Sources(), "PLC_1", string.Empty, "Imported", "Lib");
            return project;
        }

        /// <summary>A folder with a PLC data type "Valve" and, in the subfolder "Motors", a function block "Motor" using it.</summary>
        private string Sources()
        {
            // Each call writes into a new folder, so every import reads fresh copies.
            var root = _host.NewFolder("sources");
            Host.Write(root, "Valve.s7dcl",
                "TYPE \"Valve\"\nVERSION : 0.1\n   STRUCT\n      Open : Bool;\n   END_STRUCT;\nEND_TYPE\n");
            // Motor declares an input of the type Valve, so the block depends on the UDT type.
            Host.Write(root, "Motors/Motor.s7dcl",
                "FUNCTION_BLOCK \"Motor\"\nVERSION : 0.1\n   VAR_INPUT\n      Start : Bool;\n      Valve : \"Valve\";\n   END_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n");
            return root;
        }
    }
}
