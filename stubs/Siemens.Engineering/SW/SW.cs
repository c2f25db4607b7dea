// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the PLC software (Siemens.Engineering.SW) with its system groups, services and CFC chart exchange,
// and the small types of this namespace (import options, document results, simulation setting).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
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

        /// <summary>
        /// Writes the CFC charts (the blocks of language CFC) into one file: each as its SimaticML
        /// block element, under a root that names the model version. The filter and unattended
        /// change nothing here (the stand-in shows no dialogs).
        /// </summary>
        public void ExportCfcCharts(FileInfo path, string modelVersion, int filter, bool unattended)
        {
            var charts = CfcCharts().Select(chart => Sw1Code.WriteXml(Sw1Code.ToUnit(chart), ExportOptions.None, chart.IsKnowHowProtected, chart.IsConsistent).Root.Elements().Last());
            Sw1Files.WriteXml(path, new XDocument(new XElement("CfcCharts", new XAttribute("ModelVersion", modelVersion ?? ""), charts)));
        }

        /// <summary>
        /// Reads a file of ExportCfcCharts of the same model version and puts its charts into the
        /// block group, replacing those of the same name; with deleteAtTarget the CFC charts that
        /// the file does not hold are deleted.
        /// </summary>
        public void ImportCfcCharts(FileInfo path, string modelVersion, int filter, bool unattended, bool deleteAtTarget)
        {
            var root = ModelFile.LoadXml(path).Root;
            if (root.Name.LocalName != "CfcCharts" || (string)root.Attribute("ModelVersion") != modelVersion)
            {
                throw new EngineeringException($"The file '{path.Name}' holds no CFC charts of the model version '{modelVersion}'.");
            }
            var units = root.Elements().Select(element => Sw1Code.ReadXml(new XDocument(element))).Where(unit => unit != null).ToList();
            if (deleteAtTarget)
            {
                foreach (var chart in CfcCharts().Where(chart => units.All(unit => unit.Name != chart.Name)))
                {
                    chart.Delete();
                }
            }
            foreach (var unit in units)
            {
                Sw1Code.Place(BlockGroup.Blocks, Sw1Code.NewBlock(unit), true);
            }
        }

        private List<PlcBlock> CfcCharts()
        {
            return Descendants().OfType<PlcBlock>().Where(block => block.ProgrammingLanguage == ProgrammingLanguage.CFC).ToList();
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
