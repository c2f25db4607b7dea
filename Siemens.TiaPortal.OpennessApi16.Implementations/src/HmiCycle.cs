/*
 * Wraps a Comfort HMI cycle from the engineering model. The constructor marks the wrapper as
 * Comfort and rejects a null cycle. Export writes the cycle to the given file, with options
 * translated by the base class's ParseOptions, and logs success. Delete removes the cycle and then
 * disposes the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class HmiCycle : HmiDataBase, IHmiCycle, IPlcDataBase, IBaseScripting, IGetProperties
{
	private ILog _log;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly Cycle _hmiCycle;

	public override string _name => _hmiCycle.Name;

	/// <summary>
	/// Builds a new single-entry list on every read, so a caller that changes it does not affect
	/// later reads.
	/// </summary>
	public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

	internal HmiCycle(Cycle hmiCycle)
		: base(hmiCycle, LogManager.GetLogger(typeof(HmiConnection)))
	{
		_log = LogManager.GetLogger(typeof(HmiConnection));
		hmiType = HmiType.Comfort;
		// The null check runs only after the base constructor has already received hmiCycle.
		_hmiCycle = hmiCycle ?? throw new ArgumentNullException("hmiCycle");
	}

	protected override List<string> GetParentGroupName()
	{
		return null;
	}

	public override string GetType()
	{
		throw new NotImplementedException();
	}

	protected override void InnerExport(string filePath, ExportOptions exportOptions)
	{
		_hmiCycle.Export(new FileInfo(filePath), ParseOptions(exportOptions));
		_log.Info("HMI Cycle: " + _hmiCycle.Name + " exported successfully");
	}

	protected override void InnerDelete()
	{
		_hmiCycle.Delete();
		Dispose();
	}

	protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
	{
		throw new NotImplementedException();
	}

	protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
	{
		throw new NotImplementedException();
	}
}
