// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the external sources (Siemens.Engineering.SW.ExternalSources): groups, sources,
// block generation from ST source text and source generation from blocks and types.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.ExternalSources
{
    /// <summary>An object ST source text can be generated from (blocks and PLC data types).</summary>
    public interface IGenerateSource
    {
    }

    public enum GenerateBlockOption
    {
        KeepOnError,
        KeepOnNameConflict
    }

    public abstract class PlcExternalSourceGroup : EngineeringObject
    {
        public string Name => NameValue;

        public PlcExternalSourceComposition ExternalSources => Composition<PlcExternalSourceComposition>("ExternalSources");

        public PlcExternalSourceUserGroupComposition Groups => Composition<PlcExternalSourceUserGroupComposition>("Groups");
    }

    public class PlcExternalSourceSystemGroup : PlcExternalSourceGroup
    {
        internal PlcExternalSourceSystemGroup()
        {
        }

        /// <summary>Writes the ST source text of the blocks and types to the file (code left out for know-how-protected ones).</summary>
        public void GenerateSource(IEnumerable<IGenerateSource> sources, FileInfo path)
        {
            var text = new StringBuilder();
            foreach (var source in sources ?? Enumerable.Empty<IGenerateSource>())
            {
                switch (source)
                {
                    case PlcBlock block:
                        text.Append(Sw1Code.WriteSource(Sw1Code.ToUnit(block), !block.IsKnowHowProtected));
                        break;
                    case PlcType type:
                        text.Append(Sw1Code.WriteSource(Sw1Code.ToUnit(type), true));
                        break;
                    default:
                        throw new EngineeringException($"No source can be generated from {source}.");
                }
            }
            if (path.Exists)
            {
                throw new EngineeringException($"The file '{path.FullName}' already exists.");
            }
            path.Directory?.Create();
            File.WriteAllText(path.FullName, text.ToString());
        }
    }

    public class PlcExternalSourceUserGroup : PlcExternalSourceGroup
    {
        internal PlcExternalSourceUserGroup()
        {
        }
    }

    public class PlcExternalSourceUserGroupComposition : Composition<PlcExternalSourceUserGroup>
    {
        internal PlcExternalSourceUserGroupComposition()
        {
        }
    }

    public class PlcExternalSource : EngineeringObject
    {
        internal PlcExternalSource()
        {
        }

        public string Name => NameValue;

        public void Delete()
        {
            RemoveFromParent();
        }

        /// <summary>Creates the blocks and types of the source in the owner's program block and type groups.</summary>
        public void GenerateBlocksFromSource(GenerateBlockOption option)
        {
            Generate(null, option);
        }

        /// <summary>Creates the blocks of the source in the given block group (types go to the owner's type group).</summary>
        public void GenerateBlocksFromSource(PlcBlockUserGroup targetGroup, GenerateBlockOption option)
        {
            Generate(targetGroup, option);
        }

        /// <summary>Creates the types of the source in the given type group (blocks go to the owner's block group).</summary>
        public void GenerateBlocksFromSource(PlcTypeUserGroup targetGroup, GenerateBlockOption option)
        {
            Generate(null, option, targetGroup);
        }

        /// <summary>
        /// KeepOnNameConflict: a block or type whose name exists already is left as it is, and an
        /// error removes what this call generated. KeepOnError: existing ones are replaced, and what
        /// was generated before an error is kept. Both throw when the source has an error.
        /// </summary>
        private void Generate(PlcBlockGroup targetGroup, GenerateBlockOption option, PlcTypeGroup typeGroup = null)
        {
            List<Sw1Unit> units;
            try
            {
                units = Sw1Code.ParseSource(Get("Text", ""), Get("Extension", ""));
            }
            catch (EngineeringException e)
            {
                throw new EngineeringException($"External source '{Name}': {e.Message}");
            }
            if (units.Count == 0)
            {
                throw new EngineeringException($"External source '{Name}' holds no block or type.");
            }
            var blocks = targetGroup?.Blocks ?? Sw1Code.OwnerGroup<PlcBlockSystemGroup>(this, "BlockGroup")?.Blocks;
            var types = typeGroup?.Types ?? Sw1Code.OwnerGroup<PlcTypeSystemGroup>(this, "TypeGroup")?.Types;
            var keepExisting = option == GenerateBlockOption.KeepOnNameConflict;
            var generated = new List<EngineeringObject>();
            var errors = new List<string>();
            foreach (var unit in units)
            {
                try
                {
                    var scope = Sw1Code.Scope(this).Descendants();
                    if (unit.IsType)
                    {
                        if (types == null)
                        {
                            throw new EngineeringException($"No PLC data type group for '{unit.Name}'.");
                        }
                        if (keepExisting && scope.OfType<PlcType>().Any(t => t.Name == unit.Name))
                        {
                            continue;
                        }
                        generated.Add(Sw1Code.Place(types, Sw1Code.NewType(unit), true));
                    }
                    else
                    {
                        if (blocks == null)
                        {
                            throw new EngineeringException($"No program block group for '{unit.Name}'.");
                        }
                        if (keepExisting && scope.OfType<PlcBlock>().Any(b => b.Name == unit.Name))
                        {
                            continue;
                        }
                        generated.Add(Sw1Code.Place(blocks, Sw1Code.NewBlock(unit), true));
                    }
                }
                catch (EngineeringException e)
                {
                    errors.Add(e.Message);
                    if (option != GenerateBlockOption.KeepOnError)
                    {
                        break;
                    }
                }
            }
            if (errors.Count > 0)
            {
                if (option != GenerateBlockOption.KeepOnError)
                {
                    generated.ForEach(item => item.RemoveFromParent());
                }
                throw new EngineeringException($"External source '{Name}': {string.Join(" ", errors)}");
            }
        }
    }

    public class PlcExternalSourceComposition : Composition<PlcExternalSource>
    {
        internal PlcExternalSourceComposition()
        {
        }

        /// <summary>Adds the file's text as a new external source; a name in use is refused.</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new EngineeringException($"The file '{path}' does not exist.");
            }
            var text = File.ReadAllText(path);
            var source = CreateItem<PlcExternalSource>(name);
            source.Set("Text", text);
            source.Set("Extension", Path.GetExtension(path));
            return source;
        }
    }
}
