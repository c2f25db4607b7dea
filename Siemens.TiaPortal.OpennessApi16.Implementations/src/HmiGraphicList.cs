/*
 * Wraps a Comfort HMI graphic list from the engineering model. Construction rejects a null list
 * and sets the HMI type to Comfort. Export checks GetHmiType and writes the list to a file only
 * when that type is Comfort. Delete removes the list and then disposes the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public sealed class HmiGraphicList : HmiDataBase, IHmiGraphicList, IPlcDataBase, IBaseScripting, IGetProperties
{
	private ILog _log;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly GraphicList _hmiGraphicList;

	public override string _name => _hmiGraphicList.Name;

	public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

	internal HmiGraphicList(GraphicList hmiGraphicList)
		: base(hmiGraphicList, LogManager.GetLogger(typeof(HmiGraphicList)))
	{
		_log = LogManager.GetLogger(typeof(HmiGraphicList));
		hmiType = HmiType.Comfort;
		_hmiGraphicList = hmiGraphicList ?? throw new ArgumentNullException("hmiGraphicList");
	}

	protected override void InnerExport(string filePath, ExportOptions exportOptions)
	{
		// Any type other than Comfort only logs an error and returns normally, so no file is
		// written and no exception reaches the caller.
		if (GetHmiType() == HmiType.Comfort)
		{
			// The path is wrapped in a FileInfo as given, and the options go through the base
			// class's ParseOptions.
			_hmiGraphicList.Export(new FileInfo(filePath), ParseOptions(exportOptions));
			_log.Info("HMI Graphic list: " + _hmiGraphicList.Name + " exported successfully");
		}
		else
		{
			_log.Error("HmiUnified Graphic list cannot be exported");
		}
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
		return null;
	}

	public override string GetType()
	{
		throw new NotImplementedException();
	}

	protected override void InnerDelete()
	{
		_hmiGraphicList.Delete();
		Dispose();
	}
}
