/*
 * Adapts a TIA Portal Openness global library, together with the portal it was opened from, to the
 * IGlobalLibrary contract. Most public members read or act on the wrapped library and turn
 * EngineeringException or NonRecoverableException into an OpennessAccessException that carries the
 * trimmed message. UpdateLibrary, UpdateProject and HarmonizeProject map contract enums onto
 * Openness enums and collect the selected types by walking the library's folder tree. For
 * project-wide operations, the PlcSoftware found in the project from GetProjectOrLocalSession is
 * first stored in _updateProjectScopes. The compiler helpers gather ICompilable services from the
 * devices of the first local session, and flatten nested compiler messages into "State: path >
 * description" strings filtered by a log level and collected in a shared field.
 */
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SW;
using System.Collections.Generic;
using Siemens.TiaPortal.OpennessApi18.Extensions;
using Siemens.TiaPortal.OpennessApi18.Helper;
using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Enums;
using Siemens.TiaPortal.OpennessContracts.Interfaces.Base;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Siemens.TiaPortal.OpennessContracts.Interfaces;

namespace Siemens.TiaPortal.OpennessApi18.Implementations
{
  /// <summary>
  /// Represents a class in the domain model.
  /// Implements the <see cref="IGlobalLibrary" />
  /// </summary>
  /// <seealso cref="IGlobalLibrary" />
  [SuppressMessage("ReSharper", "ParameterHidesMember")]
  public sealed class GlobalLibrary : BaseScripting, IGlobalLibrary
  {
    /// <summary>
    /// Upper bound on the characters in archiveName, checked in Archive before the ".z" extension
    /// is appended, so the extension is not counted.
    /// </summary>
    private const int
      MaxTiaPortalArchiveNameLength =
      88; //The TIA Portal Openness API is restricted to a maximum file name length

    /// <summary>
    /// Upper bound on the length of the target directory joined with archiveName, extension
    /// excluded, checked in Archive before the directory's existence is tested.
    /// </summary>
    private const int MaxTiaPortalArchivePathLength =
      251; //The TIA Portal Openness API is restricted to a maximum path length

    /// <summary>
    /// The Openness library that every public member reads or acts on.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Siemens.Engineering.Library.GlobalLibrary _globalLibrary;

    /// <summary>
    /// Portal session used to locate other global libraries by name and to find the open project or
    /// local session.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Siemens.Engineering.TiaPortal _portal;
    #region Fields

    /// <summary>
    /// Update targets passed to Openness by UpdateProject and HarmonizeProject, rebuilt by
    /// GetAvailableIUpdateProjectScopesInProject before each of those calls.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<IUpdateProjectScope> _updateProjectScopes;

    /// <summary>
    /// Devices gathered by GetCompilerServices, replaced with a new list on each call.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<Device> _devices;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private DeviceItem _deviceItem;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    PlcSoftware _plc;


    /// <summary>
    /// Compiler services found by GetCompilerServices; the same list instance is returned to the
    /// caller and replaced on the next call.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<ICompilable> _plcCompilerServices;


    /// <summary>
    /// Accumulator shared by GetCompilerMessages and GetSubEntries; GetCompilerMessages creates it,
    /// so GetSubEntries and GetRootPathes need that call to have run first.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<string> _compilerResults;
    #endregion

    // ReSharper disable once InconsistentNaming
    private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(GlobalLibrary));
    #region Ctors and Dtor

    /// <summary>
    /// Both arguments are required and null throws ArgumentNullException; the base class receives
    /// the library and a logger for this type.
    /// </summary>
    internal GlobalLibrary(
      Siemens.Engineering.Library.GlobalLibrary globalLibrary,
      Siemens.Engineering.TiaPortal portal)
      : base(globalLibrary, log4net.LogManager.GetLogger(typeof(GlobalLibrary)))
    {
      this._globalLibrary = globalLibrary ?? throw new ArgumentNullException("globalLibrary");
      this._portal = portal ?? throw new ArgumentNullException("portal");

      // The cached lists start empty and are filled only by the scope and compiler helpers.
      _updateProjectScopes = null;
      _devices = null;
      _deviceItem = null;
      _plc = null;
      _plcCompilerServices = null;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Recursively collects types named typeName. In each folder the first direct type with that
    /// exact name is taken, and that folder's subfolders are then skipped. Matches from sibling
    /// folders all accumulate, and the result is empty when nothing matches.
    /// </summary>
    private List<Siemens.Engineering.Library.Types.LibraryType> TraverseUserFolders(LibraryTypeUserFolderComposition userFolderComposition,
      string typeName)
    {
      List<Siemens.Engineering.Library.Types.LibraryType> libraryTypes = new List<Siemens.Engineering.Library.Types.LibraryType>();
      List<LibraryTypeFolder> libraryTypeFolders = new List<LibraryTypeFolder>();
      // Copies the composition into a list so it can be enumerated as ordinary folders.
      libraryTypeFolders.AddRange(userFolderComposition);

      foreach (LibraryTypeFolder libraryTypeFolder in libraryTypeFolders)
      {
        Siemens.Engineering.Library.Types.LibraryType libraryType = null;
        List<Siemens.Engineering.Library.Types.LibraryType> types = new List<Siemens.Engineering.Library.Types.LibraryType>();
        LibraryTypeComposition libraryTypesComposition = libraryTypeFolder.Types;
        if (libraryTypesComposition.Count > 0)
        {
          types.AddRange(libraryTypesComposition);
            libraryType =
            types.Find(delegate (Siemens.Engineering.Library.Types.LibraryType libType)
          {
            return libType.Name == typeName;
          });

          if (libraryType != null)
          {
            libraryTypes.Add(libraryType);
          }
        }

        // Descends only when this folder had no direct match, so a hit ends the search in that
        // branch but not in its siblings.
        if (libraryType == null)
        {
          LibraryTypeUserFolderComposition typeFolders = libraryTypeFolder.Folders;

          if (typeFolders.Count > 0)
          {
            libraryTypes.AddRange(TraverseUserFolders(typeFolders, typeName));
          }
        }
      }

      return libraryTypes;
    }

    /// <summary>
    /// In .NET remoting a null lifetime service means no lease, so the remote object is not
    /// collected on lease expiry while clients hold a proxy.
    /// </summary>
    [SecurityCritical]
    public override Object InitializeLifetimeService()
    {
      _log.Info($"Initialize...");
      return null;
    }

    /// <summary>
    /// Reads the wrapped library's name. An Openness failure is logged and rethrown as
    /// OpennessAccessException with the trimmed message, and the getters below follow the same
    /// pattern.
    /// </summary>
    public string GetName()
    {
      _log.Info("");
      try
      {
        return this._globalLibrary.Name;
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    public string GetAuthor()
    {
      _log.Info("");
      try
      {
        return this._globalLibrary.Author;
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    public bool IsModified()
    {
      _log.Info("");
      try
      {
        return this._globalLibrary.IsModified;
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    public bool IsReadOnly()
    {
      _log.Info("");
      try
      {
        return this._globalLibrary.IsReadOnly;
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    /// Returns the library file location as reported by Openness.
    /// </summary>
    public FileInfo GetPath()
    {
      _log.Info("");
      try
      {
        return this._globalLibrary.Path;
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }
    
    /// <summary>
    /// Copies types from this global library into a target library. The target is the global
    /// library named libraryName when that is non-empty, otherwise the project library of the first
    /// project or local session. A null typeGuids selects every type. Argument checks run before
    /// the try block, so their exceptions reach the caller unwrapped.
    /// </summary>
    public void UpdateLibrary([Optional]List<string> typeGuids,[Optional] string libraryName, UpdateMode updateMode,
      DeleteMode deleteMode, ConflictMode conflictMode)
    {
      IEnumerable<ILibraryTypeOrFolderSelection>
        source = null;
      Siemens.Engineering.Library.ILibrary updateLibrary = null;
      
      // None is rejected explicitly with ArgumentOutOfRangeException, and numeric values outside
      // the enum get InvalidEnumArgumentException; the same two checks repeat for each mode.
      if (updateMode == UpdateMode.None)
      {
        throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
      }

      if (!Enum.IsDefined(typeof(UpdateMode), updateMode))
      {
        throw new InvalidEnumArgumentException(nameof(updateMode), (int)updateMode, typeof(UpdateMode));
      }

      if (deleteMode == DeleteMode.None)
      {
        throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
      }

      if (!Enum.IsDefined(typeof(DeleteMode), deleteMode))
      {
        throw new InvalidEnumArgumentException(nameof(deleteMode), (int)deleteMode, typeof(DeleteMode));
      }

      if (conflictMode == ConflictMode.None)
      {
        throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
      }

      if (!Enum.IsDefined(typeof(ConflictMode), conflictMode))
      {
        throw new InvalidEnumArgumentException(nameof(conflictMode), (int)conflictMode, typeof(ConflictMode));
      }

      try
      {
        ForceUpdateMode forceUpdateMode;
        // Maps the contract mode to Openness, for example UpdateIfNotUsed becomes
        // UpdateOnlyWhenSafe; the default branch cannot be reached after the checks above.
        switch (updateMode)
        {
          case UpdateMode.AlwaysUpdate:
            forceUpdateMode = ForceUpdateMode.NoMessage;
            break;
          case UpdateMode.UpdatePossible:
            forceUpdateMode = ForceUpdateMode.NoUpdateWhenTypeCollision;
            break;
          case UpdateMode.UpdateIfNotUsed:
            forceUpdateMode = ForceUpdateMode.UpdateOnlyWhenSafe;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
        }

        DeleteUnusedVersionsMode itemDeletionMode;
        switch (deleteMode)
        {
          case DeleteMode.DeleteUnusedOnly:
            itemDeletionMode = DeleteUnusedVersionsMode.DeleteUnusedTypeVersions;
            break;
          case DeleteMode.DeleteAllPossibleVersions:
            itemDeletionMode = DeleteUnusedVersionsMode.DeleteNoTypeVersion;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
        }
        
        // KeepExisting maps to ExitOnError, PreferLibrary to PreferSources and PreferProject to
        // PreferTargets.
        StructureConflictResolutionMode conflictResolutionMode;
        switch (conflictMode)
        {
          case ConflictMode.PreferLibrary:
            conflictResolutionMode = StructureConflictResolutionMode.PreferSources;
            break;
          case ConflictMode.PreferProject:
            conflictResolutionMode = StructureConflictResolutionMode.PreferTargets;
            break;
          case ConflictMode.KeepExisting:
            conflictResolutionMode = StructureConflictResolutionMode.ExitOnError;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
        }

        if(!String.IsNullOrEmpty(libraryName))
        {
          // Single throws InvalidOperationException when no library info, or more than one, has
          // this exact name; that exception is not caught below and reaches the caller as is.
          var librInfo = _portal.GlobalLibraries.GetGlobalLibraryInfos().Single(info => info.Name == libraryName);
          updateLibrary = _portal.GlobalLibraries.Open(librInfo);
        }
        else
        {
          // Null when neither a project nor a local session is open; source then stays null and
          // nothing is updated.
          updateLibrary = GetProjectOrLocalSession(_portal).ProjectLibrary;
        }

        if(updateLibrary != null)
        {
          if(typeGuids != null)
          {
            // Type GUIDs are compared as Guid.ToString() strings, which are lowercase and
            // hyphenated, so each entry must match that form exactly; unknown entries are dropped
            // without error.
            var Types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
            source = GetTypesByGuid(typeGuids, Types).ToList();
          }
          else
          {
            
            source = EnumerateTypesInCurrentGlobalLibrary().ToList();
          }
        }

         // Source is null only when no target library was found.
         if(source != null)
        {
          _globalLibrary.UpdateLibrary(source, updateLibrary, forceUpdateMode, itemDeletionMode, conflictResolutionMode);  
        }
        else
        {
          Console.WriteLine("Source is null");
        }
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        // Openness failures are rethrown as OpennessAccessException without being logged.
        throw new OpennessAccessException(ex.Message?.Trim());
      }
    }

    /// <summary>
    /// Pushes types from this global library into every PlcSoftware of the current project.
    /// Validation and enum mapping match UpdateLibrary, and a null typeGuids again selects all
    /// types.
    /// </summary>
    public void UpdateProject(UpdateMode updateMode, DeleteMode deleteMode, ConflictMode conflictMode,[Optional] List<string> typeGuids)
    {
      if (updateMode == UpdateMode.None)
      {
        throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
      }

      if (!Enum.IsDefined(typeof (UpdateMode), updateMode))
      {
        throw new InvalidEnumArgumentException(nameof(updateMode), (int) updateMode, typeof (UpdateMode));
      }

      if (deleteMode == DeleteMode.None)
      {
        throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
      }

      if (!Enum.IsDefined(typeof (DeleteMode), deleteMode))
      {
        throw new InvalidEnumArgumentException(nameof(deleteMode), (int) deleteMode, typeof (DeleteMode));
      }

      if (conflictMode == ConflictMode.None)
      {
        throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
      }

      if (!Enum.IsDefined(typeof (ConflictMode), conflictMode))
      {
        throw new InvalidEnumArgumentException(nameof(conflictMode), (int) conflictMode, typeof (ConflictMode));
      }

      try
      {
        ForceUpdateMode forceUpdateMode;
        switch (updateMode)
        {
          case UpdateMode.AlwaysUpdate:
            forceUpdateMode = ForceUpdateMode.NoMessage;
            break;
          case UpdateMode.UpdatePossible:
            forceUpdateMode = ForceUpdateMode.NoUpdateWhenTypeCollision;
            break;
          case UpdateMode.UpdateIfNotUsed:
            forceUpdateMode = ForceUpdateMode.UpdateOnlyWhenSafe;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(updateMode), updateMode, null);
        }

        DeleteUnusedVersionsMode itemDeletionMode;
        switch (deleteMode)
        {
          case DeleteMode.DeleteUnusedOnly:
            itemDeletionMode = DeleteUnusedVersionsMode.DeleteUnusedTypeVersions;
            break;
          case DeleteMode.DeleteAllPossibleVersions:
            itemDeletionMode = DeleteUnusedVersionsMode.DeleteNoTypeVersion;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
        }

        StructureConflictResolutionMode conflictResolutionMode;
        switch (conflictMode)
        {
          case ConflictMode.PreferLibrary:
            conflictResolutionMode = StructureConflictResolutionMode.PreferSources;
            break;
          case ConflictMode.PreferProject:
            conflictResolutionMode = StructureConflictResolutionMode.PreferTargets;
            break;
          case ConflictMode.KeepExisting:
            conflictResolutionMode = StructureConflictResolutionMode.ExitOnError;
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(conflictMode), conflictMode, null);
        }

        // Must run before the Openness call because it refreshes _updateProjectScopes, the targets
        // passed below; with no open project the list is empty.
        GetAvailableIUpdateProjectScopesInProject();
        List<Siemens.Engineering.Library.Types.ILibraryTypeOrFolderSelection> types;
        if (typeGuids != null)
        {
          var Types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
          types = GetTypesByGuid(typeGuids, Types).ToList();
        }
        else
        {
          types = EnumerateTypesInCurrentGlobalLibrary().ToList();
        }
        // Types come in library enumeration order: root types first, then the folders depth first.
        _globalLibrary.UpdateProject(types, _updateProjectScopes, forceUpdateMode, itemDeletionMode, conflictResolutionMode);
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        throw new OpennessAccessException(ex.Message?.Trim());
      }
    }

    /// <summary>
    /// HarmonizeProject is not validated like the update methods: any value other than the two
    /// mapped cases, including undefined numbers, falls back to ActivateNewTypes.
    /// </summary>
    public void HarmonizeProject(HarmonizeOptions harmonizeOptions, List<string> typeGuids = null)
    {
      try
      {
        Siemens.Engineering.Library.Types.HarmonizeProjectOptions harmonizeProjectOptions;
        switch (harmonizeOptions)
        {
          case HarmonizeOptions.UpdateOutdatedTypes:
            harmonizeProjectOptions = Siemens.Engineering.Library.Types.HarmonizeProjectOptions.UpdateOutdatedTypes;
            break;
          case HarmonizeOptions.PassivateOutdatedTypes:
            harmonizeProjectOptions = Siemens.Engineering.Library.Types.HarmonizeProjectOptions.PassivateOutdatedTypes;
            break;
          default:
            harmonizeProjectOptions = Siemens.Engineering.Library.Types.HarmonizeProjectOptions.ActivateNewTypes;
            break;
        }

        // The initial empty list is always replaced by one of the two branches below.
        List<ILibraryTypeOrFolderSelection> libraryTypesOrFolders = new List<ILibraryTypeOrFolderSelection>();
        if (typeGuids != null)
        {
          var Types = EnumerateTypesInCurrentGlobalLibrary().Cast<Siemens.Engineering.Library.Types.LibraryType>().ToList();
          libraryTypesOrFolders = GetTypesByGuid(typeGuids, Types).ToList();
        }
        else
        {
          libraryTypesOrFolders = EnumerateTypesInCurrentGlobalLibrary().ToList();
        }

        // Refreshes the PLC scopes so harmonization targets the software in the currently open
        // project.
        GetAvailableIUpdateProjectScopesInProject();

        _globalLibrary.HarmonizeProject(libraryTypesOrFolders, _updateProjectScopes, harmonizeProjectOptions);
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    /// Keeps, in library order, each type whose Guid.ToString() appears in guids. For example,
    /// three requested GUIDs of which only one exists yield one type. Duplicate GUIDs add nothing
    /// extra because the filter walks the types, not the GUIDs.
    /// </summary>
    private IEnumerable<ILibraryTypeOrFolderSelection> GetTypesByGuid(List<string> guids, List<Siemens.Engineering.Library.Types.LibraryType> types)
    {
      List<ILibraryTypeOrFolderSelection> collection = new List<ILibraryTypeOrFolderSelection>();
      collection.AddRange(types.Where(x => guids.Contains(x.Guid.ToString())));
      return collection; 
  }

    /// <summary>
    /// Lists only types, never folders: the root folder's direct types first, then the types of
    /// each user folder, depth first in pre-order.
    /// </summary>
    private IEnumerable<ILibraryTypeOrFolderSelection> EnumerateTypesInCurrentGlobalLibrary()
    {
      List<ILibraryTypeOrFolderSelection> globalLibraryTypes = new List<ILibraryTypeOrFolderSelection>();
      globalLibraryTypes.AddRange(_globalLibrary.TypeFolder.Types);
      globalLibraryTypes.AddRange(
          EnumerateTypesInProjectLibraryFolderComposition(_globalLibrary.TypeFolder.Folders));
      return globalLibraryTypes;
    }

    /// <summary>
    /// For each folder, adds its own types before recursing into its subfolders, so a parent's
    /// types always come before those of its descendants.
    /// </summary>
    private List<ILibraryTypeOrFolderSelection> EnumerateTypesInProjectLibraryFolderComposition(
      LibraryTypeUserFolderComposition typeFolders)
    {
      List<ILibraryTypeOrFolderSelection> globalLibraryTypes = new List<ILibraryTypeOrFolderSelection>();
      foreach (LibraryTypeUserFolder userFolder in typeFolders)
      {
        globalLibraryTypes.AddRange(userFolder.Types);
        globalLibraryTypes.AddRange(EnumerateTypesInProjectLibraryFolderComposition(userFolder.Folders));
      }

      return globalLibraryTypes;
    }

    /// <summary>
    /// An open project that is not a Project, or no project at all, makes the cast yield null and
    /// leaves an empty scope list.
    /// </summary>
    private void GetAvailableIUpdateProjectScopesInProject()
    {
      var holder = GetProjectOrLocalSession(this._portal);

      _updateProjectScopes = ((IEnumerable<Siemens.Engineering.SW.PlcSoftware>) EnumeratePlcSoftware(holder as Siemens.Engineering.Project)).Cast<IUpdateProjectScope>().ToList();
    }

    /// <summary>
    /// Prefers the first open project and otherwise the project of the first local session. For
    /// example, with no projects and one local session, that session's project is returned. Null is
    /// returned when neither exists.
    /// </summary>
    private ProjectBase GetProjectOrLocalSession(Siemens.Engineering.TiaPortal portal)
    {
      ProjectBase project;
      if (portal.Projects.Count > 0)
      {
        project = portal.Projects.FirstOrDefault();
      }
      else if (portal.LocalSessions.Count > 0)
      {
        LocalSession firstOrDefault = portal.LocalSessions.FirstOrDefault();
        project = firstOrDefault?.Project;
      }
      else
      {
        project = null;
      }

      return project;
    }

    /// <summary>
    /// Lazy iterator: the PLC software of ungrouped devices comes first, then the software inside
    /// device groups. A null project yields nothing.
    /// </summary>
    private static IEnumerable<PlcSoftware> EnumeratePlcSoftware(Siemens.Engineering.Project project)
    {
      if (project == null)
        yield break;
      foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(project.Devices))
        yield return plcSoftware;
      foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(project.DeviceGroups))
        yield return plcSoftware;
    }

    /// <summary>
    /// Within each group, the group's own devices are yielded before its nested groups, recursing
    /// to any depth.
    /// </summary>
    private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInGroups(DeviceUserGroupComposition groups)
    {
      foreach (DeviceUserGroup group in groups)
      {
        foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDevices(group.Devices))
          yield return plcSoftware;
        foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInGroups(group.Groups))
          yield return plcSoftware;
      }
    }

    /// <summary>
    /// Starts the device item search at each top-level item of every device.
    /// </summary>
    private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDevices(
      DeviceComposition devices)
    {
      foreach (Device device in devices)
      {
        foreach (DeviceItem deviceItem in device.DeviceItems)
        {
          foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDeviceItems(deviceItem))
            yield return plcSoftware;
        }
      }
    }

    /// <summary>
    /// Yields this item's PlcSoftware when its SoftwareContainer holds one, then recurses into the
    /// child items, so software under nested items is also found.
    /// </summary>
    private static IEnumerable<PlcSoftware> EnumeratePlcSoftwareInDeviceItems(
      DeviceItem deviceItem)
    {
      SoftwareContainer service = deviceItem.GetService<SoftwareContainer>();
      if (service != null && service.Software is PlcSoftware software)
        yield return software;
      foreach (DeviceItem deviceItem1 in deviceItem.DeviceItems)
      {
        foreach (PlcSoftware plcSoftware in EnumeratePlcSoftwareInDeviceItems(deviceItem1))
          yield return plcSoftware;
      }
    }
    #region ICompiler Services

    /// <summary>
    /// Reads LocalSessions[0], so at least one local session must be open. Devices from the top
    /// level and from all nested groups are gathered, and each Device, not its items, is asked for
    /// ICompilable. Devices without one are skipped.
    /// </summary>
    internal List<ICompilable> GetCompilerServices()
    {
      _devices = new List<Device>();

      _devices.AddRange(_portal.LocalSessions[0].Project.Devices);
      _plcCompilerServices = new List<ICompilable>();

      // Explicit stack instead of recursion; devices are collected in pop order, so group order is
      // not preserved in the device list.
      Stack<DeviceUserGroup> groupStack = new Stack<DeviceUserGroup>();

      foreach (var groups in _portal.LocalSessions[0].Project.DeviceGroups)
      {
        groupStack.Push(groups);
      }

      while (groupStack.Any())
      {
        var group = groupStack.Pop();
        foreach (var groups in group.Groups)
        {
          groupStack.Push(groups);
        }

        _devices.AddRange(group.Devices);
      }

      foreach (var device in _devices)
      {
        var compilerService = device.GetService<ICompilable>();
        if (compilerService != null)
        {
          _plcCompilerServices.Add(compilerService);
        }
      }

      return _plcCompilerServices;
    }

    /// <summary>
    /// Flattens the whole compiler result into strings for the given log level, which is matched
    /// case-sensitively in GetSubEntries. currentPath carries over between top-level messages: if
    /// message A has path "PLC_1" and the next message B has a blank path, B's entries are also
    /// prefixed "PLC_1 &gt; ".
    /// </summary>
    internal List<string> GetCompilerMessages(CompilerResult compilerResult, string logLevel)
    {
      _compilerResults = new List<string>();
      var currentPath = string.Empty;
      
      try
      {
        foreach (var compilerResultMessage in compilerResult.Messages)
        {
        
          // Blank or all-space paths do not overwrite the prefix taken from an earlier message.
          if (compilerResultMessage.Path != null && !string.IsNullOrEmpty(compilerResultMessage.Path.Trim(' ')))
          {
            currentPath = compilerResultMessage.Path + " > ";
          }

          GetRootPathes(compilerResultMessage, currentPath, logLevel);
        }

      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        throw new OpennessAccessException(ex.Message?.Trim());
      }
      return _compilerResults;
    }

    /// <summary>
    /// Normalizes a null prefix to empty so the string concatenation in GetSubEntries always starts
    /// from a string.
    /// </summary>
    internal void GetRootPathes(CompilerResultMessage compilerResultMessage, string rootPath, string logLevel)
    {
      GetSubEntries(compilerResultMessage, rootPath ?? "", logLevel);
      
    }

    /// <summary>
    /// A message with a non-blank description is treated as a leaf; its children are not visited.
    /// Otherwise the method recurses into the children with the path extended by each child's own
    /// path segment.
    /// </summary>
    internal void GetSubEntries(CompilerResultMessage compilerResultMessage, string messagePath, string logLevel)
    {
      string currentPath = messagePath;
      if (!string.IsNullOrEmpty(compilerResultMessage.Description.Trim(' ')))
      {
       
        // Each level keeps messages of exactly that state plus any description containing
        // "Compiling finished". For example, with "Warning", a warning under prefix "PLC_1 > "
        // with description "X" becomes "Warning: PLC_1 > X". "All" keeps every leaf, and an
        // unknown level keeps only the summary lines.
        switch (logLevel)
        {
          case "Error":
            if (compilerResultMessage.State == CompilerResultState.Error || compilerResultMessage.Description.Contains("Compiling finished"))
            {
              var compilerResultState = compilerResultMessage.State;
              currentPath = compilerResultState + ": " + currentPath + compilerResultMessage.Description;
              _compilerResults.Add(currentPath);
            }
            break;
          case "Warning":
            if (compilerResultMessage.State == CompilerResultState.Warning || compilerResultMessage.Description.Contains("Compiling finished"))
            {
              var compilerResultState = compilerResultMessage.State;
              currentPath = compilerResultState + ": " + currentPath + compilerResultMessage.Description;
              _compilerResults.Add(currentPath);
            }
            break;
          case "Information":
            if (compilerResultMessage.State == CompilerResultState.Information || compilerResultMessage.Description.Contains("Compiling finished"))
            {
              var compilerResultState = compilerResultMessage.State;
              currentPath = compilerResultState + ": " + currentPath + compilerResultMessage.Description;
              _compilerResults.Add(currentPath);
            }
            break;
          case "Success":
            if (compilerResultMessage.State == CompilerResultState.Success || compilerResultMessage.Description.Contains("Compiling finished"))
            {
              var compilerResultState = compilerResultMessage.State;
              currentPath = compilerResultState + ": " + currentPath + compilerResultMessage.Description;
              _compilerResults.Add(currentPath);
            }
            break;
          case "All":
            {
              var compilerResultState = compilerResultMessage.State;
              currentPath = compilerResultState + ": " + currentPath + compilerResultMessage.Description;
              _compilerResults.Add(currentPath);
            }
            break;
          default:
            if (compilerResultMessage.Description.Contains("Compiling finished"))
            {
              var compilerResultState = compilerResultMessage.State;
              currentPath = compilerResultState + ": " + currentPath + compilerResultMessage.Description;
              _compilerResults.Add(currentPath);
            }
            break;
        }
      }
      else
      {
        // With several children, each child gets its own extended prefix, so one sibling's path
        // segment never leaks into another's.
        if (compilerResultMessage.Messages.Count > 1)
        {
          foreach (var message in compilerResultMessage.Messages)
          {
            if (message.Path != null && !string.IsNullOrEmpty(message.Path.Trim(' ')))
            {
              GetRootPathes(message,currentPath + message.Path + " > ", logLevel);
            }
            else
            {
              GetRootPathes(message, currentPath, logLevel);
            }

          }
        }

        // With exactly one child, the prefix is extended in place and GetSubEntries is called
        // directly; the resulting path matches the multi-child case. A message with no description
        // and no children records nothing.
        if (compilerResultMessage.Messages.Count == 1)
        {
          foreach (var message in compilerResultMessage.Messages)
          {
            if (message.Path != null && !string.IsNullOrEmpty(message.Path.Trim(' ')))
            {
              currentPath = currentPath + message.Path + " > ";
            }

            GetSubEntries(message, currentPath, logLevel);
          }
        }
      }


    }

    #endregion
    #endregion

    /// <summary>
    ///     Saves all changes of the global library. Global Library must not be in readonly mode.
    /// </summary>
    public void Save()
    {
      // Save is called through UserGlobalLibrary, the Openness type that exposes it; Openness
      // failures are logged and wrapped.
      try
      {
        (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary).Save();
        _log.Info("Library saved!");
      }

      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        _log.Error(ex.Message?.Trim() ?? "");
        throw new OpennessAccessException(ex.Message?.Trim());
      }
    }

    /// <summary>
    ///     Archive to the target directory
    /// </summary>
    /// <param name="targetDirectoryPath">Path to the directory where the global library archive is to be saved</param>
    /// <param name="archiveName">Name of the resulting project archive (without file extension)</param>
    /// <param name="deleteExistingArchive">If an archive with the same name exists it will be deleted</param>
    public void Archive(string targetDirectoryPath, string archiveName, bool deleteExistingArchive)
    {
      // Checks run in this order: blank directory, name length, combined path length, directory
      // existence, directory-name clash, existing archive file. A whitespace-only directory is
      // reported with ArgumentNullException.
      if (string.IsNullOrWhiteSpace(targetDirectoryPath))
      {
        throw new ArgumentNullException(nameof(targetDirectoryPath));
      }

      if (archiveName.Length > MaxTiaPortalArchiveNameLength)
      {
        throw new ArgumentOutOfRangeException(nameof(archiveName), "The archive name is too long");
      }

      DirectoryInfo targetDirectoryInfo = new DirectoryInfo(targetDirectoryPath);

      // For example, directory "C:\Archives" and name "Lib" give "C:\Archives\Lib", 15 characters,
      // well under the limit.
      if (Path.Combine(targetDirectoryInfo.FullName, archiveName).Length > MaxTiaPortalArchivePathLength)
      {
        throw new ArgumentOutOfRangeException(nameof(targetDirectoryPath), "The archive path is too long.");
      }

      if (!targetDirectoryInfo.Exists)
      {
        throw new DirectoryNotFoundException("The directory " + targetDirectoryPath + " does not exist.");
      }

      // A directory with the archive name already exists in the target, so the archive is refused.
      if (Directory.Exists(Path.Combine(targetDirectoryInfo.FullName, archiveName)))
      {
        throw new InvalidOperationException("The archive " + archiveName +
                                            " cannot be stored next to a directory with the same name.");
      }

      // The archive extension is "z" plus the library file's extension without its dot; a library
      // file ending in ".abc" yields "Name.zabc".
      var targetFileName = archiveName + ".z" + _globalLibrary.Path.Extension.Substring(1);
      var targetFilePath = Path.Combine(targetDirectoryInfo.FullName, targetFileName);
      // An existing archive file is deleted only when the caller allows it; otherwise the error is
      // logged and InvalidOperationException is thrown before Openness is called.
      if (File.Exists(targetFilePath))
      {
        if (deleteExistingArchive)
        {
          _log.Info("Delete existing archive file: " + targetFilePath);
          File.Delete(targetFilePath);
        }
        else
        {
          _log.Error("The archive " + targetFilePath + " already exists.");
          throw new InvalidOperationException("The archive " + targetFilePath + " already exists.");
        }
      }

      // Archives in DiscardRestorableDataAndCompressed mode into the checked directory; Openness
      // failures are logged and wrapped.
      try
      {
        (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary).Archive(targetDirectoryInfo, targetFileName, LibraryArchivationMode.DiscardRestorableDataAndCompressed);
        _log.Info("Successfully archived project " + targetFileName);
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        _log.Error(ex.Message?.Trim() ?? "");
        throw new OpennessAccessException(ex.Message?.Trim());
      }
    }

    /// <summary>
    ///     Remove all unused types and folders from the global library excluding all types referenced in the given folder path.
    ///     If no path is given the whole library will be processed
    /// </summary>
    /// <param name="folderPath">The library type folder structure of types that are not supposed to be deleted </param>
    public void CleanUp(string folderPath)
    {
      _log.Info("");
      try
      {
        // Only user global libraries are processed; any other library only logs an info message
        // and returns.
        if (_globalLibrary is Engineering.Library.UserGlobalLibrary)
        {
          var typesToBeReferenced = new List<ILibraryTypeOrFolderSelection>();

          if (!string.IsNullOrEmpty(folderPath))
          {
            // The path is turned into a folder list by BasicHelper and resolved below the root
            // type folder; a null result means the folder was not found.
            var libraryTypeUserFolder = ImportHelper.GetLibraryTypeFolderStructure(_globalLibrary.TypeFolder,
              BasicHelper.GetFolderStructure(folderPath).ToList());
            if (libraryTypeUserFolder != null)
            {
              // The chosen folder's direct subfolders and types form the selection passed to
              // CleanUpLibrary.
              typesToBeReferenced.AddRange(libraryTypeUserFolder.Folders);
              typesToBeReferenced.AddRange(libraryTypeUserFolder.Types);
            }
            else
            {
              _log.Error("Folder: " + folderPath + " not found in global library");
              // An unknown folder path ends the method after logging, with no cleanup and no
              // exception.
              return;
            }
          }
          else
          {
            // With no path, the root's subfolders and direct types are passed as the selection.
            typesToBeReferenced.AddRange(_globalLibrary.TypeFolder.Folders);
            typesToBeReferenced.AddRange(_globalLibrary.TypeFolder.Types);
          }

          (_globalLibrary as Siemens.Engineering.Library.UserGlobalLibrary)?.CleanUpLibrary(typesToBeReferenced);
        }
        else
        {
          _log.Info("Only user global libraries can be cleaned");
        }
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    ///     Create the folder structure if it doesn't exist already. If a folder or subfolder of the given path already exists, it won't be overridden or recreated
    /// </summary>
    /// <param name="folderPath">The library type folder structure</param>
    public void CreateFolder(string folderPath)
    {
      _log.Info("");
      try
      {
        // Creation is attempted only on user global libraries, and an empty path only logs an
        // error; folders that already exist along the path are reused by the helper.
        if (_globalLibrary is Engineering.Library.UserGlobalLibrary)
        {
          if (!string.IsNullOrEmpty(folderPath))
          {
            var createdFolder = ImportHelper.CreateOrGetLibraryTypeFolderStructure(_globalLibrary.TypeFolder,
              BasicHelper.GetFolderStructure(folderPath).ToList());
            if (createdFolder != null)
            {
              _log.Info("Library type folder created or already existed at the specified path.");
            }
          }
          else
          {
            _log.Error("Given folder path is empty");
          }
        }
        else
        {
          _log.Warn("Only user global libraries can be cleaned");
        }
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    ///     Deletes the folder, its subfolder and all types in it
    /// </summary>
    /// <param name="folderPath">The library type folder structure</param>
    public void DeleteFolder(string folderPath)
    {
      try
      {
        // No library-kind check here. An empty or unknown path is only logged and never throws, so
        // callers cannot tell from the result whether anything was deleted.
        if (!string.IsNullOrEmpty(folderPath))
        {
          LibraryTypeUserFolder folder = ImportHelper.GetLibraryTypeFolderStructure(_globalLibrary.TypeFolder,
            BasicHelper.GetFolderStructure(folderPath).ToList());
          if (folder != null)
          {
            folder.Delete();
            _log.Info("Successfully deleted folder");
          }
          else
          {
            _log.Error("Folder: " + folderPath + " not found in global library");
          }
        }
        else
        {
          _log.Error("Given folder path is empty");
        }
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    /// Retrieves all types in the global library. Exception if it doesn't exist 
    /// </summary>
    /// <returns>List with all types, empty list if it contains none</returns>
    public IReadOnlyList<ILibraryType> GetTypes()
    {
      // Each Openness type is wrapped in this namespace's LibraryType adapter, in the order given
      // by GetLibraryTypesComposition. The returned list is read-only and empty for a library
      // without types.
      try
      {
        var libraryTypes = new List<LibraryType>();

        foreach (var libraryTypesComposition in GetLibraryTypesComposition())
        {
          foreach (var libraryType in libraryTypesComposition)
            libraryTypes.Add(new LibraryType(libraryType));
        }
        
        return libraryTypes.AsReadOnly();
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    /// Finds a type in the global library.
    /// </summary>
    /// <param name="name">Name of the type</param>
    /// <returns>null if library type was not found</returns>
    public ILibraryType FindLibraryType(string name)
    {
      // Uses each composition's own Find by name and stops at the first hit, so with duplicate
      // names across folders the root wins, then the folders in stack order. When there is no
      // match, a warning is logged and null is returned.
      LibraryType libType = null;
      try
      {
        foreach (var libraryTypesComposition in GetLibraryTypesComposition())
        {
          var libraryType = libraryTypesComposition.Find(name);
          if (libraryType != null)
          {
            libType = new LibraryType(libraryType);
            break;
          }
        }

        if (libType == null)
        {
          _log.Warn("Library type: " + name + " could not be found");
        }

        return libType;
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    public void CloseGlobalLibrary()
    {
      // Close is called through UserGlobalLibrary, the Openness type that exposes it; failures are
      // logged and wrapped.
      try
      {
        (_globalLibrary as UserGlobalLibrary).Close();
      }
      catch (Exception ex) when (ex is EngineeringException || ex is NonRecoverableException)
      {
        var openness = new OpennessAccessException(ex.Message?.Trim());
        _log.Error("", openness);
        throw openness;
      }
    }

    /// <summary>
    /// Lists the type compositions of the root folder and of every user folder, using an explicit
    /// stack; 16 is only an initial capacity. With root subfolders A then B, B is popped first, so
    /// the order is root, B, B's descendants, then A.
    /// </summary>
    private List<LibraryTypeComposition> GetLibraryTypesComposition()
    {
      var libraryTypesCompositionList = new List<LibraryTypeComposition>();
      var folders = new Stack<LibraryTypeFolder>(16);

      libraryTypesCompositionList.Add(_globalLibrary.TypeFolder.Types);

      foreach (var userFolder in ((LibraryTypeFolder)_globalLibrary.TypeFolder).Folders)
      {
        folders.Push((LibraryTypeFolder)userFolder);
      }

      while (folders.Count > 0)
      {
        var folder = folders.Pop();
        libraryTypesCompositionList.Add(folder.Types);

        foreach (var userFolder in ((LibraryTypeFolder)folder).Folders)
        {
          folders.Push(userFolder);
        }
      }

      return libraryTypesCompositionList;
    }
  }
}
