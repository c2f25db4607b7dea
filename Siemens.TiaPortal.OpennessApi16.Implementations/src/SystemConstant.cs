namespace Siemens.TiaPortal.OpennessApi16.Implementations;

using System;
using System.Collections.Generic;
using log4net;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using SI = Siemens.Engineering.SW;
using SITC = Siemens.Engineering.SW.Tags;

/// <summary>
///     Represents a SystemConstant
/// </summary>
public sealed class SystemConstant : PlcDataBase, ISystemConstant
{
    /// <summary>
    ///     Logger for this class.
    /// </summary>
    private ILog _log = LogManager.GetLogger(typeof(SystemConstant));

    /// <summary>
    ///     The underlying SystemConstant
    /// </summary>
    private readonly SITC.PlcSystemConstant _systemConstant;

    /// <summary>
    ///     Initializes a new instance of the <see cref="SystemConstant" /> class
    /// </summary>
    /// <param name="systemConstant">Underlying SystemConstant</param>
    internal SystemConstant(SITC.PlcSystemConstant systemConstant) : base(systemConstant, LogManager.GetLogger(typeof(SystemConstant)))
    {
        // The null check comes after the base constructor has already received the argument, so
        // the base sees a null before this throws.
        _systemConstant = systemConstant ?? throw new ArgumentNullException(nameof(systemConstant));
    }
    
    /// <summary>Obtain the lifetime service object to control its lifetime policy. This member is not visible in the Openness API and must not be used.</summary>
    /// <returns>null</returns>
    [System.Security.SecurityCritical]
    public override object InitializeLifetimeService()
    {
        // Returning null gives the remoting proxy an unlimited lease, so the wrapper is not
        // collected while a client still holds it.
        return null;
    }

    /// <summary>
    ///     Represents the name of the PlcDataBase (inherited from interface)
    /// </summary>
    public override string _name => _systemConstant.Name;

    /// <summary>
    ///     List containing all supported export formats. Should be overwritten
    ///     if a derived class supports export.
    ///     System constant cannot be exported so we return an empty list
    /// </summary>
    public override List<string> _supportedExportFormats => new List<string>();

    /// <summary>
    ///     Implementation of the ExportSource method.
    /// </summary>
    /// <param name="filePath">File path where the external source should be exported.</param>
    /// <param name="exportOptions">Additional options for the export via the Enums.ExportOptions enum.</param>
    protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
    {
        // Export always fails for a system constant, which matches the empty list of supported
        // export formats.
        throw new NotSupportedException("System constant can not generate external source");
    }

    /// <summary>
    ///     Implementation of the GenerateExternalSource method
    /// </summary>
    /// <param name="targetDirectoryPath">External source target directory path</param>
    /// <param name="keepFolderStructure">Indicates whether the export should be targeted recursively (recreate folder structure)</param>
    protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
    {
        // Generating external source always fails for a system constant, regardless of the
        // arguments passed.
        throw new NotSupportedException("System constant can not generate external source");
    }

    /// <summary>
    ///     Implementation of the ExportAsDocuments method
    /// </summary>
    /// <param name="dir">Target directory DirectoryInfo object</param>
    /// <param name="fileNameWithoutExtension">File name without extension</param>
    protected override void InnerExportAsDocuments(System.IO.DirectoryInfo dir, string fileNameWithoutExtension)
    {
        // Document export always fails for a system constant, regardless of the arguments passed.
        throw new NotSupportedException("System constant can not be exported as SimaticSD");
    }

    /// <summary>
    ///     Implementation of the GetParentGroupName method
    /// </summary>
    protected override List<string> GetParentGroupName()
    {
        // Collect the names of the TagTable and TagTableGroups up to the PlcSoftware
        var parentGroup = new List<string>();
        var parentIEngineeringObject = _systemConstant.Parent;
        // Walks up from the constant's parent and stops at the PlcSoftware root or at any parent
        // that is neither a tag table nor a tag table group, so the loop ends even when no
        // PlcSoftware is reached.
        while (parentIEngineeringObject != null)
            if (parentIEngineeringObject is SITC.PlcTagTable table)
            {
                // Add the TagTable name to the start of the list (position 0) and repeat with the parent
                if (table.Name != null)
                    parentGroup.Insert(0, table.Name);
                // Inserting at index 0 while climbing keeps the list ordered from the outermost
                // group to the innermost. For example, table "T" in group "G" ends up as ["G",
                // "T"].
                parentIEngineeringObject = table.Parent;
            }
            else if (parentIEngineeringObject is SITC.PlcTagTableGroup tableGroup)
            {
                // Add the TagTableGroup name to the start of the list (position 0) and repeat with the parent
                if (tableGroup.Name != null)
                    parentGroup.Insert(0, tableGroup.Name);
                parentIEngineeringObject = tableGroup.Parent;
            }
            else if (parentIEngineeringObject is SI.PlcSoftware)
            {
                // If we reached PlcSoftware we are at the root -> exit loop
                break;
            }
            else
            {
                // should never happen
                break;
            }

        // This can be empty when the first parent is already PlcSoftware or is of an unexpected
        // kind. Names that are null are skipped, so the list may be shorter than the real chain.
        return parentGroup;
    }

    /// <summary>Returns the type of the PLC object as string value.</summary>
    /// <returns><strong>"SystemConstant"</strong></returns>
    public override string GetType()
    {
        // This hides object.GetType with a string result, so callers that need the runtime Type
        // must cast to object first.
        _log.Info($"Retrieving type for system constant '{_systemConstant.Name}'...");
        _log.Debug($"Type for system constant '{_systemConstant.Name}': SystemConstant");
        // This fixed string identifies the kind of object to callers that dispatch on the type
        // name.
        return "SystemConstant";
    }

    /// <summary>
    ///     Delete the underlying SystemConstant
    /// </summary>
    protected override void InnerDelete()
    {
        // Deletion always fails, and the message includes the constant's name so the caller can
        // tell which constant was refused.
        throw new NotSupportedException($"System constant: {_systemConstant.Name} can not be deleted");
    }

    /// <summary>
    ///     Exports the cross-references of this plc object as XML (lapfrog xml) and stores it at the specified path
    /// </summary>
    /// <param name="targetDirectoryPath">The file path where the XML file should be created</param>
    /// <param name="filter">Filter for the cross-references (all, address only, symbol only)</param>
    public void ExportCrossReferences(string targetDirectoryPath, CrossReferenceFilter filter)
    {
        // Cross-reference export always fails, whatever the filter or target path.
        throw new NotSupportedException("The method is not supported in this API version.");
    }
}
