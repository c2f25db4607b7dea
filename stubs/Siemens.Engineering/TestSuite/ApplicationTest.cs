// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Application tests: the group, its test cases (scope: PLC, PLCSIM instance, execution mode) and load options.
using System.Collections.Generic;
using System.IO;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.TestSuite.ApplicationTest
{
    public enum ExecutionMode
    {
        Simulation,
        OnPlc
    }

    public enum TCLoadOptions
    {
        All,
        OnlyTestCases
    }

    public enum TSLoadOptions
    {
        All,
        OnlyTestCases
    }

    public class ApplicationTestGroup : EngineeringObject
    {
        internal ApplicationTestGroup()
        {
        }

        public TestCaseComposition TestCases => Composition<TestCaseComposition>("TestCases");

        /// <summary>Loads the test cases of a test suite file into the test cases of this group.</summary>
        public IList<TestCase> LoadFromFile(FileInfo path, ImportOptions importOptions, TSLoadOptions loadOptions)
        {
            return TestSuiteFile.Load(TestCases, path, importOptions);
        }
    }

    public class TestCase : EngineeringObject
    {
        internal TestCase()
        {
            Attributes["PlcName"] = "";
            Attributes["InstanceName"] = "";
            Attributes["ExecutionMode"] = ExecutionMode.Simulation;
        }

        public string Name => NameValue;

        public bool SaveToFile(FileInfo path)
        {
            return TestSuiteFile.Save(this, path);
        }

        public void Delete()
        {
            RemoveFromParent();
        }

        public void SetScope(PlcSoftware plcSoftware)
        {
            Set("PlcName", ScopeName(plcSoftware));
        }

        public void SetScope(PlcSoftware plcSoftware, string instanceName, ExecutionMode executionMode)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                throw new EngineeringException("No PLCSIM instance name given.");
            }
            Set("PlcName", ScopeName(plcSoftware));
            Set("InstanceName", instanceName);
            Set("ExecutionMode", executionMode);
        }

        /// <summary>The name of the PLC software, which must belong to the project of this test case.</summary>
        private string ScopeName(PlcSoftware plcSoftware)
        {
            if (plcSoftware == null)
            {
                throw new EngineeringException("No PLC software given for the scope of the test case.");
            }
            if (plcSoftware.Ancestor<ProjectBase>() != Ancestor<ProjectBase>())
            {
                throw new EngineeringException("The PLC software is not part of the project of the test case.");
            }
            return plcSoftware.NameValue ?? "";
        }
    }

    public class TestCaseComposition : Composition<TestCase>
    {
        internal TestCaseComposition()
        {
        }

        public IList<TestCase> LoadFromFile(FileInfo path, ImportOptions importOptions, TCLoadOptions loadOptions)
        {
            return TestSuiteFile.Load(this, path, importOptions);
        }
    }
}
