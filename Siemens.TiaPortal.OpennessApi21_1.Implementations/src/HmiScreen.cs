/*
 * Wraps one TIA Portal Openness screen object behind the shared HmiDataBase contract: a classic
 * plain, popup, slide-in, template, global-elements or overview screen, or a unified screen. Each
 * constructor records the HMI model in hmiType and keeps the object as an IEngineeringObject.
 * Every member then recovers the concrete type, by pattern matching or by GetHmiType(), to pick
 * the matching Openness call. SimaticML export works only for the classic kinds; unified screens,
 * external sources and SimaticSD documents throw NotSupportedException. Delete removes the object
 * from the project and then calls Dispose, except for slide-in, global-elements and overview
 * screens, which refuse deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using UnifiedHmiScreen = Siemens.Engineering.HmiUnified.UI.Screens.HmiScreen;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc cref="IHmiScreen" />
    public sealed class HmiScreen : HmiDataBase, IHmiScreen
    {
        /// <summary>
        /// Logger for this class's own messages; each constructor hands a separate logger instance
        /// to the base class.
        /// </summary>
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(HmiScreen));

        /// <summary>
        /// Opennes object that represents HMI
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IEngineeringObject _hmiScreen;

        /// <inheritdoc cref="HmiScreen" />
        /// <param name="hmiScreen">Screen object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(Screen hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            // Classic marker; GetParentGroupName uses GetHmiType() to choose between the classic
            // folder lookups and the unified screen-group lookup.
            hmiType = HmiType.HmiClassic;
            
            // Stored as the common IEngineeringObject so one field can hold all seven screen
            // kinds; members cast it back to the concrete type before calling Openness.
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }
        
        /// <inheritdoc cref="HmiScreen" />
        /// <param name="hmiScreen">ScreenPopup object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(ScreenPopup hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            hmiType = HmiType.HmiClassic;
            
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }
        
        /// <inheritdoc cref="HmiScreen" />
        /// <param name="hmiScreen">ScreenSlidein object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(ScreenSlidein hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            hmiType = HmiType.HmiClassic;
            
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }
        
        /// <inheritdoc cref="HmiScreen" />
        /// <param name="hmiScreen">ScreenTemplate object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(ScreenTemplate hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            hmiType = HmiType.HmiClassic;
            
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }
        
        /// <inheritdoc cref="HmiScreen" />
        /// <param name="hmiScreen">ScreenGlobalElements object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(ScreenGlobalElements hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            hmiType = HmiType.HmiClassic;
            
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }
        
        /// <inheritdoc cref="HmiScreen"/>
        /// <param name="hmiScreen">ScreenOverview object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(ScreenOverview hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            hmiType = HmiType.HmiClassic;
            
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }
        
        /// <inheritdoc cref="HmiScreen" />
        /// <param name="hmiScreen">HmiScreen object</param>
        /// <exception cref="ArgumentNullException">When hmiScreen is null</exception>
        internal HmiScreen(UnifiedHmiScreen hmiScreen) : base(hmiScreen, log4net.LogManager.GetLogger(typeof(HmiScreen)))
        {
            // Only this constructor marks the wrapper as unified, which sends GetParentGroupName
            // down the HmiScreenGroup path and makes InnerExport fall through to its default
            // throw.
            hmiType = HmiType.HmiUnified;
            
            _hmiScreen = hmiScreen ?? throw new ArgumentNullException(nameof(hmiScreen));
        }

        /// <inheritdoc />
        public override string _name => _hmiScreen switch
        {
            Screen hmiScreen => hmiScreen.Name,
            ScreenPopup hmiScreen => hmiScreen.Name,
            ScreenSlidein hmiScreen => hmiScreen.SlideinType.ToString(),
            ScreenTemplate hmiScreen => hmiScreen.Name,
            ScreenGlobalElements _ => "ScreenGlobalElements",
            ScreenOverview _ => "ScreenOverview",
            UnifiedHmiScreen hmiScreen => ((HmiScreenBase)hmiScreen).Name,
            _ => throw new NotSupportedException("Screen name not provided")
        };

        /// <summary>
        /// A new list is built on every read, so a caller that changes it does not affect later
        /// reads. Only SimaticML is listed because the SimaticSD and external-source exports below
        /// always throw.
        /// </summary>
        public override List<string> _supportedExportFormats => new()
        {
            nameof(GeneralExportFormats.SimaticML)
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // Each classic kind calls its own Export with the same target file and the options
            // returned by ParseOptions. A unified screen matches no case and reaches the default
            // throw.
            switch (this._hmiScreen)
            {
                case Screen screenXml:
                    screenXml.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                    this._log.Info($"HMI screen: {screenXml.Name} exported successfully");
                    break;
                case ScreenGlobalElements screenGlobalElements:
                    screenGlobalElements.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                    this._log.Info("HMI screen gobal elements exported successfully");
                    break;
                case ScreenOverview screenOverview:
                    screenOverview.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                    this._log.Info("HMI screen overview exported successfully");
                    break;
                case ScreenPopup popupScreen:
                    popupScreen.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                    this._log.Info($"HMI Popup screen {popupScreen.Name} exported successfully");
                    break;
                case ScreenTemplate templateScreen:
                    templateScreen.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                    this._log.Info($"HMI Template screen {templateScreen.Name} exported successfully");
                    break;
                case ScreenSlidein slideinScreen:
                    slideinScreen.Export(new FileInfo(filePath), ParseOptions(exportOptions));
                    // Slide-in screens are not identified by a Name here, so the log uses
                    // SlideinType, which is also what _name reports for them.
                    this._log.Info($"HMI Slidein screen {slideinScreen.SlideinType} exported successfully");
                    break;
                default:
                    throw new NotSupportedException("Hmi Screen can not be exported for unified");
            }
            
        }

        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure) => 
            throw new NotSupportedException("Screen cannot be exported as ExternalSource");

        protected override void InnerExportAsDocuments(DirectoryInfo dir,string fileNameWithoutExtension) => 
            throw new NotSupportedException("Screen cannot be exported as SimaticSD");

        protected override List<string> GetParentGroupName()
        {
            // Classic plain, popup and template screens pass their matching user-folder type, with
            // HmiTarget as the second type argument, to the generic helper. Unified screens use
            // HmiScreenGroup with HmiSoftware.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                switch (_hmiScreen)
                {
                    case Screen _:
                        return this.GetParentGroupName<ScreenUserFolder, HmiTarget>(_hmiScreen);
                    case ScreenPopup _:
                        return this.GetParentGroupName<ScreenPopupUserFolder, HmiTarget>(_hmiScreen);
                    case ScreenTemplate _:
                        return this.GetParentGroupName<ScreenTemplateUserFolder, HmiTarget>(_hmiScreen);
                    // Global elements, overview and slide-in screens, and any unmatched object,
                    // return null rather than an empty list, so callers must handle a null path.
                    case ScreenGlobalElements _:
                        return null;
                    case ScreenOverview _:
                        return null;
                    case ScreenSlidein _:
                        return null;
                    default:
                        return null;
                }
            }
            else
            {
                return this.GetParentGroupName<HmiScreenGroup, HmiSoftware>(_hmiScreen);
            }
        }

        /// <summary>
        /// Returns the same constant class name for every screen kind. The log lines read _name
        /// first, so an object that _name cannot name throws NotSupportedException here before
        /// anything is returned.
        /// </summary>
        public override string GetType()
        {
            _log.Info($"Retrieving type for HMI screen '{this._name}'...");
            _log.Debug($"Type for HMI screen '{this._name}': {nameof(HmiScreen)}");

            return nameof(HmiScreen);
        }

        protected override void InnerDelete()
        {
            // Plain, popup, template and unified screens are deleted. The three fixed classic
            // screens throw out of the switch, so Dispose is not called and the wrapper stays
            // usable.
            switch (_hmiScreen)
            {
                case Screen screenXml:
                    screenXml.Delete();
                    break;
                case ScreenPopup screenPopup:
                    screenPopup.Delete();
                    break;
                case ScreenSlidein _:
                    throw new NotSupportedException("Slidein Screen cannnot be deleted");
                case ScreenGlobalElements _:
                    throw new NotSupportedException("Global elements cannnot be deleted");
                case ScreenOverview _:
                    throw new NotSupportedException("Screen overview cannnot be deleted");
                case ScreenTemplate screenTemplate:
                    screenTemplate.Delete();
                    break;
                // Anything not matched above is taken to be a unified screen and cast through
                // UnifiedHmiScreen to HmiScreenBase to reach Delete. Any other object type would
                // fail the cast with InvalidCastException.
                default:
                    ((HmiScreenBase)(UnifiedHmiScreen)_hmiScreen).Delete();
                    break;
            }
            // Runs only after a Delete call returned, because every refusing case has already
            // thrown.
            Dispose();
        }
    }
}
