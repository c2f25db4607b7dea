/*
 * Tests for the adapter's session layer. They cover finding portal installations from registry
 * entries, scanning installed bundles and products, and opening, reusing, attaching to and closing
 * portal processes. They also cover sending log output to a file, the console and an upgrader log,
 * and opening a protected project with UMAC credentials taken from calls, environment variables or
 * an encrypted config. Most tests build their own Adapter, and private helpers use reflection to
 * read its private _globals and _appDomains dictionaries to reach the single installation's Global
 * and AppDomain. Each test removes or resets the registry keys and environment variables it set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Siemens.TiaPortal.OpennessAdapter.Implementations;
using Siemens.TiaPortal.OpennessApi21_1.Implementations;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;

namespace Openness.Tests
{
    /// <summary>Installations, products, portals, logging, UMAC credentials and config encryption.</summary>
    [Collection(nameof(Host))]
    public class SessionTests
    {
        /// <summary>
        /// Registry path where each installed edition keeps an EditionMain key with its Path and
        /// TechnVersion values.
        /// </summary>
        private const string Edition = @"SOFTWARE\Siemens\Automation\_InstalledSW\";
        /// <summary>
        /// The same installed-software tree under WOW6432Node, where the bundle-scanning test adds
        /// a bundle.
        /// </summary>
        private const string Wow = @"SOFTWARE\WOW6432Node\Siemens\Automation\_InstalledSW\";
        /// <summary>
        /// Root of the per-version keys whose PublicAPI subkeys name the library file for each
        /// public API version.
        /// </summary>
        private const string Openness = @"SOFTWARE\Siemens\Automation\Openness\";
        private readonly Host _host;

        public SessionTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void ListsInstallationsWithTheirHighestPublicApiAndSkipsIncompleteOnes()
        {
            // Portal 21.0 gets a lower second public API; TIAP19 has no path; the library of TIAP20 is missing.
            Host.WriteRegistry(Openness + @"21.0\PublicAPI\20.0", "Siemens.Engineering", _host.LibraryFilePath);
            Host.WriteRegistry(Edition + @"TIAP19\EditionMain", "TechnVersion", "V19.0");
            Host.WriteRegistry(Openness + @"19.0\PublicAPI\19.0", "Siemens.Engineering", _host.LibraryFilePath);
            Host.WriteRegistry(Edition + @"TIAP20\EditionMain", "Path", _host.Root);
            Host.WriteRegistry(Edition + @"TIAP20\EditionMain", "TechnVersion", "V20.0");
            Host.WriteRegistry(Openness + @"20.0\PublicAPI\20.0", "Siemens.Engineering", Path.Combine(_host.Root, "missing", "Siemens.Engineering.dll"));
            try
            {
                // The adapter reads the registry when it is built, so the entries above must
                // already exist. Only 21.0 is left as a complete installation. Its reported public
                // API is 21.0, not the 20.0 written above, so the highest version wins.
                using (var adapter = new Adapter())
                {
                    Assert.True(adapter.IsAnyPortalAvailable);
                    var info = Assert.Single(adapter.AvailablePortals);
                    Assert.Equal(new Version(21, 0), info.TechnicalVersion);
                    Assert.Equal(new Version(21, 0), info.PublicApiVersion);
                    Assert.Equal(Path.Combine(_host.Root, "installation"), info.InstallationPath);
                }

                // A TechnVersion that does not parse as a Version makes the constructor throw.
                // Incomplete entries, by contrast, are skipped.
                Host.WriteRegistry(Edition + @"TIAP99\EditionMain", "Path", _host.Root);
                Host.WriteRegistry(Edition + @"TIAP99\EditionMain", "TechnVersion", "not a version");
                Assert.ThrowsAny<ArgumentException>(() => new Adapter());
            }
            finally
            {
                // Deletes only what this test added. For 21.0 that is just the extra
                // PublicAPI\20.0 subkey, so the 21.0 entry the other tests use stays in place.
                foreach (var key in new[] { Edition + "TIAP19", Edition + "TIAP20", Edition + "TIAP99", Openness + "19.0", Openness + "20.0", Openness + @"21.0\PublicAPI\20.0" })
                {
                    DeleteRegistry(key);
                }
            }
        }

        [Fact]
        public void ScansBundlesAndProducts()
        {
            // A bundle with only a Title. It is deleted right after the scan, because
            // GetInstalledBundles has already read it by then.
            Host.WriteRegistry(Wow + @"Global\Bundles\Empty", "Title", "No products");
            var scanner = new ProductScanner();
            var bundles = scanner.GetInstalledBundles();
            DeleteRegistry(Wow + @"Global\Bundles\Empty");
            // Checks that the fixture's bundle appears exactly once with exactly one product, then
            // compares name, release and version in that order.
            var product = Assert.Single(Assert.Single(bundles, b => b.GetTitle() == "Stand-in Portal V21").GetProducts());
            Assert.Equal(new[] { "Stand-in STEP 7 V21", "V21", "21.0.0.0" }, new[] { product.GetName(), product.GetRelease(), product.GetVersion() });
            var empty = Assert.Single(bundles, b => b.GetTitle() == "No products");
            // A bundle without products has a null release and an empty, not null, product list.
            Assert.Null(empty.GetRelease());
            Assert.Empty(empty.GetProducts());
            // GetInstalledProducts still yields one product, so the empty bundle adds none.
            product = Assert.Single(scanner.GetInstalledProducts());
            Assert.Equal(new[] { "Stand-in STEP 7 V21", "V21", "21.0.0.0" }, new[] { product.GetName(), product.GetRelease(), product.GetVersion() });
        }

        [Fact]
        public void OpensReusesAttachesDetachesAndClosesPortals()
        {
            var adapter = OwnAdapter();
            // With no portal running, an unversioned attach throws this message, while the attach
            // with version 21.0 returns null.
            Assert.Contains("No matching TIA Portal version", Assert.Throws<OpennessAccessException>(() => adapter.AttachToPortal(PortalMode.WithUserInterface)).Message);
            Assert.Null(adapter.AttachToPortal(PortalMode.AnyUserInterface, "21.0"));

            var portal = adapter.OpenPortal(PortalMode.WithUserInterface);
            var pid = portal.GetProcessId();
            Assert.True(pid > 0);
            // An idle portal of the mode is reused; another mode starts another process.
            Assert.Equal(pid, adapter.OpenPortal(PortalMode.AnyUserInterface, "21.0").GetProcessId());
            var noUi = adapter.OpenPortal(PortalMode.WithoutUserInterface);
            Assert.NotEqual(pid, noUi.GetProcessId());
            // Attach returns the running process of the matching mode. With AnyUserInterface it
            // finds the process opened without a user interface, since the other one is busy.
            Assert.Equal(pid, adapter.AttachToPortal(PortalMode.WithUserInterface).GetProcessId());
            Assert.Equal(noUi.GetProcessId(), adapter.AttachToPortal(PortalMode.AnyUserInterface).GetProcessId());

            // Detached, the process keeps running; closed, it is gone.
            portal.Detach();
            var attached = adapter.AttachToPortal(PortalMode.WithUserInterface, "21.0");
            Assert.Equal(pid, attached.GetProcessId());
            attached.ClosePortal();
            // After ClosePortal the versioned attach returns null. Once the second process is
            // closed too, the unversioned attach below throws instead.
            Assert.Null(adapter.AttachToPortal(PortalMode.WithUserInterface, "21.0"));
            noUi.ClosePortal();
            Assert.Throws<OpennessAccessException>(() => adapter.AttachToPortal(PortalMode.AnyUserInterface));

            // Version text needs major and minor parts, so "21" is an invalid argument. "18.0"
            // parses but matches no installation. An undefined PortalMode value is out of range.
            Assert.ThrowsAny<ArgumentException>(() => adapter.OpenPortal(PortalMode.WithUserInterface, "21"));
            Assert.Throws<OpennessAccessException>(() => adapter.OpenPortal(PortalMode.WithUserInterface, "18.0"));
            Assert.Throws<ArgumentOutOfRangeException>(() => adapter.OpenPortal((PortalMode)7));
        }

        [Fact]
        public void LogsToTheGivenFileAndToTheConsoleByLevel()
        {
            var adapter = OwnAdapter();
            var folder = _host.NewFolder("logging");
            var log = Path.Combine(folder, "run.log");
            // Creates a PortalDomain inside the adapter's single AppDomain, so the console
            // redirection applies where the implementation writes its output.
            var domain = PortalDomain.In(adapter);
            var stdout = Path.Combine(folder, "stdout.txt");
            var stderr = Path.Combine(folder, "stderr.txt");
            domain.CaptureConsole(stdout, stderr);

            // The empty path set next does not clear the file given first: that file still
            // receives the messages checked below.
            adapter.SetLogPath(log);
            adapter.SetLogPath("");
            var portal = adapter.OpenPortal(PortalMode.WithoutUserInterface);
            // With no project open, GetProject returns null and logs "No opened projects found".
            Assert.Null(portal.GetProject());
            Assert.Contains("No opened projects found", File.ReadAllText(log));

            // Info level (the default): Info and Warn on stdout, once each though enabled twice.
            adapter.EnableConsoleAppenders();
            Assert.Null(portal.GetProject());
            // Minimal: only warnings; disabled: nothing; enabled again: warnings at the level set.
            Global(adapter).SetLogLevel(ConsoleLogLevel.Minimal);
            Assert.Null(portal.GetProject());
            adapter.DisableConsoleAppenders();
            Assert.Null(portal.GetProject());
            adapter.EnableConsoleAppenders();
            Assert.Null(portal.GetProject());
            Directory.CreateDirectory(Path.Combine(folder, "Exists"));
            // Creating a project over an existing folder throws. Its error goes to stderr, which
            // is why stdout has no ERROR line.
            Assert.Throws<InvalidOperationException>(() => portal.CreateProject(folder, "Exists", false));
            // Only one Upgrader_ file appears after these two calls, named from "Plant" plus an
            // eight-digit, T, six-digit stamp. The GetProcessId call after them is logged into it.
            portal.SetUpgraderLog("");
            portal.SetUpgraderLog("Plant");
            portal.GetProcessId();
            // Restores the console and disposes the capture writers before the captured files are
            // read.
            domain.ReleaseConsole();

            var output = File.ReadAllLines(stdout);
            // Counts trace each GetProject call. Before enabling: Retrieving plus No opened. After
            // enabling twice: both again, not doubled. Minimal: No opened only. Disabled: none.
            // Re-enabled: No opened. That gives Retrieving 2 and No opened 4.
            Assert.Equal(2, output.Count(line => line.Contains("Retrieving currently open project")));
            Assert.Equal(4, output.Count(line => line.Contains("No opened projects found")));
            Assert.DoesNotContain(output, line => line.Contains("ERROR"));
            Assert.Contains("already exists", File.ReadAllText(stderr));
            Assert.Contains("Getting process id", File.ReadAllText(log));
            var upgraderLog = Assert.Single(Directory.GetFiles(folder, "Upgrader_*"));
            Assert.Matches(@"Upgrader_Plant_\d{8}T\d{6}\.log$", upgraderLog);
            Assert.Contains("Getting process id", File.ReadAllText(upgraderLog));
        }

        [Fact]
        public void CredentialsAnswerTheAuthenticationOfAProtectedProject()
        {
            var folder = _host.NewFolder("umac");
            // Protector credentials Admin/Secret-1 plus one project user. The encrypted copy
            // checked below must hide both passwords.
            var config = Host.Write(folder, "umac.json", "{\"GeneralSettings\":{\"ProjectProtectorUsername\":\"Admin\",\"ProjectProtectorPassword\":\"Secret-1\"}," +
                                                         "\"ImportConfig\":{\"ProjectUsers\":{\"Operator\":{\"Password\":\"Operator-1\",\"Roles\":[]}}}}");
            var adapter = OwnAdapter();
            var portal = adapter.OpenPortal(PortalMode.WithoutUserInterface);
            // Importing this config protects the project, so after save and close, opening it
            // without credentials is denied.
            var project = portal.CreateProject(folder, "Guarded", false);
            Assert.Equal(ReturnCode.Success, project.ImportUmacUmcConfig(config, null, null));
            project.Save();
            project.Close();
            var file = Path.Combine(folder, "Guarded", "Guarded.ap21");
            Assert.Contains("denied", Assert.Throws<OpennessAccessException>(() => portal.OpenProject(file)).Message);

            // Without credentials set, the upgrade delegate reads UPGRADER_P_* (password in Base64).
            SetVariables("Admin", Convert.ToBase64String(Encoding.UTF8.GetBytes("Secret-1")), "Global");
            portal.OpenProject(file).Close();
            SetVariables(null, null, null);

            // Credentials set on the adapter are used instead of the environment. A wrong password
            // is refused, and the right one opens the project in Global mode.
            adapter.SetUmacCredentials("Admin", "wrong", UmacUserMode.Local);
            Assert.Throws<OpennessAccessException>(() => portal.OpenProject(file));
            adapter.SetUmacCredentials("Admin", "Secret-1", UmacUserMode.Global);
            Assert.Equal("Guarded", portal.OpenProject(file).GetProperty("Name"));
            portal.GetProject().Close();

            // The encrypted copy holds salt, IV, the hashed secret and no plain password.
            Assert.Contains("No secret provided", Assert.Throws<OpennessAccessException>(() => adapter.EncryptUmacUmcConfig(config, null, null)).Message);
            // A given secret takes precedence over the variable, here unset.
            Assert.Equal(Path.Combine(folder, "umac_encrypted.json"), adapter.EncryptUmacUmcConfig(config, "s3cret", "UPGRADER_P_PW"));
            // A whitespace-only path is rejected as a null argument, and a nonexistent file throws
            // FileNotFoundException.
            Assert.Throws<ArgumentNullException>(() => adapter.EncryptUmacUmcConfig(" ", "s3cret", null));
            Assert.Throws<FileNotFoundException>(() => adapter.EncryptUmacUmcConfig(Path.Combine(folder, "missing.json"), "s3cret", null));
            // Here the secret comes only from the named variable. Its value is used as plain text,
            // not Base64, as the HMAC check below shows.
            SetVariables(null, "s3cret", null);
            var encrypted = adapter.EncryptUmacUmcConfig(config, null, "UPGRADER_P_PW");
            SetVariables(null, null, null);
            // The encrypted file is written beside the input, with _encrypted appended to its
            // name.
            Assert.Equal(Path.Combine(folder, "umac_encrypted.json"), encrypted);
            // The JSON may escape '/' as "\/". Undoing that lets the Base64 values be matched as
            // written.
            var json = File.ReadAllText(encrypted).Replace("\\/", "/");
            var salt = Convert.FromBase64String(Regex.Match(json, "\"Salt\":\\s*\"([^\"]+)").Groups[1].Value);
            Assert.Equal(32, salt.Length);
            Assert.Equal(16, Convert.FromBase64String(Regex.Match(json, "\"InitializationVector\":\\s*\"([^\"]+)").Groups[1].Value).Length);
            // The stored check value is HMAC-SHA256 of the secret, keyed with the 32-byte salt, so
            // a given secret can be verified without storing it.
            Assert.Contains(Convert.ToBase64String(new HMACSHA256(salt).ComputeHash(Encoding.UTF8.GetBytes("s3cret"))), json);
            Assert.DoesNotContain("Secret-1", json);
            Assert.DoesNotContain("Operator-1", json);

            // Credentials by config (on the implementation's Global): the encrypted file with its secret.
            var global = Global(adapter);
            var missing = Path.Combine(folder, "missing.json");
            // A missing secret, or one whose HMAC differs from the stored value, makes the Global
            // throw a plain Exception with these messages.
            Assert.Contains("no secret provided", Assert.Throws<Exception>(() => global.SetUmacCredentialsByConfig(encrypted, UmacUserMode.Global, null, null)).Message);
            Assert.Contains("does not match", Assert.Throws<Exception>(() => global.SetUmacCredentialsByConfig(encrypted, UmacUserMode.Global, "other", null)).Message);
            Assert.Throws<ArgumentNullException>(() => global.SetUmacCredentialsByConfig("", UmacUserMode.Global, "s3cret", null));
            Assert.Throws<FileNotFoundException>(() => global.SetUmacCredentialsByConfig(missing, UmacUserMode.Global, "s3cret", null));
            // Wrong adapter credentials are set first, so the successful open below shows the ones
            // read from the config replaced them.
            adapter.SetUmacCredentials("Admin", "wrong", UmacUserMode.Local);
            global.SetUmacCredentialsByConfig(encrypted, UmacUserMode.Global, "s3cret", null);
            portal.OpenProject(file).Close();
        }

        /// <summary>
        /// Sets the three UPGRADER_P_* variables the upgrade delegate reads. Passing null removes a
        /// variable.
        /// </summary>
        private static void SetVariables(string user, string password, string type)
        {
            Environment.SetEnvironmentVariable("UPGRADER_P_UN", user);
            Environment.SetEnvironmentVariable("UPGRADER_P_PW", password);
            Environment.SetEnvironmentVariable("UPGRADER_P_TYPE", type);
        }

        /// <summary>
        /// An adapter (and domain) of the test's own, so the implementation's static state stays there. Not
        /// disposed: under Mono, unloading a domain that ran the host's code crashes later host calls (SIGSEGV).
        /// </summary>
        private static Adapter OwnAdapter() => new Adapter();

        /// <summary>The Global (the V21 implementation's class) of the adapter's only installation.</summary>
        private static Global Global(Adapter adapter)
        {
            // Reads the private _globals dictionary by reflection. Single fails unless the adapter
            // holds exactly one installation.
            var globals = (Dictionary<string, IGlobal>)typeof(Adapter).GetField("_globals", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adapter);
            return (Global)globals.Values.Single();
        }

        private static void DeleteRegistry(string key)
        {
            // Opens HKLM in the 64-bit view, where WOW6432Node keys are reached by their full
            // path. With false, DeleteSubKeyTree ignores a missing key.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                machine.DeleteSubKeyTree(key, false);
            }
        }

        /// <summary>A caller inside an installation's domain that captures its console.</summary>
        public sealed class PortalDomain : MarshalByRefObject
        {
            private StreamWriter _out;
            private StreamWriter _error;

            /// <summary>
            /// Creates the object in the adapter's single AppDomain from this assembly's file.
            /// Because the type derives from MarshalByRefObject, the caller gets a proxy.
            /// </summary>
            public static PortalDomain In(Adapter adapter)
            {
                var domains = (Dictionary<string, AppDomain>)typeof(Adapter).GetField("_appDomains", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adapter);
                return (PortalDomain)domains.Values.Single().CreateInstanceFromAndUnwrap(typeof(PortalDomain).Assembly.Location, typeof(PortalDomain).FullName);
            }

            /// <summary>
            /// A null lifetime lease keeps the remote object alive for as long as the test holds
            /// the proxy.
            /// </summary>
            public override object InitializeLifetimeService() => null;

            public void CaptureConsole(string stdout, string stderr)
            {
                // AutoFlush puts each line on disk at once, so the files are complete when the
                // test reads them.
                _out = new StreamWriter(stdout) { AutoFlush = true };
                _error = new StreamWriter(stderr) { AutoFlush = true };
                Console.SetOut(_out);
                Console.SetError(_error);
            }

            public void ReleaseConsole()
            {
                // Fresh writers over the process's standard streams replace the capture writers
                // before these are disposed, so later output never reaches a closed writer.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
                _out.Dispose();
                _error.Dispose();
            }
        }
    }
}
