/*
 * Wraps an operator-panel connection for the HMI data base class. Each constructor stores the
 * engineering object as IEngineeringObject and sets hmiType. The name, export and delete members
 * check GetHmiType() and cast back to the Comfort Connection only for Comfort_Advanced, and throw
 * NotSupportedException otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Communication;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
	/// <summary>
	/// Wraps an operator-panel connection of either model; a Unified connection is recognized but
	/// only logged or rejected.
	/// </summary>
	public sealed class HmiConnection : HmiDataBase, IHmiConnection
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IEngineeringObject _hmiConnection;

		/// <summary>
		/// This logger is kept apart from the one passed to the base constructor; it records the
		/// export success message.
		/// </summary>
		private ILog _log = LogManager.GetLogger(typeof(HmiConnection));

		public override string _name
		{
			get
			{
				// The cast below is reached only for the Comfort_Advanced model.
				if (GetHmiType() == HmiType.Comfort_Advanced)
				{
					return ((Connection)_hmiConnection).Name;
				}
				throw new NotSupportedException("HmiUnified connection not available");
			}
		}

		/// <summary>
		/// A new list is built on each read, so a caller that changes it does not affect later
		/// reads.
		/// </summary>
		public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

		internal HmiConnection(Connection hmiConnection)
			: base(hmiConnection, LogManager.GetLogger(typeof(HmiConnection)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiConnection = hmiConnection ?? throw new ArgumentNullException("hmiConnection");
		}

		internal HmiConnection(Siemens.Engineering.HmiUnified.HmiConnections.HmiConnection hmiConnection)
			: base(hmiConnection, LogManager.GetLogger(typeof(HmiConnection)))
		{
			// Unified_Comfort is not Comfort_Advanced, so name, export and delete all take their
			// unsupported branch for this object.
			hmiType = HmiType.Unified_Comfort;
			_hmiConnection = hmiConnection ?? throw new ArgumentNullException("hmiConnection");
		}

		/// <summary>
		/// A Unified connection throws NotSupportedException here and no file is written.
		/// </summary>
		protected override void InnerExport(string filePath, Siemens.TiaPortal.OpennessContracts.Enums.ExportOptions exportOptions)
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((Connection)_hmiConnection).Export(new FileInfo(filePath), ParseOptions(exportOptions));
				// This line runs only after Export returns, so a failed export logs no success.
				_log.Info("HMI connection: " + ((Connection)_hmiConnection).Name + " exported successfully");
			}
			else
			{
				throw new NotSupportedException("HmiUnified connection cannot be exported");
			}
		}

		protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
		{
			// This throws for both models.
			throw new NotSupportedException("Connection cannot be exported as SimaticSD");
		}

		protected override List<string> GetParentGroupName()
		{
			// Null means no parent group path, whereas HmiTag returns a list.
			return null;
		}

		/// <summary>
		/// A Unified connection throws, so it is not disposed.
		/// </summary>
		protected override void InnerDelete()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				((Connection)_hmiConnection).Delete();
			}
			else
			{
				throw new NotSupportedException("HmiUnified connection not available");
			}
			// Dispose runs only after a successful Delete.
			Dispose();
		}
	}
}
