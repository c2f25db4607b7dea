/*
 * Wraps a PLC external source behind the IExternalSource contract and fills in the export,
 * source-generation and delete hooks that PlcDataBase calls. Export only logs an error. Source
 * generation, document export and GetType throw NotSupportedException. That leaves BlockGen and
 * delete as the working actions. BlockGen asks the engineering object to build blocks from its
 * source text. Delete removes the object from the project and then disposes this wrapper, so the
 * wrapper should not be used afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.TiaPortal.OpennessApi16.Implementations.PlcLangBase;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class ExternalSource : PlcDataBase, IExternalSource
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly PlcExternalSource _externalSource;
    /// <summary>
    /// This is a separate logger from the one passed to the base constructor, though both are
    /// requested for this type; this class's own messages go through this field.
    /// </summary>
    private ILog _log = LogManager.GetLogger(typeof(ExternalSource));

    internal ExternalSource(PlcExternalSource externalSource) : base(externalSource,
        LogManager.GetLogger(typeof(ExternalSource)))
    {
        _externalSource = externalSource ?? throw new ArgumentNullException(nameof(externalSource));
    }

    public override string _name => _externalSource.Name;

    /// <summary>
    /// The list is empty because this wrapper offers no export format, which matches InnerExport
    /// logging instead of writing a file.
    /// </summary>
    public override List<string> _supportedExportFormats => new List<string>();

    protected override void InnerExport(string filePath, ExportOptions exportOptions)
    {
        _log.Error("Export of the External Source is not possible");
    }

    protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
    {
        throw new NotSupportedException("External Source can not generate external source");
    }

    protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
    {
        throw new NotSupportedException("External Source can not be exported as SimaticSD");
    }

    protected override List<string> GetParentGroupName()
    {
        return GetParentGroupName<PlcExternalSourceUserGroup>(_externalSource);
    }
    public override string GetType()
    {
        throw new NotSupportedException("The method is not supported in this API version.");
    }

    /// <summary>
    /// BlockGen actions for the External Source 
    /// Generate block(s) from source of the External source
    /// </summary>
    public void BlockGen()
    {
        _log.Info($"Generate blocks from source of the external source: {_externalSource.Name} ");
        // KeepOnError asks the engineering side to keep the generated blocks even when generation
        // reports errors, rather than discard them.
        _externalSource.GenerateBlocksFromSource(GenerateBlockOption.KeepOnError);
    }

    protected override void InnerDelete()
    {
        // The project object is deleted first. Dispose runs only if that call returns without
        // throwing, so a failed delete leaves the wrapper intact.
        _externalSource.Delete();
        Dispose();
    }
}
