/*
 * Wraps a Comfort/Advanced VB script so it can be named, exported as SimaticML, placed in its user
 * folder path and deleted through the shared HMI data interface. The only constructor takes a
 * VBScript and sets hmiType to Comfort_Advanced. The name, export, folder path and delete members
 * check that type before casting the stored object back to VBScript, and their other branches
 * throw NotSupportedException or return null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
	public sealed class HmiScript : HmiDataBase, IHmiScript
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly Siemens.Engineering.IEngineeringObject _hmiScript;

		private ILog _log = LogManager.GetLogger(typeof(HmiScript));

		public override string _name
		{
			get
			{
				// The cast is valid because Comfort_Advanced is set only in the constructor that
				// stores a VBScript.
				if (GetHmiType() == HmiType.Comfort_Advanced)
				{
					return ((VBScript)_hmiScript).Name;
				}
				throw new NotSupportedException("HmiUnified Script not available");
			}
		}

		public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

		internal HmiScript(VBScript hmiScript)
			: base(hmiScript, LogManager.GetLogger(typeof(HmiScript)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScript = hmiScript ?? throw new ArgumentNullException("hmiScript");
		}

		/// <summary>
		/// Converts the contract options with ParseOptions, writes the script to the given path and
		/// logs its name; any other type throws instead.
		/// </summary>
		protected override void InnerExport(string filePath, ExportOptions exportOptions)
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((VBScript)_hmiScript).Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI VB script: " + ((VBScript)_hmiScript).Name + " exported successfully");
				return;
			}
			throw new NotSupportedException("HmiUnified Script cannot be exported as SimaticML");
		}

		protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
		{
		}

		protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
		{
			if (GetHmiType() == HmiType.Unified_Comfort)
			{
				throw new NotSupportedException("HmiUnified Script cannot be exported as SimaticSD");
			}
		}

		protected override List<string> GetParentGroupName()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				// Resolves the path through the base helper with VBScriptUserFolder and HmiTarget
				// as type arguments; other types get null.
				return GetParentGroupName<VBScriptUserFolder, Siemens.Engineering.Hmi.HmiTarget>(_hmiScript);
			}
			return null;
		}

		protected override void InnerDelete()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((VBScript)_hmiScript).Delete();
			}
			else
			{
				throw new NotSupportedException("HmiUnified Script delete not available");
			}
			// Runs only after Delete returns; the non-Comfort branch throws before reaching it.
			Dispose();
		}
	}
}
