using System;
using System.IO;
using System.Reflection;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
   public sealed partial class Adapter
   {
      /// <summary>
      ///    Creates the global of one installation in an application domain of its own, whose base
      ///    is the folder of the implementation. The host's API is loaded in that domain from the
      ///    library path of the portal info, through the contract's assembly resolve handlers.
      /// </summary>
      ///
      /// <param name="portalInfo"> The installation. </param>
      ///
      /// <returns>
      ///    The global, or null when the level has no implementation or loading fails.
      /// </returns>
      private IGlobal CreateGlobal(IPortalInfo portalInfo)
      {
         AppDomain appDomain = null;
         try
         {
            // Inside the try: a level without an implementation throws here.
            Type globalType = portalInfo.UsedApiLevel.ToType();
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(globalType.Assembly.Location) };
            appDomain = AppDomain.CreateDomain(portalInfo.SoftwareName, null, setup);
            // Mono reads the methods of the global, whose signatures name the host's types, when
            // it hands the global out of the domain, so the host's API is loaded there first.
            appDomain.SetData(nameof(IPortalInfo.LibraryFilePath), portalInfo.LibraryFilePath);
            appDomain.DoCallBack(LoadLibrary);
            var global = (IGlobal)appDomain.CreateInstanceAndUnwrap(globalType.Assembly.FullName, globalType.FullName);
            global.PortalInfo = portalInfo;
            appDomain.AssemblyResolve += global.AssemblyResolveEventHandler;
            if(portalInfo.UsedApiLevel >= ApiLevel.V21)
            {
               appDomain.AssemblyResolve += global.AssemblyResolveEventHandlerV21;
            }

            _appDomains.Add(portalInfo.SoftwareName, appDomain);
            return global;
         }
         catch(Exception)
         {
            if(appDomain != null)
            {
               AppDomain.Unload(appDomain);
            }

            return null;
         }
      }

      /// <summary>
      ///    Loads the host's API in the current domain from the library path set in its data.
      /// </summary>
      private static void LoadLibrary()
      {
         Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData(nameof(IPortalInfo.LibraryFilePath)));
      }
   }
}
