/*
 * Wraps a PLC user data type behind the IUserDataType contract. Besides SimaticML export, it can
 * write an external source file: InnerGenerateExternalSource hands off to GenerateSource, which
 * builds a .udt path, optionally nested under the type's user-group folders, replaces any existing
 * file, and has the external source system group generate the text. Compile logs grouped compiler
 * messages. Three library methods read the LibraryTypeInstanceInfo service to tell whether the
 * type is a library type instance and to fetch its GUIDs. Know-how protected types are skipped by
 * export and source generation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;
using Siemens.TiaPortal.OpennessApi16.Implementations.PlcLangBase;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class UserDataType : PlcDataBase, IUserDataType
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly PlcType _userDataType;
    private ILog _log = LogManager.GetLogger(typeof(UserDataType));

    internal UserDataType(PlcType userDataType) : base(userDataType, LogManager.GetLogger(typeof(UserDataType)))
    {
        _userDataType = userDataType ?? throw new ArgumentNullException(nameof(userDataType));
    }

    /// <summary>
    /// Gets a value indicating whether a PLC User Data Type object is consistent.
    /// </summary>
    /// <returns>If the PLC User Data Type object is consisten return true</returns>
    public bool IsConsistent()
    {
        bool isConsistent;

        try
        {
            // Only EngineeringException and NonRecoverableException are converted to
            // OpennessAccessException; other exceptions pass through as they are.
            isConsistent = _userDataType.IsConsistent;
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            OpennessAccessException customE = new(ex.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }

        return isConsistent;
    }

    /// <summary>
    /// Generates an external source file
    /// </summary>
    /// <param name="targetDirectoryPath">Path of the target directory</param>
    /// <param name="keepFolderStructure">Specifies whether the folder structure of the parent groups is kept or not</param>
    private void GenerateSource(string targetDirectoryPath, [Optional] bool keepFolderStructure)
    {
        // A protected type is not turned into source. The method logs and returns before any path,
        // folder or file is touched.
        if (_userDataType.IsKnowHowProtected)
        {
            _log.Info(
                $"PLC user data type  {_userDataType.Name} is know how protected, so ignore this");
            return;
        }

        // The source generator belongs to the external source system group, which the base helper
        // looks up starting from this type.
        PlcExternalSourceSystemGroup plcExternalSourceSystemGroup =
            GetExternalSourceSystemGroupOverParent(_userDataType);

        // GenerateSource takes a list, but this one holds only this type, so each call writes
        // exactly one file.
        List<IGenerateSource> sourceInformationList = new() { _userDataType };

        string fileExtension = "udt";
        try
        {
            // The flat path is built first. When keepFolderStructure is set, it is replaced by a
            // path whose folder part comes from this type's PlcTypeUserGroup parent names.
            string filePath = BasicHelper.BuildPath(targetDirectoryPath, null, _userDataType.Name, fileExtension);

            if (keepFolderStructure)
            {
                filePath = BasicHelper.BuildPath(targetDirectoryPath,
                    GetParentGroupName<PlcTypeUserGroup>(_userDataType),
                    _userDataType.Name, fileExtension);
            }

            // Any file already at the path is removed before generation, so the result holds only
            // freshly generated text.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // CreateDirectory creates every missing folder on the path, including nested group
            // folders, and does nothing if they already exist. The directory part is first passed
            // through NameToPathName.
            Directory.CreateDirectory(BasicHelper.NameToPathName(Path.GetDirectoryName(filePath)));
            plcExternalSourceSystemGroup.GenerateSource(sourceInformationList, new FileInfo(filePath));

            _log.Info($"PLC User data type: {_userDataType.Name} external source successfully generated");
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            // Only engineering exceptions are wrapped and logged. IO errors from File.Delete or
            // Directory.CreateDirectory reach the caller unchanged.
            OpennessAccessException customE = new(ex.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }
    }

    public override string _name => _userDataType.Name;

    /// <summary>
    /// Two formats are listed: SimaticML is served by InnerExport and ExternalSource by
    /// InnerGenerateExternalSource.
    /// </summary>
    public override List<string> _supportedExportFormats => new List<string> { "SimaticML", "ExternalSource" };

    protected override void InnerExport(string filePath, ExportOptions exportOptions)
    {
        // Here a protected type is logged at Error level and skipped. No file is written and no
        // exception is raised.
        if (_userDataType.IsKnowHowProtected)
        {
            _log.Error(
                $"PLC user data type {_userDataType.Name} is know how protected, so ignore this");
            return;
        }

        _userDataType.Export(new FileInfo(filePath),
            ParseOptions(exportOptions));
        _log.Info($"PLC user data type: {_userDataType.Name} exported successfully as SimaticML");
    }

    protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
    {
        GenerateSource(targetDirectoryPath, keepFolderStructure);
    }

    protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
    {
        throw new NotSupportedException("The method is not supported in this API version.");
    }

    protected override List<string> GetParentGroupName()
    {
        return GetParentGroupName<PlcTypeUserGroup>(_userDataType);
    }

    /// <summary>
    /// Gets the type name of the object
    /// </summary>
    /// <returns>UserDataType</returns>
    public override string GetType()
    {
        // This returns a fixed type name, whereas the other wrappers in this set throw from
        // GetType.
        return "UserDataType";
    }

    protected override void InnerDelete()
    {
        _userDataType.Delete();
        Dispose();
    }

    /// <summary>
    /// Compiles the PLC User Data Type object and its child object and writes 
    /// messages (Open Compile service messages) to the Openness log file.
    /// </summary>
    public void Compile()
    {
        // Unlike TechnologyObject.Compile, there is no know-how protection check before compiling.
        _log.Info($"Compile the PLC user data type. Result: ");

        //Compiler messages:
        CompilerResult compiled = null;
        // The service lookup is outside the try block, so only failures of the compile call itself
        // are logged and swallowed.
        ICompilable compilable = _userDataType.GetService<ICompilable>();
        List<string> allMessages = new();
        CompilerHelper compilerHelper = new();

        try
        {
            compiled = compilable.Compile();
        }
        catch (Exception ex)
        {
            _log.Error($"ERROR: Compile failed with the following message: {ex.ToString()}");
            return;
        }

        if (compiled.Messages.Count > 0)
        {
            if (compiled.Messages != null && compiled.Messages.Count > 0)
            {
                // Messages are collected per state name and then de-duplicated, so a text returned
                // under several states is logged once, at Info level.
                List<string> warnings = compilerHelper.GetCompilerMessages(compiled, "Warning");
                List<string> errors = compilerHelper.GetCompilerMessages(compiled, "Error");
                List<string> success = compilerHelper.GetCompilerMessages(compiled, "Success");

                allMessages.AddRange(warnings);
                allMessages.AddRange(errors);
                allMessages.AddRange(success);
                allMessages = allMessages.Distinct().ToList();
            }

            foreach (string msg in allMessages)
            {
                _log.Info($"{msg}");
            }
        }
    }
    /// <summary>
    /// This function is not supported
    /// </summary>
    public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
    {
        throw new NotSupportedException("The method is not supported in this API version.");
    }

    /// <summary>
    /// Get Guid from parent object with service LibraryTypeInstanceInfo
    /// </summary>
    public string GetTypeGuid()
    {
        try
        {
            // A null service is treated as "not a library type": a warning is logged and null is
            // returned instead of a GUID.
            LibraryTypeInstanceInfo libraryObject =
                _userDataType.GetService<LibraryTypeInstanceInfo>();

            if (libraryObject == null)
            {
                _log.Warn("User data type: " + _userDataType.Name + " is not a library type ");
                return null;
            }

            // The base helper reads the GUID from the library info. Any exception there or in
            // GetService is logged and rethrown as OpennessAccessException.
            return GetTypeGuidBase(libraryObject);
        }
        catch (Exception e)
        {
            OpennessAccessException customE = new(e.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }
    }

    /// <summary>
    /// Get version Guid from parent object with service LibraryTypeInstanceInfo
    /// </summary>
    public string GetTypeVersionGuid()
    {
        try
        {
            LibraryTypeInstanceInfo libraryObject =
                _userDataType.GetService<LibraryTypeInstanceInfo>();

            if (libraryObject == null)
            {
                _log.Warn("User data type: " + _userDataType.Name + " is not a library type ");
                return null;
            }

            // This follows the same flow as GetTypeGuid but reads the version GUID through the
            // base helper.
            return GetTypeVersionGuidBase(libraryObject);
        }
        catch (Exception e)
        {
            OpennessAccessException customE = new(e.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }
    }

    /// <summary>
    /// Check if the element is library type
    /// </summary>
    public bool IsLibraryType()
    {
        try
        {
            LibraryTypeInstanceInfo libraryObject =
                _userDataType.GetService<LibraryTypeInstanceInfo>();

            // Only the presence of the service matters here, so this returns true exactly when the
            // two GUID methods would not return null early.
            if (libraryObject != null)
            {
                return true;
            }

            return false;
        }
        catch (Exception e)
        {
            OpennessAccessException customE = new(e.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }
    }
}
