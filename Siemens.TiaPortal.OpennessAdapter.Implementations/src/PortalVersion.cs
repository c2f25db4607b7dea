using System;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
   /// <summary>
   ///    Class for storing TIA Portal installation information.
   /// </summary>
   public sealed class PortalVersion
   {
      /// <summary>
      /// Describes one installation read from the registry. SoftwareName is the registry subkey
      /// name, later used as the key for its global.
      /// </summary>
      public PortalVersion(string softwareName, string installationPath, Version technicalVersion)
      {
         if(string.IsNullOrWhiteSpace(softwareName))
         {
            throw new ArgumentNullException(nameof(softwareName));
         }

         if(string.IsNullOrWhiteSpace(installationPath))
         {
            throw new ArgumentNullException(nameof(installationPath));
         }

         if(technicalVersion is null ||
            (technicalVersion.Major == 0 && technicalVersion.Minor == 0 && technicalVersion.Build == 0 && technicalVersion.Revision == 0))
         {
            throw new ArgumentNullException(nameof(technicalVersion));
         }

         SoftwareName = softwareName;
         InstallationPath = installationPath;
         TechnicalVersion = technicalVersion;
      }

      #region " public & private methods "

      /// <summary>
      ///    Gets the software name.
      /// </summary>
      ///
      /// <returns>
      ///    The software name.
      /// </returns>
      public string SoftwareName { get; }

      /// <summary>
      ///    Gets the installation path.
      /// </summary>
      ///
      /// <returns>
      ///    The installation path.
      /// </returns>
      public string InstallationPath { get; }

      /// <summary>
      ///    Gets the technical version.
      /// </summary>
      ///
      /// <returns>
      ///    The technical version.
      /// </returns>
      public Version TechnicalVersion { get; }

      #endregion
   }
}
