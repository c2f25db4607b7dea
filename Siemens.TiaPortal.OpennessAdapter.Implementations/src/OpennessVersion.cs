using System;

namespace Siemens.TiaPortal.OpennessAdapter.Implementations
{
   /// <summary>
   ///    Class for storing Openness library information.
   /// </summary>
   public sealed class OpennessVersion
   {
      /// <summary>
      /// Describes one registered library file. Two instances may carry the same versions and
      /// differ only in LibraryFilePath.
      /// </summary>
      public OpennessVersion(Version tiaPortalVersion, string libraryFilePath, Version publicApiVersion)
      {
         if(tiaPortalVersion is null ||
            (tiaPortalVersion.Major == 0 && tiaPortalVersion.Minor == 0 && tiaPortalVersion.Build == 0 && tiaPortalVersion.Revision == 0))
         {
            throw new ArgumentNullException(nameof(tiaPortalVersion));
         }

         if(string.IsNullOrWhiteSpace(libraryFilePath))
         {
            throw new ArgumentNullException(nameof(libraryFilePath));
         }

         if(publicApiVersion is null ||
            (publicApiVersion.Major == 0 && publicApiVersion.Minor == 0 && publicApiVersion.Build == 0 && publicApiVersion.Revision == 0))
         {
            throw new ArgumentNullException(nameof(publicApiVersion));
         }

         TiaPortalVersion = tiaPortalVersion;
         LibraryFilePath = libraryFilePath;
         PublicApiVersion = publicApiVersion;
      }

      #region " public & private methods "

      /// <summary>
      ///    Retrieves the TIA Portal version.
      /// </summary>
      ///
      /// <returns>
      ///    The TIA Portal version.
      /// </returns>
      public Version TiaPortalVersion { get; }

      /// <summary>
      ///    Retrieves the path to the Openness library file.
      /// </summary>
      ///
      /// <returns>
      ///    The path to the Openness library file.
      /// </returns>
      public string LibraryFilePath { get; }

      /// <summary>
      ///    Gets the public Openness library version.
      /// </summary>
      ///
      /// <value>The public Openness library version.</value>
      public Version PublicApiVersion { get; }

      #endregion
   }
}
