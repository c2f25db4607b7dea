/*
 * Wraps an engineering object that is either a discrete or an analog unified HMI alarm so it fits
 * the shared HMI data base class. Reading the name and deleting both test for the discrete type
 * first and otherwise cast to the analog type, so the wrapped instance must be one of the two. The
 * three export paths all throw NotImplementedException. Deletion removes the alarm in the
 * engineering model before disposing the wrapper.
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

public sealed class HmiAlarm : HmiDataBase, IHmiAlarm, IPlcDataBase, IBaseScripting, IGetProperties
{
	private ILog _log = LogManager.GetLogger(typeof(HmiConnection));

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly IEngineeringObject _hmiAlarm;

	public override string _name
	{
		get
		{
			if (_hmiAlarm is Siemens.Engineering.HmiUnified.HmiAlarm.HmiDiscreteAlarm)
			{
				return ((Siemens.Engineering.HmiUnified.HmiAlarm.HmiDiscreteAlarm)_hmiAlarm).Name;
			}
			return ((Siemens.Engineering.HmiUnified.HmiAlarm.HmiAnalogAlarm)_hmiAlarm).Name;
		}
	}

	public override List<string> _supportedExportFormats { get; }

	public HmiAlarm(IEngineeringObject instance, ILog log)
		: base(instance, log)
	{
		// Stored untyped; the concrete alarm type is checked again on every name read and on
		// delete.
		_hmiAlarm = instance;
	}

	protected override void InnerExport(string filePath, ExportOptions exportOptions)
	{
		throw new NotImplementedException("Alarms cannot be exported");
	}

	protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
	{
		throw new NotImplementedException("Alarms cannot be exported");
	}

	protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
	{
		throw new NotImplementedException("Alarms cannot be exported");
	}

	protected override List<string> GetParentGroupName()
	{
		return null;
	}

	public override string GetType()
	{
		throw new NotImplementedException();
	}

	protected override void InnerDelete()
	{
		if (_hmiAlarm is Siemens.Engineering.HmiUnified.HmiAlarm.HmiDiscreteAlarm)
		{
			((Siemens.Engineering.HmiUnified.HmiAlarm.HmiDiscreteAlarm)_hmiAlarm).Delete();
		}
		else
		{
			((Siemens.Engineering.HmiUnified.HmiAlarm.HmiAnalogAlarm)_hmiAlarm).Delete();
		}
		// Dispose only runs after Delete returns, so a Delete that throws leaves this wrapper
		// undisposed.
		Dispose();
	}
}
