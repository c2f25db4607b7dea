/*
 * Wraps either a classic VBScript or a unified HmiScriptModule. The constructor chooses the model,
 * and the other members branch on GetHmiType() afterwards. Classic scripts export to a SimaticML
 * file, can be deleted and report a folder path. Unified modules export only as SimaticSD
 * documents into a directory and cannot be deleted. External-source generation returns without
 * doing anything for both models.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.Scripts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    /// <inheritdoc cref="IHmiScript" />
    public sealed class HmiScript : HmiDataBase, IHmiScript
    {
        private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(HmiScript));

        /// <summary>
        /// Opennes object that represents HMI script
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IEngineeringObject _hmiScript;

        /// <inheritdoc cref="HmiScript" />
        /// <param name="hmiScript">VBScript object</param>
        /// <exception cref="ArgumentNullException">When hmiScript is null</exception>
        internal HmiScript(VBScript hmiScript) : base(hmiScript, log4net.LogManager.GetLogger(typeof(HmiScript)))
        {
            // Classic marker; _name, InnerExport, InnerDelete and the folder lookup cast
            // _hmiScript to VBScript when GetHmiType() reports this value.
            hmiType = HmiType.HmiClassic;
            
            _hmiScript = hmiScript ?? throw new ArgumentNullException(nameof(hmiScript));
        }
        
        /// <inheritdoc cref="HmiScript" />
        /// <param name="hmiScript">HmiScriptModule object</param>
        /// <exception cref="ArgumentNullException">When hmiScript is null</exception>
        internal HmiScript(HmiScriptModule hmiScript) : base(hmiScript, log4net.LogManager.GetLogger(typeof(HmiScript)))
        {
            // Any value other than classic is treated as a script module, so _name casts to
            // HmiScriptModule for the unified wrapper.
            hmiType = HmiType.HmiUnified;
            
            _hmiScript = hmiScript ?? throw new ArgumentNullException(nameof(hmiScript));
        }

        /// <inheritdoc />
        public override string _name => GetHmiType() switch
        {
            HmiType.HmiClassic => ((VBScript)_hmiScript).Name,
            _ => ((HmiScriptModule)_hmiScript).Name
        };

        /// <summary>
        /// Both formats are listed, but each model supports only one. InnerExport handles SimaticML
        /// for classic scripts and InnerExportAsDocuments handles SimaticSD for unified ones; the
        /// other combination throws.
        /// </summary>
        public override List<string> _supportedExportFormats => new()
        {
            nameof(GeneralExportFormats.SimaticML),
            nameof(GeneralExportFormats.SimaticSD)
        };

        protected override void InnerExport(string filePath, GeneralExportOptions exportOptions)
        {
            // SimaticML export writes one file at filePath. The early return keeps classic scripts
            // from reaching the unified NotSupportedException below.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((VBScript)_hmiScript).Export(new FileInfo(filePath),
                    ParseOptions(exportOptions));
                this._log.Info($"HMI VB script: {((VBScript)_hmiScript).Name} exported successfully");
                return;
            }
            throw new NotSupportedException("HmiUnified Script cannot be exported as SimaticML");

        }

        /// <summary>
        /// This method not provide to generate external source since this functionality is not supported for Hmi Scripts.
        /// </summary>
        /// <param name="targetDirectoryPath"></param>
        /// <param name="keepFolderStructure"></param>
        protected override void InnerGenerateExternalSource(string targetDirectoryPath, bool keepFolderStructure)
        {
        }

        /// <summary>
        /// This exports a unified module into the directory under the module's own naming, and the
        /// file name argument is never used. Classic scripts throw NotSupportedException.
        /// </summary>
        protected override void InnerExportAsDocuments(DirectoryInfo dir,string fileNameWithoutExtension)
        {
            if (GetHmiType() == HmiType.HmiUnified)
            {
                ((HmiScriptModule)_hmiScript).Export(dir);
                this._log.Info($"HMI JS script: {((HmiScriptModule)_hmiScript).Name} exported successfully");
            }
            else
            {
                throw new NotSupportedException("HmiClassic Script cannot be exported as SimaticSD");
            }
        }

        /// <summary>
        /// Classic scripts resolve their path through VBScriptUserFolder with HmiTarget. Unified
        /// modules return null rather than an empty list.
        /// </summary>
        protected override List<string> GetParentGroupName() => GetHmiType() == HmiType.HmiClassic
            ? this.GetParentGroupName<VBScriptUserFolder, HmiTarget>(_hmiScript)
            : null;

        public override string GetType()
        {
            // The constant returned does not depend on the model, but the log lines read _name,
            // which casts _hmiScript, before the return.
            _log.Info($"Retrieving type for HMI script '{this._name}'...");
            _log.Debug($"Type for HMI script '{this._name}': {nameof(HmiScript)}");
            
            return nameof(HmiScript);
        }

        protected override void InnerDelete()
        {
            // Only classic scripts are deleted. For unified modules the throw skips Dispose, so
            // the wrapper remains usable.
            if (GetHmiType() == HmiType.HmiClassic)
            {
                ((VBScript)_hmiScript).Delete();
            }
            else
            {
                throw new NotSupportedException("HmiUnified Script delete not available");
            }
            // Reached only after a classic Delete call has returned.
            Dispose();
        }
    }
}
