// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the master copies of a library: folders, master copies (a copy of the source object as
// child "Content") and their content descriptions.
using System;

namespace Siemens.Engineering.Library.MasterCopies
{
    /// <summary>An object a master copy can be made of.</summary>
    public interface IMasterCopySource
    {
    }

    public abstract class MasterCopyFolder : EngineeringObject
    {
        internal MasterCopyFolder()
        {
        }

        public string Name => NameValue;

        public MasterCopyComposition MasterCopies => Composition<MasterCopyComposition>("MasterCopies");

        public MasterCopyUserFolderComposition Folders => Composition<MasterCopyUserFolderComposition>("Folders");
    }

    /// <summary>The root master copy folder of a library (it has no name).</summary>
    public class MasterCopySystemFolder : MasterCopyFolder
    {
        internal MasterCopySystemFolder()
        {
        }
    }

    public class MasterCopyUserFolder : MasterCopyFolder
    {
        internal MasterCopyUserFolder()
        {
        }
    }

    public class MasterCopyUserFolderComposition : Composition<MasterCopyUserFolder>
    {
        internal MasterCopyUserFolderComposition()
        {
        }

        public MasterCopyUserFolder Create(string name)
        {
            return CreateItem<MasterCopyUserFolder>(name);
        }
    }

    public class MasterCopy : EngineeringObject
    {
        internal MasterCopy()
        {
            Attributes["Author"] = string.Empty;
            Attributes["CreationDate"] = DateTime.Now;
        }

        public string Name => NameValue;

        public string Author => Get<string>("Author");

        public DateTime CreationDate => Get<DateTime>("CreationDate");

        public MasterCopyContentDescriptionComposition ContentDescriptions => Composition<MasterCopyContentDescriptionComposition>("ContentDescriptions");

        internal EngineeringObject Content => Children.TryGetValue("Content", out var content) ? content : null;

        public void Delete()
        {
            RemoveFromParent();
        }

        /// <summary>A copy of the content of the master copy for the given parent.</summary>
        internal EngineeringObject CreateInstanceCopy(IEngineeringObject parent)
        {
            if (Content == null)
            {
                throw new EngineeringException($"The master copy '{Name}' has no content.");
            }
            return ModelFile.Copy(Content, parent);
        }
    }

    /// <summary>What a master copy holds: the type of its content object and its name.</summary>
    public class MasterCopyContentDescription : EngineeringObject
    {
        internal MasterCopyContentDescription()
        {
        }

        public Type ContentType
        {
            get
            {
                var name = Get<string>("ContentType");
                return name == null ? null : typeof(MasterCopy).Assembly.GetType(name) ?? Type.GetType(name);
            }
        }

        public string ContentName => Get<string>("ContentName");
    }

    public class MasterCopyContentDescriptionComposition : Composition<MasterCopyContentDescription>
    {
        internal MasterCopyContentDescriptionComposition()
        {
        }
    }

    public class MasterCopyComposition : Composition<MasterCopy>
    {
        internal MasterCopyComposition()
        {
        }

        /// <summary>
        /// Creates a master copy of the source object (named like it, with "_1", "_2", … when the name is taken):
        /// the object is copied into the master copy's child "Content" and described by its type and name.
        /// </summary>
        public MasterCopy Create(IMasterCopySource source)
        {
            if (!(source is EngineeringObject item))
            {
                throw new EngineeringException("The source of the master copy must be given.");
            }
            var baseName = item.NameValue ?? item.GetType().Name;
            var name = baseName;
            for (var index = 1; Find(name) != null; index++)
            {
                name = baseName + "_" + index;
            }
            var masterCopy = new MasterCopy();
            masterCopy.NameValue = name;
            masterCopy.Attributes["Author"] = Environment.UserName;
            masterCopy.Children["Content"] = ModelFile.Copy(item, masterCopy);
            var description = new MasterCopyContentDescription();
            description.Attributes["ContentType"] = item.GetType().FullName;
            description.Attributes["ContentName"] = item.NameValue ?? string.Empty;
            masterCopy.ContentDescriptions.Add(description);
            return Add(masterCopy);
        }
    }
}
