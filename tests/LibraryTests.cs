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
    [Collection(nameof(Host))]
    public class LibraryTests
    {
        private readonly Host _host;

        public LibraryTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void ProjectLibraryImportMakesTypesOfTheDocumentsAndLinksTheImportedObjects()
        {
            var project = ImportedProject("Import");
            var library = project.GetProjectLibrary();

            Assert.Equal(new[] { "Valve", "Motor" }, library.GetTypes().Select(type => type.GetName()));
            var motor = library.FindLibraryType("Motor");
            Assert.Equal("Lib/Motors", motor.GetRelativePath());
            var version = Assert.Single(motor.GetVersions());
            Assert.Equal(new Version(0, 0, 1), version.GetVersionNumber());
            Assert.Equal(LibraryTypeVersionState.Commited, version.GetState());

            var plc = project.GetPlcs().Single();
            var block = (Impl.ProgramBlock)plc.GetProgramBlocks("Imported/Motors").Single();
            Assert.True(block.IsLibraryType());
            Assert.Equal(motor.GetGuid().ToString(), block.GetTypeGuid());
            Assert.Equal(version.GetGuid().ToString(), block.GetTypeVersionGuid());
            var udt = (Impl.UserDataType)plc.GetUserDataTypes(string.Empty).Single();
            Assert.Equal(library.FindLibraryType("Valve").GetGuid().ToString(), udt.GetTypeGuid());

            // Imported again: the folders are reused, the documents whose objects exist are refused.
            library.Import(Sources(), "PLC_1", string.Empty, "Imported", "Lib");
            Assert.Equal(2, library.GetTypes().Count);
            Assert.Null(library.FindLibraryType("Nothing"));
        }

        /// <summary>A project with the devices whose library holds the types made from Sources() in the folder "Lib".</summary>
        private IProject ImportedProject(string name)
        {
            var project = _host.NewProjectWithDevices(name);
            project.GetProjectLibrary().Import(Sources(), "PLC_1", string.Empty, "Imported", "Lib");
            return project;
        }

        /// <summary>A folder with a PLC data type "Valve" and, in the subfolder "Motors", a function block "Motor" using it.</summary>
        private string Sources()
        {
            var root = _host.NewFolder("sources");
            Directory.CreateDirectory(Path.Combine(root, "Motors"));
            File.WriteAllText(Path.Combine(root, "Valve.s7dcl"),
                "TYPE \"Valve\"\nVERSION : 0.1\n   STRUCT\n      Open : Bool;\n   END_STRUCT;\nEND_TYPE\n");
            File.WriteAllText(Path.Combine(root, "Motors", "Motor.s7dcl"),
                "FUNCTION_BLOCK \"Motor\"\nVERSION : 0.1\n   VAR_INPUT\n      Start : Bool;\n      Valve : \"Valve\";\n   END_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n");
            return root;
        }
    }
}
