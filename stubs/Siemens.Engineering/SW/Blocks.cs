// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the program blocks (Siemens.Engineering.SW.Blocks): groups, blocks and their services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.ExternalSources;

namespace Siemens.Engineering.SW.Blocks
{
    public enum ProgrammingLanguage
    {
        LAD,
        FBD,
        SCL,
        AWL,
        DB,
        ProDiagLad,
        ProDiagFbd,
        CFC
    }

    /// <summary>Options of ImportFromDocuments.</summary>
    [Flags]
    public enum ImportDocumentOptions
    {
        None = 0,
        Override = 1
    }

    public abstract class PlcBlockGroup : EngineeringObject
    {
        public string Name => NameValue;

        public PlcBlockComposition Blocks => Composition<PlcBlockComposition>("Blocks");

        public PlcBlockUserGroupComposition Groups => Composition<PlcBlockUserGroupComposition>("Groups");
    }

    public class PlcBlockSystemGroup : PlcBlockGroup
    {
        internal PlcBlockSystemGroup()
        {
        }

        public PlcSystemBlockGroupComposition SystemBlockGroups => Composition<PlcSystemBlockGroupComposition>("SystemBlockGroups");
    }

    public class PlcBlockUserGroup : PlcBlockGroup
    {
        internal PlcBlockUserGroup()
        {
        }
    }

    public class PlcBlockUserGroupComposition : Composition<PlcBlockUserGroup>
    {
        internal PlcBlockUserGroupComposition()
        {
        }

        public PlcBlockUserGroup Create(string name)
        {
            return CreateItem<PlcBlockUserGroup>(name);
        }
    }

    public class PlcSystemBlockGroup : EngineeringObject
    {
        internal PlcSystemBlockGroup()
        {
        }

        public PlcBlockComposition Blocks => Composition<PlcBlockComposition>("Blocks");

        public PlcSystemBlockGroupComposition Groups => Composition<PlcSystemBlockGroupComposition>("Groups");
    }

    public class PlcSystemBlockGroupComposition : Composition<PlcSystemBlockGroup>
    {
        internal PlcSystemBlockGroupComposition()
        {
        }
    }

    public abstract class PlcBlock : EngineeringObject, IGenerateSource, IMasterCopySource
    {
        internal PlcBlock()
        {
            Attributes["IsKnowHowProtected"] = false;
        }

        public string Name => NameValue;

        internal int Number => Get<int>("Number");

        public ProgrammingLanguage ProgrammingLanguage => Get<ProgrammingLanguage>("ProgrammingLanguage");

        public bool IsKnowHowProtected => Get<bool>("IsKnowHowProtected");

        /// <summary>True when every global name the block refers to exists in its PLC software.</summary>
        public bool IsConsistent => Sw1Code.IsConsistent(this);

        /// <summary>The store's attributes, and the computed IsConsistent.</summary>
        public override object GetAttribute(string name)
        {
            // IsConsistent is worked out from names on every read here, unlike TIA Portal, where
            // it tells whether the block is compiled.
            return name == "IsConsistent" ? IsConsistent : base.GetAttribute(name);
        }

        public void Delete()
        {
            RemoveFromParent();
        }

        public void ShowInEditor()
        {
            TiaPortal.ShowInEditor(this, "Editor");
        }

        /// <summary>Writes the block as SimaticML; a know-how-protected block is written without its code.</summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            Sw1Files.WriteXml(path, Sw1Code.WriteXml(Sw1Code.ToUnit(this), options, IsKnowHowProtected, IsConsistent));
        }

        /// <summary>Writes &lt;name&gt;.s7dcl (ST declaration and code) and &lt;name&gt;.s7res (number, language, networks).</summary>
        public void ExportAsDocuments(DirectoryInfo directory, string fileNameWithoutExtension)
        {
            Sw1Code.WriteDocuments(Sw1Code.ToUnit(this), directory, fileNameWithoutExtension, !IsKnowHowProtected);
        }

        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(PlcBlockProtectionProvider))
            {
                return new PlcBlockProtectionProvider(this);
            }
            return Sw1Code.CreateService(this, serviceType);
        }
    }

    internal sealed class OB : PlcBlock
    {
        internal OB()
        {
        }
    }

    internal sealed class FB : PlcBlock
    {
        internal FB()
        {
        }
    }

    internal sealed class FC : PlcBlock
    {
        internal FC()
        {
        }
    }

    internal abstract class DataBlock : PlcBlock
    {
    }

    internal sealed class GlobalDB : DataBlock
    {
        internal GlobalDB()
        {
        }
    }

    internal sealed class InstanceDB : DataBlock
    {
        internal InstanceDB()
        {
        }
    }

    internal sealed class ArrayDB : DataBlock
    {
        internal ArrayDB()
        {
        }
    }

    public class PlcBlockComposition : Composition<PlcBlock>
    {
        internal PlcBlockComposition()
        {
        }

        /// <summary>Reads a SimaticML block file and creates the block; a block of the same name is replaced only with ImportOptions.Override.</summary>
        public void Import(FileInfo path, ImportOptions importOptions, SWImportOptions swImportOptions)
        {
            var unit = Sw1Code.ReadXml(ModelFile.LoadXml(path));
            if (unit == null)
            {
                throw new EngineeringException($"The file '{path.FullName}' holds no block.");
            }
            var block = Sw1Code.NewBlock(unit);
            Sw1Code.CheckReferences(Owner, block, swImportOptions);
            Sw1Code.Place(this, block, (importOptions & ImportOptions.Override) != 0);
        }

        /// <summary>Reads &lt;name&gt;.s7dcl (and .s7res) from the directory and creates its blocks; a type in the document goes to the owner's type group.</summary>
        public DocumentImportResultForBlocks ImportFromDocuments(DirectoryInfo directory, string name, ImportDocumentOptions options)
        {
            var result = new DocumentImportResultForBlocks();
            try
            {
                var units = Sw1Code.ReadDocuments(directory, name);
                if (units.Count == 0)
                {
                    result.Add(DocumentResultState.Error, $"The document '{name}' holds no block.");
                }
                foreach (var unit in units)
                {
                    try
                    {
                        if (unit.IsType)
                        {
                            var types = Sw1Code.OwnerGroup<Types.PlcTypeSystemGroup>(Owner, "TypeGroup")?.Types;
                            if (types == null)
                            {
                                throw new EngineeringException($"No PLC data type group for '{unit.Name}'.");
                            }
                            Sw1Code.Place(types, Sw1Code.NewType(unit), (options & ImportDocumentOptions.Override) != 0);
                        }
                        else
                        {
                            Sw1Code.Place(this, Sw1Code.NewBlock(unit), (options & ImportDocumentOptions.Override) != 0);
                        }
                        result.Add(DocumentResultState.Succeeded, $"'{unit.Name}' imported.");
                    }
                    catch (EngineeringException e)
                    {
                        result.Add(DocumentResultState.Error, e.Message);
                    }
                }
            }
            catch (EngineeringException e)
            {
                result.Add(DocumentResultState.Error, e.Message);
            }
            return result;
        }

        public PlcBlock CreateFrom(MasterCopy masterCopy)
        {
            return Sw1Code.PlaceCopy(this, masterCopy?.CreateInstanceCopy(Owner), "The master copy holds no block.");
        }

        /// <summary>A block made from the version's content, marked as its instance.</summary>
        public PlcBlock CreateFrom(CodeBlockLibraryTypeVersion libraryTypeVersion)
        {
            return Sw1Code.PlaceCopy(this, libraryTypeVersion?.CreateInstanceCopy(Owner), "The library type version holds no block.");
        }
    }

    public class PlcBlockProtectionProvider
    {
        private readonly EngineeringObject _owner;

        internal PlcBlockProtectionProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public void Protect(SecureString password)
        {
            if (_owner.Get<bool>("IsKnowHowProtected"))
            {
                throw new EngineeringException($"The block '{_owner.NameValue}' is already know-how protected.");
            }
            _owner.Attributes["KnowHowProtectionHash"] = Hash(password);
            _owner.Set("IsKnowHowProtected", true);
        }

        public void Unprotect(SecureString password)
        {
            if (!_owner.Get<bool>("IsKnowHowProtected"))
            {
                throw new EngineeringException($"The block '{_owner.NameValue}' is not know-how protected.");
            }
            if (_owner.Get<string>("KnowHowProtectionHash") != Hash(password))
            {
                throw new EngineeringException($"The password for the block '{_owner.NameValue}' is wrong.");
            }
            _owner.Attributes.Remove("KnowHowProtectionHash");
            _owner.Set("IsKnowHowProtected", false);
        }

        private static string Hash(SecureString password)
        {
            if (password == null || password.Length == 0)
            {
                throw new EngineeringException("The password must not be empty.");
            }
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                var text = Marshal.PtrToStringUni(pointer);
                using (var sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
                }
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    public class CodeBlockLibraryTypeVersion : LibraryTypeVersion
    {
        internal CodeBlockLibraryTypeVersion()
        {
        }
    }

    public class DocumentImportResultForBlocks
    {
        private readonly List<DocumentResultMessage> _messages = new List<DocumentResultMessage>();

        internal DocumentImportResultForBlocks()
        {
        }

        public DocumentResultState State
        {
            get
            {
                if (_messages.Any(m => m.State == DocumentResultState.Error))
                {
                    return _messages.Any(m => m.State == DocumentResultState.Succeeded) ? DocumentResultState.Warnings : DocumentResultState.Error;
                }
                return DocumentResultState.Succeeded;
            }
        }

        public IList<DocumentResultMessage> Messages => _messages.AsReadOnly();

        internal void Add(DocumentResultState state, string text)
        {
            _messages.Add(new DocumentResultMessage(state, text));
        }

        public override string ToString()
        {
            return $"{State}: {string.Join("; ", _messages)}";
        }
    }
}
