/*
 * Wraps a technological instance DB behind the ITechnologyObject contract. It supports SimaticML
 * export, consistency checks, deletion and compiling. Source generation, document export, GetType
 * and cross-reference export throw NotSupportedException. Compile gets the ICompilable service
 * from the engineering object, runs it, and logs the result messages that CompilerHelper sorts
 * into warnings, errors and successes. Unlike the other wrappers, this one does no parent-group
 * lookup and returns null from GetParentGroupName.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.TechnologicalObjects.Motion;
using Siemens.TiaPortal.OpennessApi16.Implementations.PlcLangBase;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class TechnologyObject : PlcDataBase, ITechnologyObject
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TechnologicalInstanceDB _technologyObject;
    private ILog _log = LogManager.GetLogger(typeof(TechnologyObject));

    internal TechnologyObject(TechnologicalInstanceDB technologyObject) : base(technologyObject,
        LogManager.GetLogger(typeof(TechnologyObject)))
    {
        _technologyObject = technologyObject ?? throw new ArgumentNullException(nameof(technologyObject));
    }

    public override string _name => _technologyObject.Name;

    /// <summary>
    /// SimaticML is the only format, produced by InnerExport through the engineering Export.
    /// </summary>
    public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

    protected override void InnerExport(string filePath, ExportOptions exportOptions)
    {
        _technologyObject.Export(new FileInfo(filePath),
            ParseOptions(exportOptions));
        _log.Info(
            $"PLC technology object: {_technologyObject.Name} exported successfully as SimaticML");
    }

    protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
    {
        throw new NotSupportedException("Technology object can not generate external source");
    }

    protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
    {
        throw new NotSupportedException("Technology object can not be exported as SimaticSD");
    }

    protected override List<string> GetParentGroupName()
    {
        // This returns null rather than a list of group names, so code using this result has to
        // cope with null, not just an empty list.
        return null;
    }

    /// <summary>
    /// This method is not supported
    /// </summary>
    public override string GetType()
    {
        throw new NotSupportedException("The method is not supported in this API version.");
    }

    protected override void InnerDelete()
    {
        // The project object is deleted before the wrapper is disposed. If the delete throws,
        // Dispose is not reached.
        _technologyObject.Delete();
        Dispose();
    }

    /// <summary>
    /// Gets a value indicating whether a PLC technology object is consistent.
    /// </summary>
    /// <returns>If the PLC technology object is consisten return true</returns>
    public bool IsConsistent()
    {
        bool isConsistent;

        try
        {
            // Only the two engineering exception types are converted. Unlike the table and
            // data-type wrappers, this method rethrows without logging.
            isConsistent = _technologyObject.IsConsistent;
        }
        catch (Exception ex) when (ex is EngineeringException or NonRecoverableException)
        {
            throw new OpennessAccessException(ex.Message?.Trim());
        }

        return isConsistent;
    }

    /// <summary>
    /// Compiles the PLC technologyobject object and its child object and writes 
    /// messages (Open Compile service messages) to the Openness log file.
    /// </summary>
    public void Compile()
    {
        // A know-how protected object is skipped with an info log and nothing is compiled, so the
        // caller gets no signal apart from the log.
        if (_technologyObject.IsKnowHowProtected)
        {
            _log.Info(
                $"PLC technology object {_technologyObject.Name} is know how protected, so ignore this");
            return;
        }


        _log.Info($"Compile the PLC technology object. Result: ");

        //Compiler messages:
        CompilerResult compiled = null;
        // The service lookup sits outside the try block, so an exception raised while obtaining it
        // reaches the caller. Only the compile call itself is guarded.
        ICompilable compilable = _technologyObject.GetService<ICompilable>();
        List<string> allMessages = new();
        CompilerHelper compilerHelper = new();

        try
        {
            // Any exception from compiling is logged with its full text and swallowed. The method
            // then returns normally, so a failed compile shows only in the log.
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
                // Messages are pulled into three lists by state name, and appending them in this
                // order puts warnings first in the log, then errors, then success lines.
                List<string> warnings = compilerHelper.GetCompilerMessages(compiled, "Warning");
                List<string> errors = compilerHelper.GetCompilerMessages(compiled, "Error");
                List<string> success = compilerHelper.GetCompilerMessages(compiled, "Success");

                allMessages.AddRange(warnings);
                allMessages.AddRange(errors);
                allMessages.AddRange(success);
                // Distinct drops repeated texts, so a message returned under more than one state
                // name is logged only once.
                allMessages = allMessages.Distinct().ToList();
            }

            foreach (string msg in allMessages)
            {
                // Every message is written at Info level, including the error entries.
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
}
