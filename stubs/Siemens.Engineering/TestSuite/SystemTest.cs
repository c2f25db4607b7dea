// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// System tests: the group, its test cases (scope: OPC UA server address, interface, folder) and load options.
using System.Collections.Generic;
using System.IO;

namespace Siemens.Engineering.TestSuite.SystemTest
{
    public enum ServerInterfaces
    {
        OpcuaServerObject,
        OpcuaServerSource
    }

    public enum TCLoadOptions
    {
        All,
        OnlyTestCases
    }

    public class SystemTestGroup : EngineeringObject
    {
        internal SystemTestGroup()
        {
        }

        public SystemTestCaseComposition SystemTestCases => Composition<SystemTestCaseComposition>("SystemTestCases");
    }

    public class SystemTestCase : EngineeringObject
    {
        internal SystemTestCase()
        {
            Attributes["OpcuaServerAddress"] = "";
            Attributes["ServerInterface"] = ServerInterfaces.OpcuaServerObject;
            Attributes["ServerInterfaceFolder"] = "";
        }

        public string Name => NameValue;

        public bool SaveToFile(FileInfo path)
        {
            return TestSuiteFile.Save(this, path);
        }

        public void SetScope(string opcuaServerAddress, ServerInterfaces serverInterface)
        {
            if (string.IsNullOrWhiteSpace(opcuaServerAddress))
            {
                throw new EngineeringException("No OPC UA server address given.");
            }
            Set("OpcuaServerAddress", opcuaServerAddress);
            Set("ServerInterface", serverInterface);
        }

        public void SetScope(string opcuaServerAddress, ServerInterfaces serverInterface, DirectoryInfo serverInterfaceFolder)
        {
            if (serverInterfaceFolder == null || !serverInterfaceFolder.Exists)
            {
                throw new EngineeringException($"The server interface folder '{serverInterfaceFolder?.FullName}' does not exist.");
            }
            SetScope(opcuaServerAddress, serverInterface);
            Set("ServerInterfaceFolder", serverInterfaceFolder.FullName);
        }
    }

    public class SystemTestCaseComposition : Composition<SystemTestCase>
    {
        internal SystemTestCaseComposition()
        {
        }

        public IList<SystemTestCase> LoadFromFile(FileInfo path, ImportOptions importOptions, TCLoadOptions loadOptions)
        {
            return TestSuiteFile.Load(this, path, importOptions);
        }
    }
}
