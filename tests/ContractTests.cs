/*
 * Calls Global's assembly-resolve handlers directly with hand-made requests and checks which ones
 * return the host library, return null or throw. A successful call loads that library, so the
 * checks run in a separate AppDomain that is unloaded afterwards. The library path reaches that
 * domain through SetData and GetData, because the static callback carries no state of its own.
 * Order matters: the first request is made before PortalInfo is set.
 */
using System;
using System.IO;
using Siemens.TiaPortal.OpennessAdapter.Implementations;
using Siemens.TiaPortal.OpennessApi21_1.Implementations;
using Siemens.TiaPortal.OpennessContracts.Interfaces;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Xunit;

namespace Openness.Tests
{
    [Collection(nameof(Host))]
    public class ContractTests
    {
        private readonly Host _host;

        public ContractTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void AssemblyResolveHandlersLoadOnlyTheMatchingHostLibrary()
        {
            // The handlers load the host's library, so they run in a domain of their own.
            var domain = AppDomain.CreateDomain("handlers", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("LibraryFilePath", _host.LibraryFilePath);
                // DoCallBack runs the static method inside the new domain, so every assembly the
                // handlers load goes there.
                domain.DoCallBack(CheckHandlers);
            }
            finally
            {
                // Unloading releases the assemblies loaded in the domain, even when an assertion
                // has failed.
                AppDomain.Unload(domain);
            }
        }

        private static void CheckHandlers()
        {
            var library = (string)AppDomain.CurrentDomain.GetData("LibraryFilePath");
            IGlobal global = new Global();
            var request = new ResolveEventArgs("Siemens.Engineering, Version=9.9.9.9, Culture=neutral, PublicKeyToken=null");
            // Without PortalInfo the handler has no library to resolve to, so it throws.
            Assert.Throws<InvalidOperationException>(() => global.AssemblyResolveEventHandler(global, request));

            // Built from the fixture's library path, so the handler can find that file.
            global.PortalInfo = new PortalInfo("TIAP21", ApiLevel.V21, new Version(21, 0), Path.GetDirectoryName(library), new Version(21, 0), library);
            // Any other assembly name yields null, which leaves the runtime to resolve it
            // elsewhere.
            Assert.Null(global.AssemblyResolveEventHandler(global, new ResolveEventArgs("log4net")));
            // Culture and public key token are compared. de-DE and a non-null token are both
            // refused, while the neutral, null-token request is accepted below.
            Assert.Throws<FileLoadException>(() => global.AssemblyResolveEventHandler(global, new ResolveEventArgs("Siemens.Engineering, Culture=de-DE, PublicKeyToken=null")));
            Assert.Throws<FileLoadException>(() => global.AssemblyResolveEventHandler(global, new ResolveEventArgs("Siemens.Engineering, Culture=neutral, PublicKeyToken=0123456789abcdef")));
            // The version is not compared by the plain handler.
            Assert.Equal(Path.GetFullPath(library), global.AssemblyResolveEventHandler(global, request).Location);

            // The V21 handler takes Siemens.Engineering.Base* from the library's folder, with an exact version.
            var baseLibrary = Path.Combine(Path.GetDirectoryName(library), "Siemens.Engineering.Base.dll");
            // Places a real assembly file under the Base name in the library's folder. This file
            // is the assembly holding Global, so its assembly name is not
            // Siemens.Engineering.Base.
            File.Copy(typeof(Global).Assembly.Location, baseLibrary, true);
            // This handler answers neither a differently named Base* assembly nor the main
            // library's name.
            Assert.Null(global.AssemblyResolveEventHandlerV21(global, new ResolveEventArgs("Siemens.Engineering.Base.Other, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")));
            Assert.Null(global.AssemblyResolveEventHandlerV21(global, request));
            // The file exists but its assembly does not match the requested name and version, so
            // loading fails.
            Assert.Throws<FileLoadException>(() => global.AssemblyResolveEventHandlerV21(global, new ResolveEventArgs("Siemens.Engineering.Base, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")));
            // Removes the copy, leaving the library's folder as it was installed.
            File.Delete(baseLibrary);
        }
    }
}
