// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds the Comfort HMI screens: screens, popups, templates, slide-ins, global elements, overview and their folders.
using System;
using System.IO;
using System.Linq;
using Siemens.Engineering.Library.MasterCopies;

namespace Siemens.Engineering.Hmi.Screen
{
    /// <summary>The slide-in screens of a Comfort HMI, one per side.</summary>
    public enum SlideinType
    {
        Left,
        Right,
        Top,
        Bottom
    }

    public class Screen : EngineeringObject, IMasterCopySource
    {
        internal Screen()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        /// <summary>
        /// The options argument is ignored: this stub writes a plain XML document of the stored
        /// values and overwrites an existing file, while the real export writes SimaticML shaped by
        /// the ExportOptions and fails when the file already exists.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class ScreenComposition : Composition<Screen>
    {
        internal ScreenComposition()
        {
        }

        public Screen CreateFrom(ScreenLibraryTypeVersion libraryTypeVersion) => HmiDocuments.CreateFrom(this, libraryTypeVersion);

        public Screen CreateFrom(MasterCopy masterCopy) => HmiDocuments.CreateFrom(this, masterCopy);

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }

    public abstract class ScreenFolder : EngineeringObject
    {
        internal ScreenFolder()
        {
        }

        public ScreenComposition Screens => Composition<ScreenComposition>("Screens");

        public ScreenUserFolderComposition Folders => Composition<ScreenUserFolderComposition>("Folders");
    }

    /// <summary>The root screen folder of an HMI target.</summary>
    public class ScreenSystemFolder : ScreenFolder
    {
        internal ScreenSystemFolder()
        {
        }
    }

    public class ScreenUserFolder : ScreenFolder
    {
        internal ScreenUserFolder()
        {
        }

        public string Name => NameValue;
    }

    public class ScreenUserFolderComposition : Composition<ScreenUserFolder>
    {
        internal ScreenUserFolderComposition()
        {
        }

        public ScreenUserFolder Create(string name) => CreateItem<ScreenUserFolder>(name);
    }

    public class ScreenLibraryTypeVersion : Siemens.Engineering.Library.Types.LibraryTypeVersion
    {
        internal ScreenLibraryTypeVersion()
        {
        }
    }

    public class ScreenPopup : EngineeringObject, IMasterCopySource
    {
        internal ScreenPopup()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class ScreenPopupComposition : Composition<ScreenPopup>
    {
        internal ScreenPopupComposition()
        {
        }

        public ScreenPopup CreateFrom(MasterCopy masterCopy) => HmiDocuments.CreateFrom(this, masterCopy);

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }

    public abstract class ScreenPopupFolder : EngineeringObject
    {
        internal ScreenPopupFolder()
        {
        }

        public ScreenPopupComposition ScreenPopups => Composition<ScreenPopupComposition>("ScreenPopups");

        public ScreenPopupUserFolderComposition Folders => Composition<ScreenPopupUserFolderComposition>("Folders");
    }

    /// <summary>The root popup screen folder of an HMI target.</summary>
    public class ScreenPopupSystemFolder : ScreenPopupFolder
    {
        internal ScreenPopupSystemFolder()
        {
        }
    }

    public class ScreenPopupUserFolder : ScreenPopupFolder
    {
        internal ScreenPopupUserFolder()
        {
        }

        public string Name => NameValue;
    }

    public class ScreenPopupUserFolderComposition : Composition<ScreenPopupUserFolder>
    {
        internal ScreenPopupUserFolderComposition()
        {
        }

        public ScreenPopupUserFolder Create(string name) => CreateItem<ScreenPopupUserFolder>(name);
    }

    public class ScreenTemplate : EngineeringObject, IMasterCopySource
    {
        internal ScreenTemplate()
        {
        }

        public string Name => NameValue;

        public void Delete() => RemoveFromParent();

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class ScreenTemplateComposition : Composition<ScreenTemplate>
    {
        internal ScreenTemplateComposition()
        {
        }

        public ScreenTemplate CreateFrom(MasterCopy masterCopy) => HmiDocuments.CreateFrom(this, masterCopy);

        public void Import(FileInfo path, ImportOptions options) => HmiDocuments.Import(this, path, options);
    }

    public abstract class ScreenTemplateFolder : EngineeringObject
    {
        internal ScreenTemplateFolder()
        {
        }

        public ScreenTemplateComposition ScreenTemplates => Composition<ScreenTemplateComposition>("ScreenTemplates");

        public ScreenTemplateUserFolderComposition Folders => Composition<ScreenTemplateUserFolderComposition>("Folders");
    }

    /// <summary>The root template screen folder of an HMI target.</summary>
    public class ScreenTemplateSystemFolder : ScreenTemplateFolder
    {
        internal ScreenTemplateSystemFolder()
        {
        }
    }

    public class ScreenTemplateUserFolder : ScreenTemplateFolder
    {
        internal ScreenTemplateUserFolder()
        {
        }

        public string Name => NameValue;
    }

    public class ScreenTemplateUserFolderComposition : Composition<ScreenTemplateUserFolder>
    {
        internal ScreenTemplateUserFolderComposition()
        {
        }

        public ScreenTemplateUserFolder Create(string name) => CreateItem<ScreenTemplateUserFolder>(name);
    }

    /// <summary>The global screen elements of an HMI target (always present).</summary>
    public class ScreenGlobalElements : EngineeringObject
    {
        internal ScreenGlobalElements()
        {
        }

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    /// <summary>The screen overview of an HMI target (always present).</summary>
    public class ScreenOverview : EngineeringObject
    {
        internal ScreenOverview()
        {
        }

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class ScreenSlidein : EngineeringObject
    {
        internal ScreenSlidein()
        {
        }

        public SlideinType SlideinType => Get<SlideinType>("SlideinType");

        public void Export(FileInfo path, ExportOptions options) => HmiDocuments.Export(this, path);
    }

    public class ScreenSlideinComposition : Composition<ScreenSlidein>
    {
        internal ScreenSlideinComposition()
        {
        }

        public ScreenSlidein Find(SlideinType slideinType) => this.FirstOrDefault(slidein => slidein.SlideinType == slideinType);

        /// <summary>Replaces the slide-in of the type the file holds (each slide-in always exists).</summary>
        public void Import(FileInfo path, ImportOptions options)
        {
            var slidein = HmiDocuments.Read<ScreenSlidein>(path, Owner);
            slidein.NameValue = slidein.SlideinType.ToString();
            Add(slidein);
        }
    }

    /// <summary>The folder of the slide-in screens: one slide-in per SlideinType, created with the folder.</summary>
    public class ScreenSlideinSystemFolder : EngineeringObject
    {
        internal ScreenSlideinSystemFolder()
        {
            foreach (SlideinType slideinType in Enum.GetValues(typeof(SlideinType)))
            {
                var slidein = new ScreenSlidein();
                slidein.NameValue = slideinType.ToString();
                slidein.Attributes["SlideinType"] = slideinType;
                ScreenSlideins.Add(slidein);
            }
        }

        public ScreenSlideinComposition ScreenSlideins => Composition<ScreenSlideinComposition>("ScreenSlideins");
    }
}
