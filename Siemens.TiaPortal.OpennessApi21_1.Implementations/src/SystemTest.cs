/*
 * Wraps a system test case from the Openness test suite behind ISystemTest. It exposes the test
 * case's name, an export to a .TST file named after the test case, and setting the OPC UA server
 * scope the test runs against. Engineering-side failures in the try blocks are logged where shown
 * and rethrown as OpennessAccessException with the trimmed message. Deletion is not carried out:
 * InnerDelete only logs a warning and leaves the test case in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using Siemens.Engineering;
using System.Runtime.InteropServices;
using Siemens.Engineering.TestSuite.SystemTest;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using log4net;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public sealed class SystemTest : BaseScripting, ISystemTest
    {

        #region fields
            
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly SystemTestCase _systemTestCase;
        private ILog _log = LogManager.GetLogger(typeof(SystemTest));

        #endregion

        internal SystemTest(SystemTestCase systemTestCase) : base(systemTestCase, LogManager.GetLogger(typeof(SystemTest)))
        {
            _systemTestCase = systemTestCase ?? throw new ArgumentNullException(nameof(systemTestCase));
        }

        #region Wrapper methods

        public string GetName()
        {
            try
            {
                return _systemTestCase.Name;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {

                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// Returns the SaveToFile result after removing any existing file of the same name and
        /// creating the target folder. Errors from those file-system steps, and from reading the
        /// name, are outside the try and are not translated.
        /// </summary>
        public bool Export(string targetDirectoryPath)
        {
            const string extension = "TST";
            var filePath = BasicHelper.BuildPath(targetDirectoryPath, null, _systemTestCase.Name, extension);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            var directoryPath = BasicHelper.NameToPathName(targetDirectoryPath);
            Directory.CreateDirectory(directoryPath);
            try
            {
                var result = _systemTestCase.SaveToFile(new FileInfo(filePath));
                _log.Info("System Test: " + _systemTestCase.Name + " exported successfully");
                return result;
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error(ex.Message?.Trim() ?? "");
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Because the folder path is marked [Optional], callers may omit it; it then arrives as
        /// null and the plain scope overload is used.
        /// </summary>
        public void SetScope(string opcuaServerAddress ,OpcuaServerInterfaces opcuaServerInterfaceType , [Optional]string opcuaServerInterfaceFolderPath)
        {
            try
            {
                ServerInterfaces opcuaServerInterfaceTypeValue;
                // An unknown interface type throws ArgumentOutOfRangeException, which the catch
                // filter does not match.
                switch (opcuaServerInterfaceType)
                {
                    case OpcuaServerInterfaces.OpcuaServerSource:
                        opcuaServerInterfaceTypeValue = ServerInterfaces.OpcuaServerSource;
                        break;
                    case OpcuaServerInterfaces.OpcuaServerObject:
                        opcuaServerInterfaceTypeValue = ServerInterfaces.OpcuaServerObject;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(opcuaServerInterfaceType), opcuaServerInterfaceType, null);
                }

                // With a folder path, the folder-based scope is set; otherwise the plain scope is
                // set.
                if (opcuaServerInterfaceFolderPath != null)
                {
                    // An empty folder path makes the DirectoryInfo constructor throw
                    // ArgumentException, which is not translated either.
                    _systemTestCase.SetScope(opcuaServerAddress, opcuaServerInterfaceTypeValue, new DirectoryInfo(opcuaServerInterfaceFolderPath));
                }
                else
                {
                    _systemTestCase.SetScope(opcuaServerAddress, opcuaServerInterfaceTypeValue );
                }
                _log.Info("scope successfully set to the OPC UA address: " + opcuaServerAddress);
            }
            catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
            {
                _log.Error("  " + ex.Message?.Trim());
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }
        /// <summary>
        /// Neither Delete nor Dispose is called, so the test case stays in the project and the
        /// wrapper stays usable.
        /// </summary>
        protected override void InnerDelete()
        {
            _log.Warn("System Test: " + _systemTestCase.Name + " can not be deleted");
        }

        #endregion
    }
}
