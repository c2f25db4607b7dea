/*
 * Wraps an HMI tag table from either the Comfort/Advanced or the Unified model and exposes its
 * tags as HmiTag wrappers. The constructor used decides hmiType, and each member casts the stored
 * object back according to that type. Naming, deletion and tag enumeration cover both models.
 * SimaticML export and the parent folder path exist only for Comfort tables, and external source
 * and document export are refused for both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Tag;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
	public sealed class HmiTagTable : HmiDataBase, IHmiTagTable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IEngineeringObject _hmiTagTable;

		private ILog _log = LogManager.GetLogger(typeof(HmiTagTable));

		public override string _name
		{
			get
			{
				if (GetHmiType() == HmiType.Comfort_Advanced)
				{
					return ((TagTable)_hmiTagTable).Name;
				}
				return ((Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable)_hmiTagTable).Name;
			}
		}

		/// <summary>
		/// A new list is built on every read, so changes a caller makes do not carry over to later
		/// reads.
		/// </summary>
		public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

		internal HmiTagTable(TagTable hmiTagTable)
			: base(hmiTagTable, LogManager.GetLogger(typeof(HmiTagTable)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiTagTable = hmiTagTable ?? throw new ArgumentNullException("hmiTagTable");
		}

		internal HmiTagTable(Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable hmiTagTable)
			: base(hmiTagTable, LogManager.GetLogger(typeof(HmiTagTable)))
		{
			hmiType = HmiType.Unified_Comfort;
			_hmiTagTable = hmiTagTable ?? throw new ArgumentNullException("hmiTagTable");
		}

		protected override void InnerExport(string filePath, ExportOptions exportOptions)
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((TagTable)_hmiTagTable).Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI tag table: " + ((TagTable)_hmiTagTable).Name + " exported successfully");
				return;
			}
			throw new NotSupportedException("HmiUnified Tag table cannot be exported as SimaticML");
		}

		protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
		{
			throw new NotSupportedException("Hmi Tag table can not generate external source");
		}

		protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
		{
			throw new NotSupportedException("HmiComfort Tag table cannot be exported as SimaticSD");
		}

		/// <summary>
		/// Comfort tables resolve their path through the base helper with TagUserFolder and
		/// HmiTarget as type arguments; Unified tables throw rather than returning null.
		/// </summary>
		protected override List<string> GetParentGroupName()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				return GetParentGroupName<TagUserFolder, HmiTarget>(_hmiTagTable);
			}
			throw new NotSupportedException("HmiUnified Tag table cannot be exported");
		}

		protected override void InnerDelete()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((TagTable)_hmiTagTable).Delete();
			}
			else
			{
				((Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable)_hmiTagTable).Delete();
			}
			// Runs after the matching model's Delete returns and releases this wrapper.
			Dispose();
		}

		/// <summary>
		/// Builds fresh wrappers from the model's Tags collection on every call, choosing the
		/// HmiTag constructor that matches the model so each wrapper gets the right hmiType. An
		/// empty table gives an empty list. The List&lt;HmiTag&gt; is returned as
		/// IReadOnlyList&lt;IHmiTag&gt; through interface covariance, without copying.
		/// </summary>
		public IReadOnlyList<IHmiTag> GetHmiTags()
		{
			List<HmiTag> list = new List<HmiTag>();
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				foreach (Tag tag in ((TagTable)_hmiTagTable).Tags)
				{
					list.Add(new HmiTag(tag));
				}
			}
			else
			{
				foreach (Siemens.Engineering.HmiUnified.HmiTags.HmiTag tag in ((Siemens.Engineering.HmiUnified.HmiTags.HmiTagTable)_hmiTagTable).Tags)
				{
					list.Add(new HmiTag(tag));
				}
			}
			return list;
		}
	}
}
