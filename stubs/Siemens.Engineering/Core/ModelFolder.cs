// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// The folder of a model file (a project or a global library): creating it, copying it, packing it into a
// zip archive and unpacking such an archive.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    internal static class ModelFolder
    {
        /// <summary>
        /// Creates the folder &lt;targetDirectory&gt;/&lt;name&gt; of a new project or library; refused when it exists or
        /// when one of the open ones has the name. Kind names it in the messages ("project", "library").
        /// </summary>
        internal static DirectoryInfo Create<T>(Composition<T> open, DirectoryInfo targetDirectory, string name, string kind) where T : EngineeringObject
        {
            if (targetDirectory == null || string.IsNullOrEmpty(name))
            {
                throw new EngineeringException($"The directory and the name of the {kind} must be given.");
            }
            var folder = new DirectoryInfo(Path.Combine(targetDirectory.FullName, name));
            if (folder.Exists)
            {
                throw new EngineeringException($"The {kind} folder '{folder.FullName}' already exists.");
            }
            if (open.Find(name) != null)
            {
                throw new EngineeringException($"A {kind} with the name '{name}' is already open.");
            }
            folder.Create();
            return folder;
        }

        /// <summary>Copies the files and folders of source into target, all but the file named skipFile at the top.</summary>
        internal static void Copy(DirectoryInfo source, DirectoryInfo target, string skipFile = null)
        {
            target.Create();
            foreach (var file in source.EnumerateFiles())
            {
                if (file.Name != skipFile)
                {
                    file.CopyTo(Path.Combine(target.FullName, file.Name), true);
                }
            }
            foreach (var folder in source.EnumerateDirectories())
            {
                Copy(folder, target.CreateSubdirectory(folder.Name));
            }
        }

        /// <summary>
        /// Packs the folder of the model file into the zip file &lt;targetDirectory&gt;/&lt;targetName&gt;; its entries sit
        /// in a folder named like the object, with the model file &lt;name&gt;&lt;extension&gt; holding the given model.
        /// </summary>
        internal static void Pack(DirectoryInfo targetDirectory, string targetName, bool compressed, string name, FileInfo modelFile, string extension, XElement model)
        {
            targetDirectory?.Refresh();
            if (targetDirectory == null || !targetDirectory.Exists || string.IsNullOrEmpty(targetName))
            {
                throw new EngineeringException("The archive directory must exist and the archive name must be given.");
            }
            var archive = new FileInfo(Path.Combine(targetDirectory.FullName, targetName));
            if (archive.Exists)
            {
                throw new EngineeringException($"The archive '{archive.FullName}' already exists.");
            }
            var level = compressed ? CompressionLevel.Optimal : CompressionLevel.NoCompression;
            using (var zip = ZipFile.Open(archive.FullName, ZipArchiveMode.Create))
            {
                var folder = modelFile?.Directory;
                if (folder != null && folder.Exists)
                {
                    foreach (var file in folder.EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        if (file.FullName == modelFile.FullName || file.FullName == archive.FullName)
                        {
                            continue;
                        }
                        var relative = file.FullName.Substring(folder.FullName.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        zip.CreateEntryFromFile(file.FullName, name + "/" + relative.Replace('\\', '/'), level);
                    }
                }
                var entry = zip.CreateEntry(name + "/" + name + extension, level);
                using (var stream = entry.Open())
                {
                    new XDocument(model).Save(stream);
                }
            }
        }

        /// <summary>
        /// Unpacks a zip file made by Pack into targetDirectory (none of its files may exist there yet) and
        /// returns the unpacked model file: the first entry that isModelFile accepts. Kind names the object
        /// ("project", "library") in the messages.
        /// </summary>
        internal static FileInfo Unpack(FileInfo archive, DirectoryInfo targetDirectory, Func<string, bool> isModelFile, string kind)
        {
            if (archive == null || !archive.Exists || targetDirectory == null)
            {
                throw new EngineeringException($"The archive '{archive?.FullName}' does not exist.");
            }
            string modelEntry;
            try
            {
                using (var zip = ZipFile.OpenRead(archive.FullName))
                {
                    modelEntry = zip.Entries.Select(entry => entry.FullName).FirstOrDefault(isModelFile);
                    if (modelEntry == null)
                    {
                        throw new EngineeringException($"The archive '{archive.FullName}' holds no {kind}.");
                    }
                    foreach (var entry in zip.Entries)
                    {
                        if (File.Exists(Path.Combine(targetDirectory.FullName, entry.FullName)))
                        {
                            throw new EngineeringException($"The file '{entry.FullName}' already exists in '{targetDirectory.FullName}'.");
                        }
                    }
                }
                targetDirectory.Create();
                ZipFile.ExtractToDirectory(archive.FullName, targetDirectory.FullName);
            }
            catch (InvalidDataException e)
            {
                throw new EngineeringException($"The file '{archive.FullName}' is not a {kind} archive: {e.Message}");
            }
            return new FileInfo(Path.Combine(targetDirectory.FullName, modelEntry));
        }
    }
}
