// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the device item features: software container, module description updater, web server pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.HW.HardwareCatalog;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.HW.Features
{
    public class SoftwareContainer
    {
        private readonly DeviceItem _owner;

        internal SoftwareContainer(DeviceItem owner)
        {
            _owner = owner;
        }

        public Software Software => _owner.Software;
    }

    /// <summary>
    /// Updates the module description (attribute "Description") of a device item to the one of its catalog
    /// entry; CanUpdate is true when the item's type is in the catalog and its description differs (e.g.
    /// after ChangeType to a new firmware).
    /// </summary>
    public class ModuleDescriptionUpdater
    {
        private readonly DeviceItem _owner;

        internal ModuleDescriptionUpdater(DeviceItem owner)
        {
            _owner = owner;
        }

        public bool CanUpdate
        {
            get
            {
                var entry = CatalogEntry.Lookup(_owner.TypeIdentifier);
                return entry != null && entry.Description != _owner.Get<string>("Description");
            }
        }

        public bool UpdateModuleDescription()
        {
            if (!CanUpdate)
            {
                return false;
            }
            _owner.Set("Description", CatalogEntry.Lookup(_owner.TypeIdentifier).Description);
            return true;
        }
    }

    [Flags]
    public enum WebDBGenerateOptions
    {
        Override = 1
    }

    /// <summary>
    /// Generates the web server data blocks of a CPU from an HTML directory: a control block "WWW_&lt;application&gt;"
    /// (number 333) naming the default page, and one fragment block "&lt;application&gt;_Fragment&lt;n&gt;" per file
    /// of the directory (numbers from 334), each naming its file. Blocks of those names are replaced only with
    /// WebDBGenerateOptions.Override.
    /// </summary>
    public class WebserverUserDefinedPages
    {
        private readonly DeviceItem _owner;

        internal WebserverUserDefinedPages(DeviceItem owner)
        {
            _owner = owner;
        }

        public ICollection GenerateBlocks(DirectoryInfo htmlDirectory, FileInfo defaultPage, string applicationName, WebDBGenerateOptions options)
        {
            if (!(_owner.Software is PlcSoftware software))
            {
                throw new EngineeringException($"The device item '{_owner.Name}' holds no PLC software.");
            }
            if (htmlDirectory == null || !htmlDirectory.Exists)
            {
                throw new EngineeringException($"The HTML directory '{htmlDirectory?.FullName}' does not exist.");
            }
            if (defaultPage == null || !defaultPage.Exists)
            {
                throw new EngineeringException($"The default HTML page '{defaultPage?.FullName}' does not exist.");
            }
            if (string.IsNullOrEmpty(applicationName))
            {
                throw new EngineeringException("The web application name must not be empty.");
            }
            var files = htmlDirectory.EnumerateFiles("*", SearchOption.AllDirectories).OrderBy(file => file.FullName, StringComparer.Ordinal).ToList();
            var blocks = software.BlockGroup.Blocks;
            var names = new[] { "WWW_" + applicationName }.Concat(files.Select((file, i) => applicationName + "_Fragment" + i)).ToList();
            if ((options & WebDBGenerateOptions.Override) == 0 && names.Any(name => blocks.Find(name) != null))
            {
                throw new EngineeringException($"Web server blocks of the application '{applicationName}' already exist.");
            }
            var generated = new List<PlcBlock>();
            for (var i = 0; i < names.Count; i++)
            {
                var block = new GlobalDB();
                block.NameValue = names[i];
                block.Attributes["Number"] = 333 + i;
                block.Attributes["ProgrammingLanguage"] = ProgrammingLanguage.DB;
                block.Attributes["WebFile"] = i == 0
                    ? defaultPage.Name
                    : files[i - 1].FullName.Substring(htmlDirectory.FullName.Length).TrimStart('\\', '/');
                generated.Add(blocks.Add(block));
            }
            return generated;
        }
    }
}
