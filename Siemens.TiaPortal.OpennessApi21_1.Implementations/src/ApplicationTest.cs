/*
 * Wraps an application test case from the Openness test suite so callers can read its name, save
 * it to a .TAT file, set the PLC scope it runs against and delete it. Each call goes straight to
 * the wrapped test case. EngineeringException and NonRecoverableException raised inside the try
 * blocks are rethrown as OpennessAccessException carrying the trimmed message. The wrapped object
 * is also handed to the BaseScripting base together with its own logger, and InnerDelete overrides
 * the base's deletion step.
 */
using System;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.TestSuite.ApplicationTest;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;
using ExecutionMode = Siemens.Engineering.TestSuite.ApplicationTest.ExecutionMode;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class ApplicationTest : BaseScripting, IApplicationTest
    {

        #region fields
            
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TestCase _applicationTestCase;
        private ILog _log = LogManager.GetLogger(typeof(ApplicationTest));

        #endregion

        internal ApplicationTest(TestCase applicationTestCase) : base(applicationTestCase, LogManager.GetLogger(typeof(ApplicationTest)))
        {
            // The base constructor has already received the same object before this null check
            // runs.
            _applicationTestCase = applicationTestCase ?? throw new ArgumentNullException(nameof(applicationTestCase));
        }

        #region Wrapper methods

        public string GetName()
        {
            try
            {
                return _applicationTestCase.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {

                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// Returns the SaveToFile result. The file is named after the test case with the TAT
        /// extension and no group folders (null), and any existing file is removed first so a fresh
        /// one is written. The name lookup, the delete and the directory creation sit outside the
        /// try, so their exceptions reach the caller untranslated.
        /// </summary>
        public bool Export(string targetDirectoryPath)
        {
            const string extension = "TAT"; 
            var filePath = BasicHelper.BuildPath(targetDirectoryPath, null, _applicationTestCase.Name,extension);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            var directoryPath = BasicHelper.NameToPathName(targetDirectoryPath);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directoryPath);
            try
            {
                var result = _applicationTestCase.SaveToFile(new FileInfo(filePath));
                _log.Info("Application Test: " + _applicationTestCase.Name + " exported successfully");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        public void SetScope(string plcName, string instanceName, TestSuiteTestExecutionMode executionMode)
        {
            try
            {
                var project = BasicHelper.GetParentProject(_applicationTestCase);
                PlcSoftware plcSoftware = null;
                // The loop does not stop at the first match, so the last device containing an item
                // named plcName decides plcSoftware, even if GetPlcSoftware returns null for it.
                foreach (var device in project.Devices)
                {
                    var deviceItem = BasicHelper.GetDeviceByName(plcName, device.DeviceItems);
                    if (deviceItem != null)
                    {
                        plcSoftware = BasicHelper.GetPlcSoftware(deviceItem);
                    }
                }

                // A missing PLC is logged and reported to the caller.
                if (plcSoftware == null)
                {
                    _log.Error("PLC with the name: " + plcName + " could not be found");
                    throw new OpennessAccessException("PLC with the name: " + plcName + " could not be found");
                }
                ExecutionMode openExecutionMode;
                // An unknown mode throws ArgumentOutOfRangeException, which the catch filter below
                // does not match, so it reaches the caller unwrapped.
                switch (executionMode)
                {
                    case TestSuiteTestExecutionMode.Simulation:
                        openExecutionMode = ExecutionMode.Simulation;
                        break;
                    case TestSuiteTestExecutionMode.OnPlc:
                        openExecutionMode = ExecutionMode.OnPlc;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(executionMode), executionMode, null);
                }

                // When an instance name is given, the instance scope is set; otherwise the plain PLC
                // scope is set.
                if (instanceName != null)
                {
                    _applicationTestCase.SetScope(plcSoftware, instanceName,openExecutionMode);
                }
                else
                {
                    // This overload takes no execution mode, so the mode is checked above but not
                    // used when instanceName is null.
                    _applicationTestCase.SetScope(plcSoftware);
                }
                _log.Info("Scope successfully set to PLC: " + plcName);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// The test case is deleted before the wrapper is disposed, because Delete still needs the
        /// live object; exceptions from Delete are not translated here.
        /// </summary>
        protected override void InnerDelete()
        {
            _applicationTestCase.Delete();

            //free runtime COM object
            Dispose();
        }

        #endregion
    }
}
