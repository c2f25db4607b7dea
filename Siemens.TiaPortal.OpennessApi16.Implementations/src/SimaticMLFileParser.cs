/*
 * Reads a SimaticML XML export into a FileBlockInfo holding the file name without extension, the
 * block or type kind, and the names the file refers to. Parse collects names from two places. The
 * first is every AttributeList directly under a recognized SW element: an instance-of name or
 * interface member data types. The second is every FlgNet network source under a compile unit:
 * called blocks and global-variable accesses. Elements are found with XPath unions built from
 * nodeNames, and each hit is reparsed as a standalone XElement before the helpers scan it.
 * SimpleParse sets only the type.
 */
using Siemens.Engineering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    public static class SimaticMLFileParser
    {
        public static FileBlockInfo Parse(string file, IEngineeringCompositionOrObject group)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);

            BlockInfo blockInfo =  new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = ".xml";
            blockInfo.Group = group;
            
            string files = Path.GetFileNameWithoutExtension(file);
            if (doc.DocumentElement != null)
            {
                GetTypeOfFile(doc, blockInfo);
                // Yields one alternative per nodeNames entry, for example
                // //SW.Blocks.OB/AttributeList|//SW.Blocks.FB/AttributeList and so on through all
                // eight names.
                string query = string.Join("|", nodeNames.Select(name => $"//{name}/AttributeList"));
                XmlNodeList nodes = doc.SelectNodes(query);
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        // Repeats are removed only within one node's set. AddRange appends as is,
                        // so a name found both here and in a network appears twice in
                        // Dependencies, and the resolver's dependency counts include such repeats.
                        blockInfo.Dependencies.AddRange(GetReferencedTypes(XElement.Parse(node.OuterXml)).ToList());
                    }
                }
                    
                // Selects the NetworkSource of each compile unit in the block's ObjectList;
                // networks elsewhere in the document are not read.
                string query2 = string.Join("|", nodeNames.Select(name => $"//{name}/ObjectList/SW.Blocks.CompileUnit/AttributeList/NetworkSource"));
                XmlNodeList blocks = doc.SelectNodes(query2);
                if (blocks != null)
                {
                    foreach (XmlNode network in blocks)
                    {
                        XElement flgNet = XElement.Parse(network.OuterXml);
                        blockInfo.Dependencies.AddRange(GetReferencedBlocks(flgNet));
                    }
                }
                return new FileBlockInfo(files, blockInfo);
            }
            return null;
        }

        public static FileBlockInfo SimpleParse(string file, IEngineeringCompositionOrObject group)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);

            BlockInfo blockInfo = new BlockInfo();
            blockInfo.Path = file;
            blockInfo.Extension = ".xml";
            blockInfo.Group = group;

            string files = Path.GetFileNameWithoutExtension(file);
            if (doc.DocumentElement != null)
            {
                GetTypeOfFile(doc, blockInfo);
               
                return new FileBlockInfo(files, blockInfo);
            }
            return null;
        }

        private static void GetTypeOfFile(XmlDocument doc, BlockInfo blockInfo)
        {
            string query = string.Join("|", nodeNames.Select(name => $"//{name}"));
            // Takes the first recognized element in document order. If there is none,
            // SelectSingleNode returns null and reading LocalName throws, which the resolver's
            // per-file catch reports as a skipped file.
            switch (doc.SelectSingleNode(query).LocalName)
            {
                case "SW.Blocks.OB":
                    blockInfo.Type = EnumType.Ob;
                    break;
                case "SW.Blocks.FB":
                    blockInfo.Type = EnumType.Fb;
                    break;
                case "SW.Blocks.FC":
                    blockInfo.Type = EnumType.Fc;
                    break;
                case "SW.Blocks.GlobalDB":
                    blockInfo.Type = EnumType.GlobalDb;
                    break;
                case "SW.Blocks.ArrayDB":
                    blockInfo.Type = EnumType.OtherDb;
                    break;
                case "SW.Blocks.InstanceDB":
                    blockInfo.Type = EnumType.InstanceDb;
                    break;
                case "SW.Types.PlcStruct":
                    blockInfo.Type = EnumType.Udt;
                    break;
                case "SW.Tags.PlcTagTable":
                    blockInfo.Type = EnumType.TagTable;
                    break;
            }
        }
        /// <summary>
        /// Drives all three XPath queries. Every name here has a case in GetTypeOfFile, so any
        /// matched element sets a type.
        /// </summary>
        private static readonly string[] nodeNames = new[] 
        { "SW.Blocks.OB", "SW.Blocks.FB", "SW.Blocks.FC", "SW.Blocks.GlobalDB", "SW.Blocks.ArrayDB", "SW.Blocks.InstanceDB", "SW.Types.PlcStruct", "SW.Tags.PlcTagTable" };
        private static HashSet<string> GetReferencedBlocks(XElement xAttribute)
        {
            // Namespace in {uri}name form for XName lookups. A network written with another FlgNet
            // namespace matches nothing here and contributes no names.
            string ns = "{http://www.siemens.com/automation/Openness/SW/NetworkSource/FlgNet/v4}";
            var dependencies = new HashSet<string>();

            XElement flgNet = xAttribute.Element($"{ns}FlgNet");
            if (flgNet != null)
            {
                XElement parts = flgNet.Element($"{ns}Parts");
                // Assumes Parts exists whenever FlgNet does; every Call element of the network is
                // read.
                foreach (XElement callElement in parts.Elements($"{ns}Call"))
                {
                    // The CallInfo Name attribute holds the called block's name.
                    XAttribute callName = callElement.Element($"{ns}CallInfo").Attribute("Name");
                    dependencies = evaluateDependencyXml(dependencies, callName.Value);
                }

                if (parts.Element($"{ns}Access") != null)
                {
                    // Scans all children of Parts and keeps only Access elements with
                    // GlobalVariable scope. The first Symbol Component is taken: for an access
                    // written as "Data".Speed that is "Data".
                    foreach (XElement symbol in parts.Elements())
                    {
                        if (symbol.Name == $"{ns}Access")
                        {
                            if (symbol.Attribute("Scope")?.Value == "GlobalVariable")
                            {
                                string symbolName = symbol.Element($"{ns}Symbol").Element($"{ns}Component").Attribute("Name").Value;
                                dependencies = evaluateDependencyXml(dependencies, symbolName);
                            }
                        }
                    }
                }
            }
            return dependencies;
        }

        private static HashSet<string> evaluateDependencyXml(HashSet<string> referencedTypes, string dependency)
        {
            // HashSet.Add already ignores repeats. The set is returned so callers can reassign it
            // in one expression.
            if (!referencedTypes.Contains(dependency))
            {
                referencedTypes.Add(dependency);
            }
            return referencedTypes;
        }

        private static HashSet<string> GetReferencedTypes(XElement xAttribute)
        {
            HashSet<string> dependencies = new HashSet<string>();
            // AttributeList children are unqualified, so plain names are used. When InstanceOfName
            // is present, the interface is not scanned at all.
            string instanceOf = xAttribute.Element(XName.Get("InstanceOfName"))?.Value;
            if (instanceOf != null)
            {
                dependencies = evaluateDependencyXml(dependencies, instanceOf);
            }

            var attributesInterface = xAttribute.Element(XName.Get("Interface"));
            if (attributesInterface != null && instanceOf == null)
            {
                // The first child of Interface is taken, and for each of its children the child
                // elements are handed on as members. An Interface with no child elements makes
                // First throw.
                IEnumerable<XElement> memberKeys = attributesInterface.Elements().First().Elements();
                foreach (XElement element in memberKeys)
                {
                    IEnumerable<XElement> members = element.Elements();
                    FindMemberTypes(dependencies, members);
                }
            }
            return dependencies;
        }

        private static void FindMemberTypes(HashSet<string> referencedTypes, IEnumerable<XElement> members)
        {
            foreach (XElement member in members)
            {
                // Only Member elements are examined and recursed into, which is how members of
                // nested structs are reached; other children are skipped.
                if (member.Name.LocalName == "Member")
                {
                    XAttribute memberDatatype = member.Attribute(XName.Get("Datatype"));
                    if (memberDatatype != null)
                    {
                        // Matches the serialized attribute text, where the quotes around a user
                        // type name are escaped as &quot;; a built-in type such as Int has no such
                        // quotes and does not match.
                        Regex rg = new Regex("\\\"&quot;(.+)&quot;\\\"");
                        string type = memberDatatype.Value;
                        string attribute = memberDatatype.ToString();
                        Match match = rg.Match(attribute);
                        if (match.Success)
                        {
                            type = match.Groups[1].Value;
                            referencedTypes = evaluateDependencyXml(referencedTypes, type);
                        }

                        // For arrays the regex above does not match, so the element type is taken
                        // from the quoted name after the bounds.
                        if (type.StartsWith("Array["))
                        {

                            // Example: Array[0..9] of "Motor" is cut at the first quote to
                            // "Motor", and the match captures Motor. Array[0..9] of Int has no
                            // quote: IndexOf gives -1, the substring is skipped, the match fails,
                            // and nothing is added.
                            int index = type.IndexOf('"');
                            if(index > 0)
                            {
                                type = type.Substring(index);
                            }
                            match = Regex.Match(type, "\"(.+)\"");
                            if (match.Success)
                            {
                                type = match.Groups[1].Value;
                                referencedTypes = evaluateDependencyXml(referencedTypes, type);
                            }
                        }
                    }

                    // Recurses so that members declared inside this member are checked as well.
                    FindMemberTypes(referencedTypes, member.Elements());
                }
            }
        }
    }
}
