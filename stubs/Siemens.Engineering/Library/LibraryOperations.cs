// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the library operations shared by the project library and the global libraries:
// selections, copying types between libraries, instances, update, harmonize and clean up.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Library.Types;

namespace Siemens.Engineering.Library
{
    internal static class LibraryOperations
    {
        /// <summary>The types of a selection: selected types, and every type in (the subfolders of) selected folders.</summary>
        internal static IEnumerable<LibraryType> SelectedTypes(IEnumerable<ILibraryTypeOrFolderSelection> selection)
        {
            return (selection ?? Enumerable.Empty<ILibraryTypeOrFolderSelection>())
                .SelectMany(item => item is LibraryTypeFolder folder ? AllTypes(folder) : new[] { item as LibraryType })
                .Where(type => type != null)
                .Distinct()
                .ToList();
        }

        internal static IEnumerable<LibraryType> AllTypes(LibraryTypeFolder folder)
        {
            return folder.Types.Concat(folder.Folders.SelectMany(AllTypes));
        }

        /// <summary>The version of the given Guid in the library, or null.</summary>
        internal static LibraryTypeVersion FindVersion(ProjectLibrary library, Guid guid)
        {
            return library == null ? null : AllTypes(library.TypeFolder).SelectMany(type => type.Versions).FirstOrDefault(version => version.Guid == guid);
        }

        /// <summary>The objects below the given one (it included) that are instances of a type version; library contents are skipped.</summary>
        internal static IEnumerable<EngineeringObject> InstancesIn(EngineeringObject root)
        {
            if (root is ProjectLibrary || root is GlobalLibrary)
            {
                yield break;
            }
            if (root.Attributes.ContainsKey(LibraryTypeVersion.InstanceAttribute))
            {
                yield return root;
            }
            foreach (var child in root.Children.Values.Concat(root.Compositions.Values.SelectMany(composition => composition.Items)).ToList())
            {
                foreach (var instance in InstancesIn(child))
                {
                    yield return instance;
                }
            }
        }

        /// <summary>The project the scopes belong to, or else the primary project of the library's portal.</summary>
        internal static ProjectBase ProjectOf(IEnumerable<IUpdateProjectScope> scopes, EngineeringObject library)
        {
            var project = (scopes ?? Enumerable.Empty<IUpdateProjectScope>()).OfType<EngineeringObject>()
                .Select(scope => scope.Ancestor<ProjectBase>())
                .FirstOrDefault(item => item != null)
                ?? library.Ancestor<TiaPortal>()?.PrimaryProject;
            return project ?? throw new EngineeringException("No project is open.");
        }

        /// <summary>
        /// Copies the selected types into the target library: types are matched by Guid (the released versions
        /// missing in the target are added, the default version is taken over); a new type is placed in the
        /// same folder path, created as needed. A different type of the same name there is a conflict:
        /// Generate/CreateNew give the new type a free name, Merge/OverrideExisting replace the old type,
        /// No/FailOnConflicts refuse. CopyOnly only adds new types, UpdateOnly only updates existing ones.
        /// </summary>
        internal static void UpdateLibrary(IEnumerable<ILibraryTypeOrFolderSelection> selection, ILibrary targetLibrary, ForceUpdateMode forceUpdateMode, DeleteUnusedVersionsMode deleteUnusedVersionsMode, StructureConflictResolutionMode structureConflictResolutionMode)
        {
            LibraryTypeFolder root;
            switch (targetLibrary)
            {
                case ProjectLibrary projectLibrary:
                    root = projectLibrary.TypeFolder;
                    break;
                case GlobalLibrary globalLibrary when !globalLibrary.IsReadOnly:
                    root = globalLibrary.TypeFolder;
                    break;
                case GlobalLibrary globalLibrary:
                    throw new EngineeringException($"The global library '{globalLibrary.Name}' is read-only.");
                default:
                    throw new EngineeringException("The target library must be given.");
            }
            var types = CopyTypes(SelectedTypes(selection), root, forceUpdateMode, structureConflictResolutionMode);
            DeleteUnusedVersions(types, root.Ancestor<ProjectBase>());
        }

        /// <summary>Copies the types into the library of the root folder (see UpdateLibrary) and returns the types there.</summary>
        internal static List<LibraryType> CopyTypes(IEnumerable<LibraryType> types, LibraryTypeFolder root, ForceUpdateMode forceUpdateMode, StructureConflictResolutionMode conflictMode)
        {
            var result = new List<LibraryType>();
            foreach (var source in types.ToList())
            {
                var target = AllTypes(root).FirstOrDefault(type => type.Guid == source.Guid);
                if (target == source)
                {
                    result.Add(target);
                    continue;
                }
                var released = source.Versions.Where(version => version.State == LibraryTypeVersionState.Committed).ToList();
                if (target != null)
                {
                    if (forceUpdateMode != ForceUpdateMode.CopyOnly)
                    {
                        foreach (var version in released.Where(version => target.Versions.All(item => item.Guid != version.Guid)))
                        {
                            target.Versions.Add(ModelFile.Copy(version, target));
                        }
                        var sourceDefault = source.DefaultVersion;
                        if (sourceDefault != null)
                        {
                            foreach (var version in target.Versions)
                            {
                                version.Attributes["IsDefault"] = version.Guid == sourceDefault.Guid;
                            }
                        }
                    }
                    result.Add(target);
                    continue;
                }
                if (forceUpdateMode == ForceUpdateMode.UpdateOnly || released.Count == 0)
                {
                    continue;
                }
                var folder = root;
                foreach (var name in FolderPath(source))
                {
                    folder = folder.Folders.Find(name) ?? folder.Folders.Create(name);
                }
                var copy = ModelFile.Copy(source, folder);
                foreach (var version in copy.Versions.Where(version => version.State != LibraryTypeVersionState.Committed).ToList())
                {
                    copy.Versions.RemoveItem(version);
                }
                var existing = folder.Types.Find(source.Name);
                if (existing != null)
                {
                    switch (conflictMode)
                    {
                        case StructureConflictResolutionMode.Generate:
                        case StructureConflictResolutionMode.CreateNew:
                            var index = 1;
                            while (folder.Types.Find(source.Name + "_" + index) != null)
                            {
                                index++;
                            }
                            copy.NameValue = source.Name + "_" + index;
                            break;
                        case StructureConflictResolutionMode.Merge:
                        case StructureConflictResolutionMode.OverrideExisting:
                            break;
                        default:
                            throw new EngineeringException($"The folder of the target library already holds another type named '{source.Name}'.");
                    }
                }
                result.Add(folder.Types.Add(copy));
            }
            return result;
        }

        /// <summary>The names of the user folders from the library root down to the type.</summary>
        internal static List<string> FolderPath(LibraryType type)
        {
            var names = new List<string>();
            for (var folder = type.Parent as LibraryTypeUserFolder; folder != null; folder = folder.Parent as LibraryTypeUserFolder)
            {
                names.Insert(0, folder.Name);
            }
            return names;
        }

        /// <summary>Removes the released versions of the types that are not default and have no instance in the project.</summary>
        internal static void DeleteUnusedVersions(IEnumerable<LibraryType> types, ProjectBase project)
        {
            var used = project == null ? new HashSet<Guid>() : new HashSet<Guid>(InstancesIn(project).Select(instance => instance.Get<Guid>(LibraryTypeVersion.InstanceAttribute)));
            foreach (var type in types)
            {
                var keep = type.DefaultVersion;
                foreach (var version in type.Versions.Where(version => version.State == LibraryTypeVersionState.Committed && version != keep && !used.Contains(version.Guid)).ToList())
                {
                    type.Versions.RemoveItem(version);
                    type.Modified();
                }
            }
        }

        /// <summary>Replaces each instance (in the scopes) of the types, matched by type Guid, by the type's default version.</summary>
        internal static void UpdateInstances(IEnumerable<LibraryType> types, IEnumerable<IUpdateProjectScope> scopes)
        {
            var typeList = types.ToList();
            foreach (var scope in (scopes ?? Enumerable.Empty<IUpdateProjectScope>()).OfType<EngineeringObject>())
            {
                var library = scope.Ancestor<ProjectBase>()?.ProjectLibrary;
                foreach (var instance in InstancesIn(scope).ToList())
                {
                    var version = FindVersion(library, instance.Get<Guid>(LibraryTypeVersion.InstanceAttribute));
                    var type = version == null ? null : typeList.FirstOrDefault(item => item.Guid == version.TypeObject.Guid);
                    var target = type == null ? null : version.TypeObject.DefaultVersion;
                    if (target != null && target != version && version.State == LibraryTypeVersionState.Committed)
                    {
                        Replace(instance, target);
                    }
                }
            }
        }

        /// <summary>Gives the instances (in the scopes) of the types the name of their type, where that name is free.</summary>
        internal static void Harmonize(IEnumerable<LibraryType> types, IEnumerable<IUpdateProjectScope> scopes)
        {
            var guids = new HashSet<Guid>(types.Select(type => type.Guid));
            foreach (var scope in (scopes ?? Enumerable.Empty<IUpdateProjectScope>()).OfType<EngineeringObject>())
            {
                var library = scope.Ancestor<ProjectBase>()?.ProjectLibrary;
                foreach (var instance in InstancesIn(scope).ToList())
                {
                    var type = FindVersion(library, instance.Get<Guid>(LibraryTypeVersion.InstanceAttribute))?.TypeObject;
                    if (type == null || !guids.Contains(type.Guid) || instance.NameValue == type.Name)
                    {
                        continue;
                    }
                    var owner = instance.Parent as EngineeringObject;
                    var composition = owner?.Compositions.Values.FirstOrDefault(item => item.Items.Contains(instance));
                    if (composition != null && composition.Items.All(item => item.NameValue != type.Name))
                    {
                        instance.Set("Name", type.Name);
                    }
                }
            }
        }

        /// <summary>Puts a new instance of the version in the place of the old instance (keeping its name).</summary>
        internal static void Replace(EngineeringObject instance, LibraryTypeVersion version)
        {
            var owner = instance.Parent as EngineeringObject;
            if (owner == null || version.Content == null)
            {
                return;
            }
            var copy = ModelFile.Copy(version.Content, owner);
            copy.Attributes[LibraryTypeVersion.InstanceAttribute] = version.Guid;
            if (instance.NameValue != null)
            {
                copy.NameValue = instance.NameValue;
            }
            var key = owner.Children.FirstOrDefault(child => child.Value == instance).Key;
            if (key != null)
            {
                owner.Children[key] = copy;
                owner.Modified();
                return;
            }
            var composition = owner.Compositions.Values.FirstOrDefault(item => item.Items.Contains(instance));
            composition?.AddItem(copy);
        }

        /// <summary>
        /// Cleans up the selection: unless onlyEmptyFolders, removes the released versions that are neither
        /// default nor used and, in a project library, the types without any instance; then the empty folders.
        /// </summary>
        internal static void CleanUp(IEnumerable<ILibraryTypeOrFolderSelection> selection, bool onlyEmptyFolders, ProjectBase project)
        {
            var items = (selection ?? Enumerable.Empty<ILibraryTypeOrFolderSelection>()).ToList();
            if (!onlyEmptyFolders)
            {
                var types = SelectedTypes(items).ToList();
                DeleteUnusedVersions(types, project);
                if (project != null)
                {
                    var used = new HashSet<Guid>(InstancesIn(project).Select(instance => instance.Get<Guid>(LibraryTypeVersion.InstanceAttribute)));
                    foreach (var type in types.Where(type => type.Versions.All(version => !used.Contains(version.Guid) && version.State == LibraryTypeVersionState.Committed)))
                    {
                        type.RemoveFromParent();
                    }
                }
            }
            foreach (var folder in items.OfType<LibraryTypeUserFolder>())
            {
                RemoveEmptyFolders(folder);
            }
        }

        /// <summary>Removes the empty subfolders, and the folder itself when it ends up empty.</summary>
        private static void RemoveEmptyFolders(LibraryTypeUserFolder folder)
        {
            foreach (var subFolder in folder.Folders.ToList())
            {
                RemoveEmptyFolders(subFolder);
            }
            if (folder.Folders.Count == 0 && folder.Types.Count == 0)
            {
                folder.Delete();
            }
        }
    }
}
