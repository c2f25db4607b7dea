/*
 * Wraps a PLC watch table behind the IWatchTable contract. It supports SimaticML export,
 * consistency checks, opening in the editor and deletion. Source generation, document export and
 * GetType throw NotSupportedException. It mirrors ForceTable, except that InnerDelete removes the
 * table from the project and then disposes the wrapper. IsConsistent and ShowInEditor log
 * engineering failures and rethrow them as OpennessAccessException.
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

public sealed class WatchTable : PlcDataBase, IWatchTable
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly PlcWatchTable _plcWatchTable;
    private ILog _log = LogManager.GetLogger(typeof(WatchTable));

    internal WatchTable(PlcWatchTable watchTable) : base(watchTable, LogManager.GetLogger(typeof(WatchTable)))
    {
        _plcWatchTable = watchTable ?? throw new ArgumentNullException(nameof(watchTable));
    }

    public override string _name => _plcWatchTable.Name;

    /// <summary>
    /// SimaticML is the only format, matching what InnerExport writes.
    /// </summary>
    public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

    protected override void InnerExport(string filePath, ExportOptions exportOptions)
    {
        // The engineering Export writes the file using options mapped by ParseOptions. Failures
        // are not caught here.
        _plcWatchTable.Export(new FileInfo(filePath),
            ParseOptions(exportOptions));
        _log.Info($"PLC watch table: {_plcWatchTable.Name} exported successfully as SimaticML");
    }

    /// <summary>
    /// This function is not supported
    /// </summary>
    protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
    {
        throw new NotSupportedException("Watch table can not generate external source");
    }

    /// <summary>
    /// This function is not supported
    /// </summary>
    protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
    {
        throw new NotSupportedException("Watch table can not be exported as SimaticSD");
    }

    protected override List<string> GetParentGroupName()
    {
        // Parent folders are resolved through the shared watch-and-force-table user group type, as
        // in ForceTable.
        return GetParentGroupName<PlcWatchAndForceTableUserGroup>(_plcWatchTable);
    }
    public override string GetType()
    {
        throw new NotSupportedException("The method is not supported in this API version.");
    }

    protected override void InnerDelete()
    {
        // The table is deleted from the project first. Dispose runs only if that succeeds, so a
        // failed delete leaves the wrapper intact.
        _plcWatchTable.Delete();
        Dispose();
    }

    /// <summary>
    /// Gets a value indicating whether a PLC Watch Table object is consistent.
    /// </summary>
    /// <returns>If the PLC Watch Table object is consisten return true</returns>
    public bool IsConsistent()
    {
        bool isConsistent;

        try
        {
            // Only EngineeringException and NonRecoverableException are converted below; any other
            // exception escapes unchanged.
            isConsistent = _plcWatchTable.IsConsistent;
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            // The new exception carries only the trimmed message. It is logged with an empty text
            // and thrown in place of the original.
            OpennessAccessException customE = new(ex.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }

        return isConsistent;
    }

    /// <summary>
    /// Open the PLC watch table in the current editor
    /// </summary>
    public void ShowInEditor()
    {
        try
        {
            _plcWatchTable.ShowInEditor();
        }
        catch (Exception ex)
        {
            // Every exception type is caught here, so callers of ShowInEditor only see
            // OpennessAccessException, built from the message text alone.
            OpennessAccessException customE = new(ex.Message?.Trim());
            _log.Error("", customE);
            throw customE;
        }
    }
}
