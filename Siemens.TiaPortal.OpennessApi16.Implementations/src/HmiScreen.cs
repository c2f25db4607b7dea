/*
 * Wraps one of six Comfort/Advanced HMI screen kinds behind the shared HMI data interface: screen,
 * popup, slide-in, template, global elements and overview. The engineering object is held in an
 * untyped field, and each operation recovers its concrete kind with type tests. Every constructor
 * rejects null and sets hmiType to Comfort_Advanced, so the type tests decide the behaviour rather
 * than hmiType. Name lookup, SimaticML export, the parent folder path and deletion each branch on
 * the kind. External source and document export are refused for every kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Siemens.Engineering.Hmi.Screen;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
	public sealed class HmiScreen : HmiDataBase, IHmiScreen
	{
		/// <summary>
		/// Typed as the common engineering interface so one field can hold any of the six screen
		/// kinds; each member tests its runtime type to reach the kind-specific API.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly Siemens.Engineering.IEngineeringObject _hmiScreen;

		private ILog _log = LogManager.GetLogger(typeof(HmiScreen));

		public override string _name
		{
			get
			{
				// Slide-ins expose no Name here, so the text of their SlideinType enum serves as
				// the name. Global elements and the overview get fixed labels. The default throw
				// can only be reached by an object outside the six types the constructors accept.
				switch (_hmiScreen)
				{
				case Screen screen:
					return screen.Name;
				case ScreenPopup screenPopup:
					return screenPopup.Name;
				case ScreenSlidein screenSlidein:
					return screenSlidein.SlideinType.ToString();
				case ScreenTemplate screenTemplate:
					return screenTemplate.Name;
				case ScreenGlobalElements _:
					return "ScreenGlobalElements";
				case ScreenOverview _:
					return "ScreenOverview";
				default:
					throw new NotSupportedException("Screen name not provided");
				}
			}
		}

		/// <summary>
		/// A new list is built on every read, so a caller that changes the returned list does not
		/// affect later reads.
		/// </summary>
		public override List<string> _supportedExportFormats => new List<string> { "SimaticML" };

		/// <summary>
		/// There is one overload per screen kind, so only these six types can ever reach the
		/// readonly field; the base receives the same object together with a logger.
		/// </summary>
		internal HmiScreen(Screen hmiScreen)
			: base(hmiScreen, LogManager.GetLogger(typeof(HmiScreen)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScreen = hmiScreen ?? throw new ArgumentNullException("hmiScreen");
		}

		internal HmiScreen(ScreenPopup hmiScreen)
			: base(hmiScreen, LogManager.GetLogger(typeof(HmiScreen)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScreen = hmiScreen ?? throw new ArgumentNullException("hmiScreen");
		}

		internal HmiScreen(ScreenSlidein hmiScreen)
			: base(hmiScreen, LogManager.GetLogger(typeof(HmiScreen)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScreen = hmiScreen ?? throw new ArgumentNullException("hmiScreen");
		}

		internal HmiScreen(ScreenTemplate hmiScreen)
			: base(hmiScreen, LogManager.GetLogger(typeof(HmiScreen)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScreen = hmiScreen ?? throw new ArgumentNullException("hmiScreen");
		}

		internal HmiScreen(ScreenGlobalElements hmiScreen)
			: base(hmiScreen, LogManager.GetLogger(typeof(HmiScreen)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScreen = hmiScreen ?? throw new ArgumentNullException("hmiScreen");
		}

		internal HmiScreen(ScreenOverview hmiScreen)
			: base(hmiScreen, LogManager.GetLogger(typeof(HmiScreen)))
		{
			hmiType = HmiType.Comfort_Advanced;
			_hmiScreen = hmiScreen ?? throw new ArgumentNullException("hmiScreen");
		}

		/// <summary>
		/// Each kind is exported to the file with options converted by ParseOptions, then logged.
		/// The first matching test returns, so the closing throw is reached only by a kind outside
		/// the six.
		/// </summary>
		protected override void InnerExport(string filePath, ExportOptions exportOptions)
		{
			if (_hmiScreen is Screen screen)
			{
				screen.Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI screen: " + screen.Name + " exported successfully");
				return;
			}
			if (_hmiScreen is ScreenGlobalElements screenGlobalElements)
			{
				screenGlobalElements.Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI screen gobal elements exported successfully");
				return;
			}
			if (_hmiScreen is ScreenOverview screenOverview)
			{
				screenOverview.Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI screen overview exported successfully");
				return;
			}
			if (_hmiScreen is ScreenPopup screenPopup)
			{
				screenPopup.Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI Popup screen " + screenPopup.Name + " exported successfully");
				return;
			}
			if (_hmiScreen is ScreenTemplate screenTemplate)
			{
				screenTemplate.Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info("HMI Template screen " + screenTemplate.Name + " exported successfully");
				return;
			}
			if (_hmiScreen is ScreenSlidein screenSlidein)
			{
				screenSlidein.Export(new FileInfo(filePath), ParseOptions(exportOptions));
				_log.Info($"HMI Slidein screen {screenSlidein.SlideinType} exported successfully");
				return;
			}
			throw new NotSupportedException("Hmi Screen can not be exported for unified");
		}

		protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
		{
			throw new NotSupportedException("Screen cannot be exported as ExternalSource");
		}

		protected override void InnerExportAsDocuments(DirectoryInfo dir, string fileNameWithoutExtension)
		{
			throw new NotSupportedException("Screen cannot be exported as SimaticSD");
		}

		/// <summary>
		/// Screens, popups and templates are resolved through the base helper, each with its own
		/// user folder type and HmiTarget as type arguments. Global elements, the overview and
		/// slide-ins (which fall through to the end) yield null, as does any type other than
		/// Comfort_Advanced.
		/// </summary>
		protected override List<string> GetParentGroupName()
		{
			if (GetHmiType() == HmiType.Comfort_Advanced)
			{
				if (_hmiScreen is Screen)
				{
					return GetParentGroupName<ScreenUserFolder, Siemens.Engineering.Hmi.HmiTarget>(_hmiScreen);
				}
				if (_hmiScreen is ScreenPopup)
				{
					return GetParentGroupName<ScreenPopupUserFolder, Siemens.Engineering.Hmi.HmiTarget>(_hmiScreen);
				}
				if (_hmiScreen is ScreenTemplate)
				{
					return GetParentGroupName<ScreenTemplateUserFolder, Siemens.Engineering.Hmi.HmiTarget>(_hmiScreen);
				}
				if (_hmiScreen is ScreenGlobalElements)
				{
					return null;
				}
				if (_hmiScreen is ScreenOverview)
				{
					return null;
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// Screens, popups and templates are deleted through their own Delete. Slide-ins, global
		/// elements and the overview throw NotSupportedException before anything is changed.
		/// </summary>
		protected override void InnerDelete()
		{
			if (_hmiScreen is Screen)
			{
				((Screen)_hmiScreen).Delete();
			}
			else if (_hmiScreen is ScreenPopup)
			{
				((ScreenPopup)_hmiScreen).Delete();
			}
			else
			{
				if (_hmiScreen is ScreenSlidein)
				{
					throw new NotSupportedException("Slidein Screen cannnot be deleted");
				}
				if (_hmiScreen is ScreenGlobalElements)
				{
					throw new NotSupportedException("Global elements cannnot be deleted");
				}
				if (_hmiScreen is ScreenOverview)
				{
					throw new NotSupportedException("Screen overview cannnot be deleted");
				}
				if (_hmiScreen is ScreenTemplate)
				{
					((ScreenTemplate)_hmiScreen).Delete();
				}
				else
				{
					throw new NotSupportedException("HmiUnified Screen not available");
				}
			}
			// Reached only after a Delete call returns, because every refusing branch throws
			// first; it releases this wrapper once the underlying object is gone.
			Dispose();
		}
	}
}
