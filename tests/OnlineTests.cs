/*
 * Tests the online side of a PLC: going online and offline, downloading under a download
 * configuration, writing a memory card, comparing with the online program and reading
 * fingerprints. Each test builds a fresh project through NewPlc, works on its single PLC and
 * checks returned states, result messages, thrown OpennessAccessException texts or lines of a log
 * the host writes. A few steps cast to the implementation types to reach members the contract
 * interfaces do not offer.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Xunit;
using Impl = Siemens.TiaPortal.OpennessApi21_1.Implementations;

namespace Openness.Tests
{
    /// <summary>
    /// Joining the Host collection makes xUnit pass the shared Host into the constructor and keeps
    /// these tests from running in parallel with the other classes of that collection.
    /// </summary>
    [Collection(nameof(Host))]
    public class OnlineTests : IDisposable
    {
        private readonly Host _host;

        public OnlineTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// xUnit builds a new instance for every test and disposes it afterwards, so the host is
        /// cleaned after each test.
        /// </summary>
        public void Dispose() => _host.Clean();

        [Fact]
        public void GoesOnlineByTargetInterfaceOrIpAddressAndOfflineAgain()
        {
            var plc = NewPlc("Online");
            Assert.Equal("Offline", plc.GetOnlineState());
            // A fresh PLC has no stored connection, so going online with all three arguments null
            // must fail.
            Assert.Contains("not configured", Assert.Throws<OpennessAccessException>(() => plc.GoOnline(null, null, null)).Message);

            // A successful GoOnline stores mode, PC interface and target interface, which the null
            // call below reuses.
            Assert.Equal("Online", plc.GoOnline("PN/IE", "PLCSIM", "1 X1"));
            Assert.Equal("Online", plc.GetOnlineState());
            plc.GoOffline();
            Assert.Equal("Offline", plc.GetOnlineState());
            // Without arguments the stored connection is used.
            Assert.Equal("Online", plc.GoOnline(null, null, null));
            plc.GoOffline();
            // An IPv4 address in the third argument is taken as an address rather than as a target
            // interface name.
            Assert.Equal("Online", plc.GoOnline("PN/IE", "Ethernet", "127.0.0.3"));
            plc.GoOffline();

            // Each refusal names the argument it could not resolve: first the mode, then the PC
            // interface, then the target interface.
            Assert.Contains("Configuration mode 'USB' not found", Assert.Throws<OpennessAccessException>(() => plc.GoOnline("USB", "PLCSIM", "1 X1")).Message);
            Assert.Contains("PC interface 'Wifi' not found", Assert.Throws<OpennessAccessException>(() => plc.GoOnline("PN/IE", "Wifi", "1 X1")).Message);
            // Text that is no IPv4 address is looked up as a target interface name.
            Assert.Contains("Target interface '127.0.0.256' not found", Assert.Throws<OpennessAccessException>(() => plc.GoOnline("PN/IE", "PLCSIM", "127.0.0.256")).Message);
            // None of the failed attempts changes the state left by the last GoOffline.
            Assert.Equal("Offline", plc.GetOnlineState());
        }

        [Fact]
        public void DownloadAnswersTheQuestionsOfTheDeviceWithTheDownloadConfiguration()
        {
            var plc = NewPlc("Download");
            // With the default configuration the first download succeeds and reports its five
            // steps in this order.
            var first = plc.Download("PN/IE", "PLCSIM", "1 X1");
            Assert.Equal(ReturnCode.Success, first.GetResultState());
            Assert.Equal(new[]
            {
                "Download to 'PLC_1' (PN/IE / PLCSIM 1 / 1 X1).", "The download was checked before loading.",
                "The hardware configuration of 'PLC_1' was downloaded.", "The software of 'PLC_1' is up to date.", "'PLC_1' was started."
            }, first.GetAllMessages());

            // The PLC runs now: the answer "do not stop" cancels the next download.
            var config = ((Impl.Plc)plc).GetDownloadConfiguration();
            // Turning the check off changes its information line to "not checked", as asserted
            // below.
            config.SetCheckBeforeDownload(false);
            // False is the answer "do not stop" to the device's question about a PLC in RUN.
            config.SetStopModulesSelection(false);
            var refused = plc.Download("PN/IE", "PLCSIM", "1 X1");
            Assert.Equal(ReturnCode.Error, refused.GetResultState());
            Assert.Contains("'PLC_1' is in RUN and was not stopped; the download was canceled.", refused.GetErrors());
            Assert.Contains("The download was not checked before loading.", refused.GetInformation());

            config.SetStopModulesSelection(true);
            // With stopping allowed and the force option set, the device has nothing to load,
            // which gives a warning rather than an error.
            config.SetDownloadOptions(GeneralDownloadOptions.force);
            var nothing = plc.Download("PN/IE", "PLCSIM", "1 X1");
            Assert.Equal(ReturnCode.Warning, nothing.GetResultState());
            Assert.Contains("Nothing to download with the options 'Force'.", nothing.GetWarnings());

            // An unknown mode, PC interface or target interface gives an empty result.
            Assert.Empty(plc.Download("USB", "PLCSIM", "1 X1").GetAllMessages());
            // Unlike GoOnline, Download does not throw here; an address the PLC cannot reach also
            // yields a result without messages.
            Assert.Empty(plc.Download("PN/IE", "PLCSIM", "127.0.0.9").GetAllMessages());
        }

        [Fact]
        public void DownloadToAMemoryCardWritesTheCardForTheChosenTarget()
        {
            var plc = NewPlc("Card");
            AddBlock(plc, "Calc");
            // The test does not create the "sd" folder itself; the card is written under card/sd.
            var card = Path.Combine(_host.NewFolder("card"), "sd");

            Assert.Equal("Success", plc.DownloadToMemoryCard(card, true));
            // True writes a card for the PLCSimAdvanced target, with Card.xml under a folder named
            // after the PLC.
            Assert.Equal("PLCSimAdvanced", (string)XElement.Load(Path.Combine(card, "PLC_1", "Card.xml")).Attribute("Target"));
            // The imported function Calc lands on the card as Software/FC_Calc.xml.
            Assert.True(File.Exists(Path.Combine(card, "PLC_1", "Software", "FC_Calc.xml")));
            // The second write goes to the same folder and replaces Card.xml, whose target now
            // reads HardwareDevice.
            Assert.Equal("Success", plc.DownloadToMemoryCard(card, false));
            Assert.Equal("HardwareDevice", (string)XElement.Load(Path.Combine(card, "PLC_1", "Card.xml")).Attribute("Target"));
        }

        [Fact]
        public void CompareToOnlineLogsTheDifferencesOfTheOnlineProgram()
        {
            // UseLog sends the log of this test to a file named "compare", read back with ReadLog.
            var log = _host.UseLog("compare");
            var plc = NewPlc("Compare");
            AddBlock(plc, "Calc");
            // Before anything was downloaded the comparison reports no difference.
            Assert.False(plc.CompareToOnline());

            plc.GoOnline("PN/IE", "PLCSIM", "1 X1");
            plc.Download("PN/IE", "PLCSIM", "1 X1");
            // Right after the download offline and online programs match, so the result is again
            // false.
            Assert.False(plc.CompareToOnline());
            AddBlock(plc, "Extra");
            // The block added offline only after the download makes the comparison report a
            // difference.
            Assert.True(plc.CompareToOnline());
            // Keeps the Missing and Different lines and cuts everything up to and including the
            // first " - "; for "... - RightMissing: BlockGroup > Extra > Extra :::" this leaves
            // the text from "RightMissing" on.
            var lines = Host.ReadLog(log).Where(line => line.Contains("Missing: ") || line.Contains("Different: ")).Select(line => line.Substring(line.IndexOf(" - ", StringComparison.Ordinal) + 3).TrimEnd());
            // Only the added block is reported, as missing on the right side, and Calc gives no
            // line.
            Assert.Equal(new[] { "RightMissing: BlockGroup > Extra > Extra :::" }, lines);
        }

        [Fact]
        public void FingerprintsOfTheDeviceAtAnAddressAreLoggedAndThoseOfABlockReturned()
        {
            var log = _host.UseLog("fingerprints");
            var plc = NewPlc("Fingerprints");
            AddBlock(plc, "Calc");
            Assert.Contains("No device is reachable at the address '127.0.0.8'",
                Assert.Throws<OpennessAccessException>(() => _host.Portal.ShowOnlineFingerPrints("PN/IE", "Ethernet", "127.0.0.8")).Message);

            plc.GoOnline("PN/IE", "Ethernet", "127.0.0.8");
            // The device asks for its read access password, which only UPGRADER_P_READ_ACCESS_PW gives.
            Assert.Contains("read access password",
                Assert.Throws<OpennessAccessException>(() => _host.Portal.ShowOnlineFingerPrints("PN/IE", "Ethernet", "127.0.0.8")).Message);
            // The variable holds the Base64 form of the UTF-8 text "read".
            Environment.SetEnvironmentVariable("UPGRADER_P_READ_ACCESS_PW", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("read")));
            try
            {
                _host.Portal.ShowOnlineFingerPrints("PN/IE", "Ethernet", "127.0.0.8");
            }
            finally
            {
                // Clearing the variable in finally keeps it away from the other tests of the
                // collection, even when the call throws.
                Environment.SetEnvironmentVariable("UPGRADER_P_READ_ACCESS_PW", null);
            }
            // The device's fingerprints are only written to the log, hardware and software each on
            // its own line.
            Assert.Contains(Host.ReadLog(log), line => line.Contains("ShowOnlineFingerPrints - Hardware :::: "));
            Assert.Contains(Host.ReadLog(log), line => line.Contains("ShowOnlineFingerPrints - Software/BlockGroup :::: "));

            // A block instead returns its fingerprints as tuples; Calc has exactly one, of kind
            // "Object", whose value is 64 lowercase hex digits.
            var fingerprint = plc.GetProgramBlocks("").Single().GetFingerprints().Single();
            Assert.Equal("Object", fingerprint.Item1);
            Assert.Matches("^[0-9a-f]{64}$", fingerprint.Item2);
        }

        private IPlc NewPlc(string name)
        {
            // Single throws unless the project created with devices holds exactly one PLC.
            return _host.NewProjectWithDevices(name).GetPlcs().Single();
        }

        /// <summary>Imports an SCL function of the name into the PLC.</summary>
        private void AddBlock(IPlc plc, string name)
        {
            var sources = _host.NewFolder("sources");
            // The function has no parameters and an empty body, enough to make a block named after
            // the file.
            Host.Write(sources, name + ".scl", $"FUNCTION \"{name}\" : Void\nBEGIN\nEND_FUNCTION\n");
            // The empty group path imports into the root group; Override replaces a block of the
            // same name already there.
            plc.ImportBlocks(sources, "", GeneralImportOptions.Override);
        }
    }
}
