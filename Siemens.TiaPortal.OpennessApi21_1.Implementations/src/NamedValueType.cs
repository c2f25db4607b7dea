/*
 * Wraps one named value type stored as a file on disk, identified only by its full path, which is
 * fixed when the object is created. The name comes from the path alone, the namespace from a text
 * search of the file content, and export copies the file unchanged under an .nvt extension. Export
 * can also rebuild the folders that follow a "TYPES" directory in the source path. Each public
 * method turns EngineeringException and NonRecoverableException into a logged
 * OpennessAccessException; any other exception reaches the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Siemens.Engineering;
using Siemens.TiaPortal.OpennessApi21_1.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization;
using log4net;
using System.Runtime.InteropServices;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <summary>
    /// Represents a version of a named value type
    /// </summary>
    public sealed class NamedValueType : MarshalByRefObject, INamedValueType
    {
        /// <summary>
        /// Represents the file name and path of the named value type
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _fileFullPath;

        /// <summary>
        /// Logger shared by all methods of this class; every call logs at Info on entry and at
        /// Debug on success.
        /// </summary>
        private ILog _log = LogManager.GetLogger(typeof(NamedValueType));
        
        /// <summary>
        /// Only null is rejected; the path is not checked for existence, so a missing file shows up
        /// later when GetNamespace or Export reads it.
        /// </summary>
        internal NamedValueType(string fullPath) 
        {
            if (fullPath == null) throw new ArgumentNullException(nameof(fullPath));
            _fileFullPath = fullPath;
        }

        /// <summary>
        /// Returns the file name of the Named Value Type
        /// </summary>
        public String GetName() 
        {
            _log.Info($"Retrieving named value type name...");
            string result;

            try
            {
                // Works on the path string only, without touching the disk: for example
                // "C:\proj\TYPES\Valve.xyz" gives "Valve".
                result = Path.GetFileNameWithoutExtension(_fileFullPath);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                // The filter catches only these two exception types; the message is trimmed,
                // logged and rethrown as OpennessAccessException.
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }

            _log.Debug($"Named value type name: {result}");
            return result;
        }

        /// <summary>
        /// Returns the namespace for the Named Value Type
        /// </summary>
        public string GetNamespace()
        {
            _log.Info($"Retrieving named value type namespace...");

            try
            {
                // Reads the whole file into memory; I/O errors such as a missing file are not
                // matched by the catch filter and propagate as thrown.
                string fileContent = File.ReadAllText(_fileFullPath);
                // Case-sensitive match of "NAMESPACE", whitespace, then word characters anywhere
                // in the text; for "NAMESPACE Drives" group 1 is "Drives". Only the first
                // occurrence is used.
                Regex regex = new Regex(@"NAMESPACE\s+(\w+)");
                Match match = regex.Match(fileContent);

                if (match.Success)
                {
                    _log.Debug($"Named value type namespace: {match.Groups[1].Value}");
                    return match.Groups[1].Value;
                }
                _log.Warn($"Namespace not found");
                _log.Debug($"Named value type namespace retrieval finished without result");
                // No match is not an error: callers get an empty string and a warning is logged.
                return "";
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }
        }

        /// <summary>
        /// Exports named value type to the given location (target directory path)
        /// </summary>
        /// <param name="targetDirectoryPath">Target export path, absolute file system path</param>
        /// <param name="keepFolderStructure">If set, dataType is not exported into a file named after the dataType but to a subdirectory named after the folder structure of the dataType within multiple plcBlockGroup subdirectories</param>
        public void Export(string targetDirectoryPath, [Optional] bool keepFolderStructure) 
        {
            _log.Info($"Exporting named value type from '{_fileFullPath}' to '{targetDirectoryPath}'...");
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(_fileFullPath);
                string newExtension = "nvt";

                // Default target is the file name with the new extension directly under
                // targetDirectoryPath, used when keepFolderStructure is false.
                string targetPath = BasicHelper.BuildPath(targetDirectoryPath, null, fileName, newExtension);

                if (keepFolderStructure)
                {
                    // Splits on both separator styles so Windows and forward-slash paths both
                    // yield one entry per folder.
                    string[] partsOfPath = Path.GetDirectoryName(_fileFullPath).Split('\\', '/');

                    // IndexOf returns -1 when no part is exactly "TYPES" (case-sensitive), so the
                    // loop below then starts at 0 and copies every folder of the source directory.
                    int iTypesDirectoryPosition = Array.IndexOf(partsOfPath, "TYPES");

                    List<string> moreFolderLevels = new List<string>();

                    // Example: directory "C:\proj\TYPES\Motors\Pumps" gives "TYPES" at index 2, so
                    // the extra levels are ["Motors", "Pumps"].
                    for (int i = iTypesDirectoryPosition + 1; i < partsOfPath.Length; i++)
                    {
                        moreFolderLevels.Add(partsOfPath[i]);
                    }

                    targetPath = BasicHelper.BuildPath(targetDirectoryPath, moreFolderLevels, fileName, newExtension);
                }

                if (File.Exists(targetPath))
                {
                    // Any existing target is removed first, so the copy below always writes a
                    // fresh file.
                    File.Delete(targetPath);
                }
                // Creates the target's parent folders, including the extra levels added above,
                // before the copy needs them.
                Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(targetPath)));
                File.Copy(_fileFullPath, targetPath, true);
                _log.Debug($"Named value type: {fileName} exported successfully");
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                OpennessAccessException newException = new OpennessAccessException(ex.Message?.Trim());
                _log.Error("", newException);
                throw newException;
            }
        }
    }
}
