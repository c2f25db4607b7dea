/*
 * Reads SimaticML XML exports to find a block's kind and the names it depends on. Parse loads the
 * document without resolving external resources and takes the kind from the first block-like
 * element. It then collects names from two places: each block element's interface, meaning an
 * instance DB's source type or quoted member data types, and the Call and global Access elements
 * of each network. The names land in BlockInfo.Dependencies, which DependencyResolver matches
 * against file names to order the import. SimpleParse performs the same load but stops after
 * finding the kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public static class SimaticMLFileParser
    {
        /// <summary>
        /// Element names of the objects this parser recognises; every XPath here is built as a
        /// union over this list.
        /// </summary>
        private static string[] nodeNames = new[] {
            "SW.Blocks.OB",
            "SW.Blocks.FB",
            "SW.Blocks.FC",
            "SW.Blocks.GlobalDB",
            "SW.Blocks.ArrayDB",
            "SW.Blocks.InstanceDB",
            "SW.Types.PlcStruct",
            "SW.Tags.PlcTagTable"
        };

        public static FileBlockInfo Parse(string file, IEngineeringCompositionOrObject group)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(file);
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = ".xml";
            blockInfo.Group = group;

            var filename = Path.GetFileNameWithoutExtension(file);
            if (doc.DocumentElement != null)
            {
                // GetTypeOfFile throws when none of the listed elements is present;
                // DependencyResolver.ParseDir then logs the error and skips the file.
                GetTypeOfFile(doc, blockInfo);

                // Example: the union expands to
                // //SW.Blocks.OB/AttributeList|//SW.Blocks.FB/AttributeList|… and selects the
                // attribute list of whichever block element the file holds.
                string xpathExpression = string.Join("|", nodeNames.Select(name => $"//{name}/AttributeList"));
                XmlNodeList nodeList = doc.SelectNodes(xpathExpression);
                if (nodeList != null)
                {
                    foreach (XmlNode xmlNode in nodeList)
                    {
                        // Names are appended to a list, so a name found both in the interface and
                        // in a network appears twice. CreateImportFile passes over the second copy
                        // once the first is imported or in progress.
                        blockInfo.Dependencies.AddRange(GetReferencedTypes(XElement.Parse(xmlNode.OuterXml)).ToList());
                    }
                }

                // Dependency DB Block
                string dependencyDbXpath = string.Join("|", nodeNames.Select(name => $"//{name}/ObjectList/SW.Blocks.CompileUnit/AttributeList/NetworkSource"));
                // One NetworkSource per compile unit, that is per network of the block; each one
                // is parsed separately.
                XmlNodeList nodeListDependencyDb = doc.SelectNodes(dependencyDbXpath);
                if (nodeListDependencyDb != null)
                {
                    foreach (var xmlNode in nodeListDependencyDb)
                    {
                        var xEle = XElement.Parse(((XmlNode) xmlNode).OuterXml);
                        blockInfo.Dependencies.AddRange(GetReferencedBlocks(xEle));
                    }
                }
                
                var fileBlockInfo = new FileBlockInfo(filename, blockInfo);
                return fileBlockInfo;
            }

            return null;
        }

        /// <summary>
        /// Type-only variant: no dependency scan is made, so Dependencies stays empty.
        /// </summary>
        public static FileBlockInfo SimpleParse(string file, IEngineeringCompositionOrObject group)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file);
            var blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = ".xml";
            blockInfo.Group = group;

            var filename = Path.GetFileNameWithoutExtension(file);
            if (doc.DocumentElement != null)
            {
                GetTypeOfFile(doc, blockInfo);

                var fileBlockInfo = new FileBlockInfo(filename, blockInfo);

                return fileBlockInfo;
            }

            return null;
        }

        private static void GetTypeOfFile(XmlDocument doc, BlockInfo blockInfo)
        {
            // XPath union results come in document order, so the first block-like element in the
            // file decides the type.
            string xpathExpression = string.Join("|", nodeNames.Select(name => $"//{name}"));
            var node = doc.SelectSingleNode(xpathExpression);
            // node is null when no listed element exists, and reading LocalName then throws
            // NullReferenceException.
            switch (node.LocalName)
            {
                case "SW.Blocks.OB":
                    blockInfo.Type = EnumType.Ob;
                    return;
                case "SW.Blocks.FB":
                    blockInfo.Type = EnumType.Fb;
                    return;
                case "SW.Blocks.FC":
                    blockInfo.Type = EnumType.Fc;
                    return;
                case "SW.Blocks.GlobalDB":
                    blockInfo.Type = EnumType.GlobalDb;
                    return;
                // Array DBs are mapped to OtherDb.
                case "SW.Blocks.ArrayDB":
                    blockInfo.Type = EnumType.OtherDb;
                    return;
                case "SW.Blocks.InstanceDB":
                    blockInfo.Type = EnumType.InstanceDb;
                    return;
                case "SW.Types.PlcStruct":
                    blockInfo.Type = EnumType.Udt;
                    return;
                case "SW.Tags.PlcTagTable":
                    blockInfo.Type = EnumType.TagTable;
                    return;
            }
        }

        /// <summary>
        /// Collects names from every Call and every GlobalVariable Access in one network;
        /// FlgNet and Parts are in the v4 namespace, so other versions yield nothing.
        /// </summary>
        private static HashSet<string> GetReferencedBlocks(XElement xAttribute)
        {
            string nsPrefix = "{http://www.siemens.com/automation/Openness/SW/NetworkSource/FlgNet/v4}";
            var referencedTypes = new HashSet<string>();

            var flgNet = xAttribute.Element(nsPrefix + "FlgNet");
            if (flgNet != null)
            {
                var parts = flgNet.Element(nsPrefix + "Parts");
                // Each Call contributes the Name attribute of its CallInfo.
                foreach (var call in parts.Elements(nsPrefix + "Call"))
                {
                    var callInfo = call.Element(nsPrefix + "CallInfo");
                    var name = callInfo.Attribute("Name");

                    referencedTypes = evaluateDependencyXml(referencedTypes,name.Value);
                }
                
                // This only tests that at least one Access exists; the loop then walks all Parts
                // children and filters by name itself.
                if (parts.Element(nsPrefix + "Access") != null)
                {
                    var access = parts.Elements();
                    foreach (var accessElement in access)
                    {
                        if (accessElement.Name == nsPrefix + "Access")
                        {
                            var attribute = accessElement.Attribute("Scope");
                            // Only accesses scoped GlobalVariable are collected; other scopes are
                            // skipped.
                            if (attribute?.Value == "GlobalVariable")
                            {
                                // The first Component of the symbol is taken, so an access written
                                // "Settings".Speed yields Settings.
                                string value = accessElement.Element(nsPrefix + "Symbol").Element(nsPrefix + "Component")
                                    .Attribute("Name").Value;
                                referencedTypes = evaluateDependencyXml(referencedTypes, value);
                            }
                        }
                    }
                }
            }

            return referencedTypes;
        }

        /// <summary>
        /// Returns the same set it was given, after adding the name if absent.
        /// </summary>
        private static HashSet<string> evaluateDependencyXml(HashSet<string> referencedTypes, string dependency)
        {
            if (referencedTypes.Contains(dependency) == false )
            {
                referencedTypes.Add(dependency);
            }
            return referencedTypes;
        }

        /// <summary>
        /// When InstanceOfName is present, only that name is collected and the Interface is not
        /// scanned. Other blocks contribute the quoted data types of their members.
        /// </summary>
        private static HashSet<string> GetReferencedTypes(XElement xAttribute)
        {
            var referencedTypes = new HashSet<string>();
     
            var instanceOfName = xAttribute.Element(XName.Get("InstanceOfName"))?.Value;
            if (instanceOfName != null)
            {
                referencedTypes = evaluateDependencyXml(referencedTypes, instanceOfName);
            }

            var iface = xAttribute.Element(XName.Get("Interface"));
            if (iface != null && instanceOfName == null)
            {
                // The first child of Interface is taken as the sections container, and its
                // children are the sections whose members are scanned.
                var sections = iface.Elements().First();

                foreach (var section in sections.Elements())
                {
                    var members = section.Elements();
                    FindMemberTypes(referencedTypes, members);
                }
            }

            return referencedTypes;
        }

        /// <summary>
        /// Recurses into each Member's children so that nested struct members are scanned too.
        /// Elements not named Member end the descent on that branch.
        /// </summary>
        private static void FindMemberTypes(HashSet<string> referencedTypes, IEnumerable<XElement> members)
        {
            foreach (var member in members)
            {
                if (member.Name.LocalName == "Member")
                {
                    var datatype = member.Attribute(XName.Get("Datatype"));
                    if (datatype != null)
                    {
                        // Matches a quoted type name as it appears in the attribute's ToString()
                        // text, where quotes are escaped as &quot;, so the group is the type name
                        // without quotes.
                        Regex regex = new Regex("\\\"&quot;(.+)&quot;\\\"");
                        // Example: the Datatype value "MotorData" serialises as
                        // Datatype="&quot;MotorData&quot;", so the first group yields MotorData.
                        string nameMarker = datatype.Value;
                        string dataType = datatype.ToString();
                        Match match = regex.Match(dataType);
                        if (match.Success)
                        {
                            nameMarker = match.Groups[1].Value;
                            referencedTypes = evaluateDependencyXml(referencedTypes, nameMarker);
                        }

                        //Datatype can also be an Array[x..y] of struct -> cut out Array[x..y] of
                        if (nameMarker.StartsWith("Array["))
                        {
                            // Example: Array[0..9] of "MotorData" fails the first regex because
                            // its serialised value starts with Array. Cutting at the first quote
                            // leaves "MotorData", and the second regex yields MotorData. An array
                            // of a built-in type contains no quote and adds nothing.
                            var index = nameMarker.IndexOf('"');
                            if (index > 0)
                            {
                                nameMarker = nameMarker.Substring(index);
                            }
                            match = Regex.Match(nameMarker, "\"(.+)\"");
                            if (match.Success)
                            {
                                nameMarker = match.Groups[1].Value;
                                referencedTypes = evaluateDependencyXml(referencedTypes, nameMarker);
                            }
                        }
                    }
                    FindMemberTypes(referencedTypes, member.Elements());
                }
            }
        }
    }
}
