/*
 * Wraps a Comfort/Advanced HMI text list so it can be named, exported as SimaticML and deleted
 * through the shared HMI data interface. The single constructor sets hmiType to Comfort_Advanced.
 * The name and export members cast the stored object to TextList only under that type and throw
 * otherwise. Document export is refused, and no parent folder path is reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
	public sealed class HmiTextList : HmiDataBase, IHmiTextList
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly Siemens.Engineering.IEngineeringObject _hmiTextList;

		private ILog _log = LogManager.GetLogger(typeof(HmiTextList));

		public override string _name
		{
			get
			{
				if (GetHmiType() == HmiType.Comfort_Advanced)
				{
					return ((TextList)_hmiTextList).Name;
				}
				throw new NotSupportedException("HmiUnified Text list not available in this API version.\");");
			}
		}

		/// <summary>
		/// A new list is built on every read, so changes a caller makes do not carry over to later
		/// reads.
		/// </summary>
		public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

		internal HmiTextList(TextList hmiTextList)
			: base(hmiTextList, LogManager.GetLogger(typeof(HmiTextList)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiTextList = hmiTextList ?? throw new ArgumentNullException("hmiTextList");
		}

		/// <summary>
		/// Converts the contract options with ParseOptions, writes the text list to the given path
		/// and logs its name; any other type throws.
		/// </summary>
		protected override void InnerExport(string filePath, ExportOptions exportOptions)
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((TextList)_hmiTextList).Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI Text list: " + ((TextList)_hmiTextList).Name + " exported successfully");
				return;
			}
			throw new NotSupportedException("HmiUnified Text lists cannot be exported as SimaticML\");");
		}

		protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
		{
			throw new NotSupportedException("HmiComfort Text lists cannot be exported as SimaticSD\");");
		}

		/// <summary>
		/// Returns null rather than an empty list, so callers get no folder path for text lists.
		/// </summary>
		protected override List<string> GetParentGroupName()
		{
			return null;
		}

		/// <summary>
		/// Only a Comfort text list is deleted; under any other type the Delete call is skipped,
		/// but Dispose still runs.
		/// </summary>
		protected override void InnerDelete()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((TextList)_hmiTextList).Delete();
			}
			Dispose();
		}
	}
}
