/*
 * Wraps an HMI tag from either the Comfort/Advanced model or the Unified model. The constructor
 * records which model in hmiType, and each member casts the stored object back to the matching
 * type. Naming and deletion work for both models, while SimaticML export is limited to Comfort
 * tags and external source generation is refused. The parent path walks tag tables and tag folders
 * upward. An unlimited remoting lease keeps the object alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Tag;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
	public sealed class HmiTag : HmiDataBase, IHmiTag
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IEngineeringObject _hmiTag;

		private ILog _log = LogManager.GetLogger(typeof(HmiTag));

		public override string _name
		{
			get
			{
				// Any type other than Comfort_Advanced is treated as Unified, which matches the
				// two constructors, since each sets its own type.
				if (GetHmiType() == HmiType.Comfort_Advanced)
				{
					return ((Tag)_hmiTag).Name;
				}
				return ((Siemens.Engineering.HmiUnified.HmiTags.HmiTag)_hmiTag).Name;
			}
		}

		public override List<string> _supportedExportFormats { get; }

		internal HmiTag(Tag hmiTag)
			: base(hmiTag, LogManager.GetLogger(typeof(HmiTag)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiTag = hmiTag ?? throw new ArgumentNullException("HmiTag");
		}

		internal HmiTag(Siemens.Engineering.HmiUnified.HmiTags.HmiTag hmiTag)
			: base(hmiTag, LogManager.GetLogger(typeof(HmiTag)))
		{
			hmiType = HmiType.Unified_Comfort;
			_hmiTag = hmiTag ?? throw new ArgumentNullException("HmiTag");
		}

		protected override void InnerExport(string filePath, ExportOptions exportOptions)
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((Tag)_hmiTag).Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("Hmi Tag: " + ((Tag)_hmiTag).Name + " exported successfully");
				return;
			}
			throw new NotSupportedException("Hmi unified tags cannot be exported");
		}

		protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
		{
			throw new NotSupportedException("Hmi Tag can not generate external source");
		}

		/// <summary>
		/// Returning null gives the remoting lease no expiry, so a remote proxy to this tag is not
		/// released after the default lease time.
		/// </summary>
		[SecurityCritical]
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Walks up the parents and builds the path with the outermost name first; the walk stops
		/// at the first parent that is neither a tag table nor a tag folder.
		/// </summary>
		protected override List<string> GetParentGroupName()
		{
			// Example: a tag in table "Motors" inside folder "Line1" first inserts Motors at index
			// 0, then Line1 at index 0, giving ["Line1", "Motors"]. A tag whose parent is neither
			// a table nor a folder yields an empty list.
			List<string> list = new List<string>();
			// The field is typed as IEngineeringObject, so it is cast to IEngineeringInstance to
			// reach Parent; the loop also ends when a parent is null.
			IEngineeringObject parent = ((IEngineeringInstance)_hmiTag).Parent;
			while (parent != null)
			{
				if (parent is TagTable)
				{
					TagTable tagTable = (TagTable)parent;
					string name = tagTable.Name;
					// Null names are skipped, so the path never contains null entries, but the
					// walk still continues to the next parent.
					if (name != null)
					{
						list.Insert(0, name);
					}
					parent = tagTable.Parent;
				}
				else
				{
					if (!(parent is TagFolder))
					{
						return list;
					}
					TagFolder tagFolder = (TagFolder)parent;
					string name2 = ((TagFolder)tagFolder).Name;
					if (name2 != null)
					{
						list.Insert(0, name2);
					}
					parent = ((IEngineeringInstance)tagFolder).Parent;
				}
			}
			return list;
		}

		/// <summary>
		/// Deletes the wrapped tag of either model.
		/// </summary>
		protected override void InnerDelete()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((Tag)_hmiTag).Delete();
			}
			else
			{
				((Siemens.Engineering.HmiUnified.HmiTags.HmiTag)_hmiTag).Delete();
			}
			// Runs after whichever model's Delete returns.
			Dispose();
		}
	}
}
