/*
 * Checks that a project's user-management settings survive a JSON import followed by an export,
 * through a Host fixture shared by the test collection. Each test writes input to a new folder,
 * imports it into a new project, exports it, and reads the export back through the XML mapping of
 * JsonReaderWriterFactory for comparison. The UMAC tests build their input from the Settings and
 * Content fragments. The encryption test also checks how an explicit secret and an environment
 * variable name choose the decryption key.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Xunit;

namespace Openness.Tests
{
    /// <summary>
    /// xUnit gives every test in the collection the same Host instance and builds a fresh UserTests
    /// per test, so Dispose calls Clean after each test.
    /// </summary>
    [Collection(nameof(Host))]
    public class UserTests : IDisposable
    {
        private readonly Host _host;

        public UserTests(Host host)
        {
            _host = host;
        }

        public void Dispose() => _host.Clean();

        /// <summary>
        /// Settings holds JSON members without enclosing braces; the tests join it and Content
        /// inside one object, so these credentials sit next to ImportConfig at the top level.
        /// </summary>
        private const string Settings =
            "\"GeneralSettings\":{\"ProjectProtectorUsername\":\"Admin\",\"ProjectProtectorPassword\":\"Adm1n!pass\"," +
            "\"UmcServerUsername\":\"umc\",\"UmcServerPassword\":\"umcpass\"}";

        /// <summary>
        /// Operator is the only custom role, and ProjectUsers, UmcUserGroups and UmcUsers each
        /// refer to it by name, which the round-trip test checks in the export.
        /// </summary>
        private const string Content =
            "\"ImportConfig\":{" +
            "\"CustomDeviceFunctionRights\":{\"OpenValve\":{\"Group\":\"Valves\",\"Comment\":\"opens\"}}," +
            "\"CustomRoles\":{\"Operator\":{\"Comment\":\"runs the line\",\"EngineeringFunctionRights\":[\"OpenProject\"]," +
            "\"DeviceFunctionRights\":{\"PLCs\":{\"*\":{\"AssignedDeviceFunctionRights\":[\"ReadAccess\",\"OpenValve\"]}},\"HMIs\":{},\"Devices\":{}}}}," +
            "\"ProjectUsers\":{\"Anna\":{\"Password\":\"Anna#2024pw\",\"Roles\":[\"Operator\"],\"Comment\":\"shift A\",\"IsRuntimeSessionTimeoutActive\":true,\"SessionTimeOut\":15}}," +
            "\"UmcUserGroups\":{\"Maintenance\":{\"Roles\":[\"Operator\"]}}," +
            "\"UmcUsers\":{\"bob\":{\"Roles\":[\"Operator\"]}}}";

        /// <summary>
        /// The returned element is the JSON root object: each member becomes a child element named
        /// after its key and each array entry becomes an item element. The Max quotas lift the
        /// reader's size limits.
        /// </summary>
        private static XElement ReadJson(string path)
        {
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(path), XmlDictionaryReaderQuotas.Max))
            {
                return XElement.Load(reader);
            }
        }

        /// <summary>
        /// Each leaf becomes "Parent.Name=value", for example
        /// "SettingsLegacyPlcs.MinimumLength=10". The list is sorted, so member order in the file
        /// does not affect the comparison.
        /// </summary>
        private static string[] Leaves(XElement json)
        {
            return json.Descendants().Where(e => !e.HasElements).Select(e => e.Parent.Name + "." + e.Name + "=" + e.Value).OrderBy(l => l).ToArray();
        }

        [Fact]
        public void ImportsTheUserConfigurationAndExportsItBack()
        {
            var project = _host.NewProjectWithDevices("Umac");
            var folder = _host.NewFolder("umac");
            // A plain file needs no key, so both the secret and the environment variable name are
            // null.
            var import = Host.Write(folder, "umac.json", "{" + Settings + "," + Content + "}");
            Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(import, null, null));

            // The export goes into an "out" subfolder of the test folder rather than next to the
            // import file.
            var export = Path.Combine(folder, "out", "umac.json");
            project.ExportUmacUmcConfig(export);
            var config = ReadJson(export).Element("ImportConfig");
            var role = config.Element("CustomRoles").Element("Operator");
            Assert.Equal("runs the line", role.Element("Comment").Value);
            Assert.Equal(new[] { "OpenProject" }, role.Element("EngineeringFunctionRights").Elements().Select(e => e.Value));
            // "*" under PLCs gives the rights to the one PLC only.
            var plc = role.Element("DeviceFunctionRights").Element("PLCs").Element("PLC_1");
            Assert.Equal(new[] { "ReadAccess", "OpenValve" }, plc.Element("AssignedDeviceFunctionRights").Elements().Select(e => e.Value));
            Assert.Equal("Valves", config.Element("CustomDeviceFunctionRights").Element("OpenValve").Element("Group").Value);

            var users = config.Element("ProjectUsers");
            // Admin is not in ProjectUsers; it matches ProjectProtectorUsername from Settings. The
            // names are sorted because the export order is not fixed.
            Assert.Equal(new[] { "Admin", "Anna" }, users.Elements().Select(e => e.Name.LocalName).OrderBy(n => n));
            var anna = users.Element("Anna");
            // Anna was imported with a password, yet the export leaves the field empty.
            Assert.Equal("", anna.Element("Password").Value);
            Assert.Equal(new[] { "Operator" }, anna.Element("Roles").Elements().Select(e => e.Value));
            // The JSON values true and 15 come back as element text "true" and "15".
            Assert.Equal("true", anna.Element("IsRuntimeSessionTimeoutActive").Value);
            Assert.Equal("15", anna.Element("SessionTimeOut").Value);
            Assert.Contains("EngineeringAdministrator", users.Element("Admin").Element("Roles").Elements().Select(e => e.Value));
            Assert.Equal(new[] { "Operator" }, config.Element("UmcUserGroups").Element("Maintenance").Element("Roles").Elements().Select(e => e.Value));
            Assert.Equal(new[] { "Operator" }, config.Element("UmcUsers").Element("bob").Element("Roles").Elements().Select(e => e.Value));

            // A path of only whitespace is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => project.ExportUmacUmcConfig(" "));
        }

        [Fact]
        public void ImportsAnEncryptedConfigurationOnlyWithItsSecretAndNeverThrows()
        {
            var folder = _host.NewFolder("umac-enc");
            var plain = Host.Write(folder, "umac.json", "{" + Settings + "," + Content + "}");
            // Only the secret is used for encryption here, so the environment variable name is
            // null.
            var encrypted = _host.Adapter.EncryptUmacUmcConfig(plain, "s3cret", null);

            var project = _host.NewProjectWithDevices("UmacEnc");
            // With no secret, or with the wrong one, the import returns Error instead of throwing.
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(encrypted, null, null));
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(encrypted, "wrong", null));
            Environment.SetEnvironmentVariable("UMAC_TEST_SECRET", "s3cret");
            // Both a secret and an environment name: the secret takes precedence.
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(encrypted, "wrong", "UMAC_TEST_SECRET"));
            // The right secret succeeds even though the named environment variable is not set.
            Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(encrypted, "s3cret", "UMAC_UNSET_SECRET"));
            // A missing input file is also reported as Error, not as an exception.
            Assert.Equal(ReturnCode.Error, project.ImportUmacUmcConfig(Path.Combine(folder, "missing.json"), null, null));

            // With no explicit secret, the key is read from the named environment variable.
            Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(encrypted, null, "UMAC_TEST_SECRET"));
            // Clearing the variable keeps it from reaching later tests in the same process.
            Environment.SetEnvironmentVariable("UMAC_TEST_SECRET", null);
        }

        [Fact]
        public void ExportsThePasswordPolicyAndImportsItBack()
        {
            var folder = _host.NewFolder("policy");
            var file = Host.Write(folder, "policy.json",
                "{\"SettingsRuntimeAndEngineering\":{\"MinimumLength\":12,\"MinimumNumericCharacterLength\":2,\"MinimumSpecialCharacterLength\":1," +
                "\"IncludesLowerCaseAndUpperCaseCharacters\":true,\"MinimumUserPasswordsBlockedForReuse\":3,\"EnablePasswordAging\":true," +
                "\"PasswordValidity\":60,\"PasswordValidityPrewarningTime\":7}," +
                "\"SettingsS71200And1500Plcs\":{\"PasswordPolicyEnabled\":true}," +
                "\"SettingsLegacyPlcs\":{\"PasswordPolicyEnabled\":false,\"IncludesLowerCaseAndUpperCaseCharacters\":true," +
                "\"MinimumLength\":10,\"MinimumNumericCharacterLength\":1,\"MinimumSpecialCharacterLength\":2}}");
            var project = _host.NewProject("Policy");
            // The import uses all three sections, and every value in them is explicit.
            project.ImportPasswordPolicy(file);
            // The export goes into a "sub" subfolder of the test folder.
            var export = Path.Combine(folder, "sub", "export.json");
            project.ExportPasswordPolicy(export);

            // Every value of the file comes back (none of them is a default of the host or of the import).
            Assert.Equal(Leaves(ReadJson(file)), Leaves(ReadJson(export)));

            // The policy calls reject an empty or whitespace-only path with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => project.ExportPasswordPolicy(""));
            Assert.Throws<ArgumentNullException>(() => project.ImportPasswordPolicy(" "));
            // Unlike the UMAC import, a missing policy file throws FileNotFoundException instead
            // of returning a code.
            Assert.Throws<FileNotFoundException>(() => project.ImportPasswordPolicy(Path.Combine(folder, "missing.json")));
        }
    }
}
