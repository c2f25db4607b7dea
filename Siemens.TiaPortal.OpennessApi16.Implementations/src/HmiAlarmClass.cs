/*
 * Wraps a unified HMI alarm class from the engineering model. The name and delete go straight to
 * the wrapped object. Export throws NotSupportedException, the other export variants throw
 * NotImplementedException, and the parent group is reported as a one-entry list.
 */
using Siemens.Engineering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using ExportOptions = Siemens.TiaPortal.OpennessContracts.Enums.ExportOptions;
namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class HmiAlarmClass : HmiDataBase, IHmiAlarmClass, IPlcDataBase, IBaseScripting, IGetProperties
{
	private ILog _log = LogManager.GetLogger(typeof(HmiConnection));

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly Siemens.Engineering.HmiUnified.HmiAlarm.HmiAlarmClass _hmiAlarmClass;

	public override string _name => _hmiAlarmClass.Name;

	public override List<string> _supportedExportFormats { get; }

	public HmiAlarmClass(IEngineeringObject instance, ILog log)
		: base(instance, log)
	{
		// The as-cast gives null for any other object type, and that null only shows up as a
		// NullReferenceException when the name or delete is first used.
		_hmiAlarmClass = instance as Siemens.Engineering.HmiUnified.HmiAlarm.HmiAlarmClass;
	}

	protected override void InnerExport(string filePath, ExportOptions exportOptions)
	{
		throw new NotSupportedException("Hmi Alarm class can not be exported");
	}

	protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
	{
		throw new NotImplementedException();
	}

	protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
	{
		throw new NotImplementedException();
	}

	protected override List<string> GetParentGroupName()
	{
		return new List<string> { "Connections" };
	}

	public override string GetType()
	{
		throw new NotImplementedException();
	}

	protected override void InnerDelete()
	{
		_hmiAlarmClass.Delete();
		// Disposal follows a successful Delete; if Delete throws, the wrapper stays undisposed.
		Dispose();
	}
}
