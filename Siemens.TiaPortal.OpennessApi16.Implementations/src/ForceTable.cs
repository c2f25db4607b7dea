/*
 * Wraps a PLC force table behind the IForceTable contract. PlcDataBase drives export through
 * InnerExport, which writes SimaticML through the engineering object's Export using options mapped
 * by ParseOptions. Source generation, document export, GetType and delete all throw
 * NotSupportedException, so a force table can be exported, checked for consistency and opened in
 * the editor, but not removed through this wrapper. IsConsistent and ShowInEditor log engineering
 * failures and rethrow them as OpennessAccessException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.SW.WatchAndForceTables;
using Siemens.TiaPortal.OpennessApi16.Implementations.PlcLangBase;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;

namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class ForceTable : PlcDataBase, IForceTable
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly PlcForceTable _plcForceTable;
    private ILog _log = LogManager.GetLogger(typeof(ForceTable));

    internal ForceTable(PlcForceTable forceTable) : base(forceTable, LogManager.GetLogger(typeof(ForceTable)))
    {
        _plcForceTable = forceTable ?? throw new ArgumentNullException(nameof(forceTable));
    }

    public override string _name => _plcForceTable.Name;

    /// <summary>
    /// SimaticML is the only format listed, which matches the single format InnerExport produces.
    /// </summary>
    public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

    protected override void InnerExport(string filePath, ExportOptions exportOptions)
    {
        // The FileInfo only names the target, and the engineering Export writes the file. Nothing
        // is caught here, so export failures propagate to the base export caller.
        _plcForceTable.Export(new FileInfo(filePath),
            ParseOptions(exportOptions));
        _log.Info($"PLC force table: {_plcForceTable.Name} exported successfully as SimaticML");
    }

    /// <summary>
    /// This function is not supported
    /// </summary>
    protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
    {
        throw new NotSupportedException("Force table can not generate external source");
    }

    /// <summary>
    /// This function is not supported
    /// </summary>
    protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
    {
        throw new NotSupportedException("Force table can not be exported as SimaticSD");
    }

    protected override List<string> GetParentGroupName()
    {
        // Parent folders are resolved as watch-and-force-table user groups, the same group type
        // WatchTable uses.
        return GetParentGroupName<PlcWatchAndForceTableUserGroup>(_plcForceTable);
    }

    /// <summary>
    /// This method is not supported
    /// </summary>
    public override string GetType()
    {
        throw new NotSupportedException("The method is not supported in this API version.");
    }

    /// <summary>
    /// This method is not supported
    /// </summary>
    protected override void InnerDelete()
    {
        // Deletion is refused with an exception that names the table, unlike WatchTable, which
        // deletes and disposes.
        throw new NotSupportedException("Force table: " + _plcForceTable.Name + " can not be deleted");
    }

    /// <summary>
    /// Gets a value indicating whether a PLC Force Table object is consistent.
    /// </summary>
    /// <returns>If the PLC Force Table object is consisten return true</returns>
    public bool IsConsistent()
    {
        bool isConsistent;

        try
        {
            // Reading the property can raise engineering errors. Only EngineeringException and
            // NonRecoverableException are converted below; any other exception escapes unchanged.
            isConsistent = _plcForceTable.IsConsistent;
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            // The new exception is built from the trimmed message alone, and the null-conditional
            // passes null through when there is no message. It is logged with an empty text so the
            // exception carries the detail, then thrown in place of the original.
            OpennessAccessException customE = new(ex.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }

        return isConsistent;
    }

    /// <summary>
    /// Open the PLC force table in the current editor
    /// </summary>
    public void ShowInEditor()
    {
        try
        {
            _plcForceTable.ShowInEditor();
        }
        catch (Exception ex)
        {
            // Unlike IsConsistent, every exception type is caught and rewrapped here, so callers
            // only ever see OpennessAccessException from this method.
            OpennessAccessException customE = new(ex.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }
    }
}
