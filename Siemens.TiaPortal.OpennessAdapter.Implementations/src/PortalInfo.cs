using System;
using System.ComponentModel;
using System.Security;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
   /// <summary>
   ///    Implementation of <see cref="IPortalInfo" />.
   /// </summary>
   public sealed class PortalInfo : MarshalByRefObject, IPortalInfo
   {
      #region " construction "

      /// <summary>
      ///    Constructs a portal information object.
      /// </summary>
      ///
      /// <exception cref="ArgumentNullException">
      ///    Thrown when one or more required arguments are null.
      /// </exception>
      /// <exception cref="ArgumentOutOfRangeException">
      ///    Thrown when one or more arguments are outside the required range.
      /// </exception>
      /// <exception cref="InvalidEnumArgumentException">
      ///    Thrown when one or more argument values are not members of a required enum.
      /// </exception>
      ///
      /// <param name="softwareName">         The software name. </param>
      /// <param name="usedApiLevel">         The used API level. </param>
      /// <param name="technicalVersion">     The technical version. </param>
      /// <param name="installationPath">     The installation path. </param>
      /// <param name="publicApiVersion">     The public API version. </param>
      /// <param name="libraryFilePath">      Full pathname of the library file. </param>
      public PortalInfo(string softwareName,
                        ApiLevel usedApiLevel,
                        Version technicalVersion,
                        string installationPath,
                        Version publicApiVersion,
                        string libraryFilePath)
      {
         // check input
         if(string.IsNullOrWhiteSpace(softwareName))
         {
            throw new ArgumentNullException(nameof(softwareName));
         }

         // None is a defined enum member, so IsDefined alone would accept it. It is
         // rejected here first.
         if(usedApiLevel == ApiLevel.None)
         {
            throw new ArgumentOutOfRangeException(nameof(usedApiLevel), usedApiLevel, null);
         }

         Type enumType = typeof(ApiLevel);
         // This catches integers cast to ApiLevel that have no matching member.
         if(!Enum.IsDefined(enumType, usedApiLevel))
         {
            throw new InvalidEnumArgumentException(nameof(usedApiLevel), (int)usedApiLevel, enumType);
         }

         if(technicalVersion is null ||
            (technicalVersion.Major == 0 && technicalVersion.Minor == 0 && technicalVersion.Build == 0 && technicalVersion.Revision == 0))
         {
            throw new ArgumentNullException(nameof(technicalVersion));
         }

         if(string.IsNullOrWhiteSpace(installationPath))
         {
            throw new ArgumentNullException(nameof(installationPath));
         }

         if(publicApiVersion is null ||
            (publicApiVersion.Major == 0 && publicApiVersion.Minor == 0 && publicApiVersion.Build == 0 && publicApiVersion.Revision == 0))
         {
            throw new ArgumentNullException(nameof(publicApiVersion));
         }

         if(string.IsNullOrWhiteSpace(libraryFilePath))
         {
            throw new ArgumentNullException(nameof(libraryFilePath));
         }

         // store values
         SoftwareName = softwareName;
         // The values are set once and never changed. Because the class derives from
         // MarshalByRefObject, callers in other application domains read them through a proxy
         // rather than a copy.
         UsedApiLevel = usedApiLevel;
         TechnicalVersion = technicalVersion;
         InstallationPath = installationPath;
         PublicApiVersion = publicApiVersion;
         LibraryFilePath = libraryFilePath;
      }

      #endregion

      #region " public & private methods "

      /// <inheritdoc />
      public string SoftwareName { get; }

      /// <inheritdoc />
      public ApiLevel UsedApiLevel { get; }

      /// <inheritdoc />
      public Version TechnicalVersion { get; }

      /// <inheritdoc />
      public string InstallationPath { get; }
      
      /// <inheritdoc />
      public Version PublicApiVersion { get; }

      /// <inheritdoc />
      public string LibraryFilePath { get; }

      /// <inheritdoc cref="MarshalByRefObject"/>
      [SecurityCritical]
      public override object InitializeLifetimeService()
      {
         // null means an infinite lease lifetime
         return null;
      }

      #endregion
   }
}
