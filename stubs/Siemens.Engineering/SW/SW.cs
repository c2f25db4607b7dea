// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the PLC software (Siemens.Engineering.SW) with its system groups and services,
// and the small types of this namespace (import options, document results, simulation setting).
using System;
using System.Linq;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering.SW
{
    public class PlcSoftware : Siemens.Engineering.HW.Software, IInstanceSearchScope, IUpdateProjectScope
    {
        internal PlcSoftware()
        {
            // The system groups always exist, so a copy of the software (e.g. the one downloaded to the
            // device, which the compare pairs with) holds them too.
            _ = BlockGroup;
            _ = TypeGroup;
            _ = ExternalSourceGroup;
            _ = TagTableGroup;
            _ = TechnologicalObjectGroup;
            _ = WatchAndForceTableGroup;
        }

        public string Name => NameValue;

        public PlcBlockSystemGroup BlockGroup => SystemGroup<PlcBlockSystemGroup>("BlockGroup");

        public PlcTypeSystemGroup TypeGroup => SystemGroup<PlcTypeSystemGroup>("TypeGroup");

        public PlcExternalSourceSystemGroup ExternalSourceGroup => SystemGroup<PlcExternalSourceSystemGroup>("ExternalSourceGroup");

        public PlcTagTableGroup TagTableGroup => SystemGroup<PlcTagTableGroup>("TagTableGroup");

        public TechnologicalInstanceDBGroup TechnologicalObjectGroup => SystemGroup<TechnologicalInstanceDBGroup>("TechnologicalObjectGroup");

        public PlcWatchAndForceTableGroup WatchAndForceTableGroup => SystemGroup<PlcWatchAndForceTableGroup>("WatchAndForceTableGroup");

        /// <summary>Compares this (offline) software with the one on the PLC.</summary>
        public CompareResult CompareToOnline()
        {
            return new CompareResult(this);
        }

        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(ICompilable))
            {
                return new Compilable(this);
            }
            if (serviceType == typeof(PlcUnitProvider))
            {
                return new PlcUnitProvider(this);
            }
            return base.CreateService(serviceType);
        }

        /// <summary>
        /// A system group child, created on first use. Where the declared group type is abstract,
        /// its one concrete system group class of the same namespace is created.
        /// </summary>
        private T SystemGroup<T>(string key) where T : EngineeringObject
        {
            if (!Children.TryGetValue(key, out var group))
            {
                var type = typeof(T);
                if (type.IsAbstract)
                {
                    type = type.Assembly.GetTypes().First(t => !t.IsAbstract && type.IsAssignableFrom(t)
                        && t.Namespace == typeof(T).Namespace && t.Name.Contains("System"));
                }
                group = (EngineeringObject)Activator.CreateInstance(type, true);
                group.Parent = this;
                Children[key] = group;
            }
            return (T)group;
        }
    }

    [Flags]
    public enum SWImportOptions
    {
        None = 0,
        IgnoreStructuralChanges = 1,
        IgnoreMissingReferencedObjects = 2,
        IgnoreUnitAttributes = 4
    }

    public enum DocumentResultState
    {
        Succeeded,
        Warnings,
        Error
    }

    public class DocumentResultMessage
    {
        internal DocumentResultMessage(DocumentResultState state, string text)
        {
            State = state;
            Text = text;
        }

        internal DocumentResultState State { get; }

        internal string Text { get; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>Project service: whether blocks are compiled with simulation support (kept in the project's attributes).</summary>
    public class PlcSimulationSettingsProvider
    {
        private readonly EngineeringObject _owner;

        internal PlcSimulationSettingsProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public bool IsSimulationDuringBlockCompilationEnabled
        {
            get => _owner.Get<bool>("IsSimulationDuringBlockCompilationEnabled");
            set => _owner.Set("IsSimulationDuringBlockCompilationEnabled", value);
        }
    }
}
