// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// This file holds the internal program model shared by blocks, types and external sources: the
// ST source text (.scl/.db/.awl/.udt and the .s7dcl documents), SimaticML XML, and the names an
// object refers to (for consistency and cross references).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.Library.Types;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW
{
    /// <summary>One interface member: name, data type (global types in quotes), start value, nested members.</summary>
    internal sealed class Sw1Member
    {
        internal string Name;
        internal string Datatype;
        internal string StartValue;
        internal readonly List<Sw1Member> Members = new List<Sw1Member>();
    }

    /// <summary>One interface section (Input, Output, InOut, Static, Temp, Constant, Return, None).</summary>
    internal sealed class Sw1Section
    {
        internal string Name;
        internal readonly List<Sw1Member> Members = new List<Sw1Member>();
    }

    /// <summary>A block or type as read from or written to a file.</summary>
    internal sealed class Sw1Unit
    {
        /// <summary>OB, FB, FC, GlobalDB, InstanceDB, ArrayDB or PlcStruct.</summary>
        internal string Kind;
        internal string Name;
        internal int Number;
        internal ProgrammingLanguage Language = ProgrammingLanguage.SCL;
        internal string InstanceOfName;
        internal string MemoryLayout = "Optimized";
        internal string Version = "0.1";
        internal readonly List<Sw1Section> Sections = new List<Sw1Section>();
        internal string Code = "";
        /// <summary>The compile units of a graphical block (LAD/FBD...), kept as SimaticML text.</summary>
        internal string Networks = "";
        internal bool IsType => Kind == "PlcStruct";
        internal bool IsDataBlock => Kind == "GlobalDB" || Kind == "InstanceDB" || Kind == "ArrayDB";
    }

    /// <summary>A name an object refers to, with how and where.</summary>
    internal sealed class Sw1Reference
    {
        internal string Name;
        internal string Access;
        internal string Location;
    }

    /// <summary>Reading and writing the XML files of exports and imports.</summary>
    internal static class Sw1Files
    {
        internal static void WriteXml(FileInfo path, XDocument document)
        {
            if (path.Exists)
            {
                throw new EngineeringException($"The file '{path.FullName}' already exists.");
            }
            path.Directory?.Create();
            document.Save(path.FullName);
        }
    }

    internal static class Sw1Code
    {
        internal const string InterfaceNamespace = "http://www.siemens.com/automation/Openness/SW/Interface/v5";
        internal const string StructuredTextNamespace = "http://www.siemens.com/automation/Openness/SW/NetworkSource/StructuredText/v3";
        internal const string StatementListNamespace = "http://www.siemens.com/automation/Openness/SW/NetworkSource/StatementList/v4";

        private static readonly string[] Keywords = { "ORGANIZATION_BLOCK", "FUNCTION_BLOCK", "FUNCTION", "DATA_BLOCK", "TYPE" };

        private static readonly Regex MemberLine = new Regex(
            "^(?<name>\"[^\"]+\"|[^\\s:{]+)\\s*(\\{[^}]*\\})?\\s*:\\s*(?<type>.+?)\\s*(:=\\s*(?<value>.+?))?\\s*;?\\s*$");

        private static readonly Regex QuotedName = new Regex("\"([^\"]+)\"");

        // ---------------------------------------------------------------- ST source text

        /// <summary>Reads every block/type unit of an ST source; a unit without its END line is an error.</summary>
        internal static List<Sw1Unit> ParseSource(string text, string extension)
        {
            var units = new List<Sw1Unit>();
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var i = 0;
            while (i < lines.Length)
            {
                var line = StripComment(lines[i]).Trim();
                var keyword = FirstWord(line);
                if (!Keywords.Contains(keyword))
                {
                    i++;
                    continue;
                }
                units.Add(ParseUnit(lines, ref i, keyword, line, extension));
            }
            return units;
        }

        private static Sw1Unit ParseUnit(string[] lines, ref int i, string keyword, string header, string extension)
        {
            var unit = new Sw1Unit();
            var rest = header.Substring(keyword.Length).Trim();
            var returnType = (string)null;
            if (rest.StartsWith("\"", StringComparison.Ordinal))
            {
                var end = rest.IndexOf('"', 1);
                unit.Name = end > 0 ? rest.Substring(1, end - 1) : rest.Trim('"');
                rest = end > 0 ? rest.Substring(end + 1).Trim() : "";
            }
            else
            {
                var name = rest.Split(new[] { ' ', ':' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                unit.Name = name;
                rest = rest.Substring(Math.Min(rest.Length, name.Length)).Trim();
            }
            if (string.IsNullOrEmpty(unit.Name))
            {
                throw new EngineeringException($"Line {i + 1}: {keyword} without a name.");
            }
            if (keyword == "FUNCTION" && rest.StartsWith(":", StringComparison.Ordinal))
            {
                returnType = rest.Substring(1).Trim().TrimEnd(';').Trim();
            }
            switch (keyword)
            {
                case "ORGANIZATION_BLOCK":
                    unit.Kind = "OB";
                    break;
                case "FUNCTION_BLOCK":
                    unit.Kind = "FB";
                    break;
                case "FUNCTION":
                    unit.Kind = "FC";
                    break;
                case "DATA_BLOCK":
                    unit.Kind = "GlobalDB";
                    break;
                default:
                    unit.Kind = "PlcStruct";
                    break;
            }
            unit.Language = unit.IsDataBlock ? ProgrammingLanguage.DB
                : string.Equals(extension, ".awl", StringComparison.OrdinalIgnoreCase) ? ProgrammingLanguage.AWL
                : ProgrammingLanguage.SCL;
            if (!string.IsNullOrEmpty(returnType) && !string.Equals(returnType, "Void", StringComparison.OrdinalIgnoreCase))
            {
                var section = new Sw1Section { Name = "Return" };
                section.Members.Add(new Sw1Member { Name = "Ret_Val", Datatype = returnType });
                unit.Sections.Add(section);
            }

            var endKeyword = "END_" + keyword;
            var code = (List<string>)null;
            i++;
            for (; i < lines.Length; i++)
            {
                var raw = lines[i];
                var line = StripComment(raw).Trim();
                if (FirstWord(line) == endKeyword)
                {
                    i++;
                    unit.Code = code == null ? "" : string.Join("\n", code).Trim('\n');
                    return unit;
                }
                if (code != null)
                {
                    code.Add(raw);
                    continue;
                }
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("{", StringComparison.Ordinal))
                {
                    if (line.IndexOf("S7_Optimized_Access", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        unit.MemoryLayout = line.IndexOf("'FALSE'", StringComparison.OrdinalIgnoreCase) >= 0 ? "Standard" : "Optimized";
                    }
                }
                else if (line.StartsWith("VERSION", StringComparison.OrdinalIgnoreCase))
                {
                    var colon = line.IndexOf(':');
                    unit.Version = colon >= 0 ? line.Substring(colon + 1).Trim() : unit.Version;
                }
                else if (line.StartsWith("VAR", StringComparison.OrdinalIgnoreCase))
                {
                    var section = new Sw1Section { Name = SectionOf(line, unit) };
                    i++;
                    section.Members.AddRange(ParseMembers(lines, ref i, "END_VAR"));
                    AddSection(unit, section);
                }
                else if (unit.IsType && line.StartsWith("STRUCT", StringComparison.OrdinalIgnoreCase))
                {
                    var section = new Sw1Section { Name = "None" };
                    i++;
                    section.Members.AddRange(ParseMembers(lines, ref i, "END_STRUCT"));
                    AddSection(unit, section);
                }
                else if (unit.IsDataBlock && line.StartsWith("\"", StringComparison.Ordinal))
                {
                    unit.Kind = "InstanceDB";
                    unit.InstanceOfName = line.Trim().TrimEnd(';').Trim().Trim('"');
                }
                else if (string.Equals(line, "BEGIN", StringComparison.OrdinalIgnoreCase))
                {
                    code = new List<string>();
                }
            }
            throw new EngineeringException($"{keyword} \"{unit.Name}\": the line {endKeyword} is missing.");
        }

        private static void AddSection(Sw1Unit unit, Sw1Section section)
        {
            var existing = unit.Sections.FirstOrDefault(s => s.Name == section.Name);
            if (existing != null)
            {
                existing.Members.AddRange(section.Members);
            }
            else
            {
                unit.Sections.Add(section);
            }
        }

        private static string SectionOf(string line, Sw1Unit unit)
        {
            var word = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (word[0].ToUpperInvariant())
            {
                case "VAR_INPUT":
                    return "Input";
                case "VAR_OUTPUT":
                    return "Output";
                case "VAR_IN_OUT":
                    return "InOut";
                case "VAR_TEMP":
                    return "Temp";
                default:
                    return word.Length > 1 && word[1].Equals("CONSTANT", StringComparison.OrdinalIgnoreCase) ? "Constant" : "Static";
            }
        }

        /// <summary>Reads member lines up to the end token (END_VAR or the outer END_STRUCT); i is left on the next line.</summary>
        private static List<Sw1Member> ParseMembers(string[] lines, ref int i, string endToken)
        {
            var root = new List<Sw1Member>();
            var stack = new Stack<List<Sw1Member>>();
            var current = root;
            for (; i < lines.Length; i++)
            {
                var line = StripComment(lines[i]).Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("END_STRUCT", StringComparison.OrdinalIgnoreCase) && stack.Count > 0)
                {
                    current = stack.Pop();
                    continue;
                }
                if (line.StartsWith(endToken, StringComparison.OrdinalIgnoreCase))
                {
                    return root;
                }
                var match = MemberLine.Match(line);
                // A declaration line that does not fit the member pattern is skipped without a
                // word in this stub, while TIA Portal stops with a syntax error when it generates
                // blocks from a source holding such a line.
                if (!match.Success)
                {
                    continue;
                }
                var member = new Sw1Member
                {
                    Name = match.Groups["name"].Value.Trim('"'),
                    Datatype = match.Groups["type"].Value.Trim(),
                    StartValue = match.Groups["value"].Success ? match.Groups["value"].Value.Trim() : null
                };
                current.Add(member);
                if (string.Equals(member.Datatype, "Struct", StringComparison.OrdinalIgnoreCase))
                {
                    member.Datatype = "Struct";
                    stack.Push(current);
                    current = member.Members;
                }
            }
            throw new EngineeringException($"The line {endToken} is missing.");
        }

        /// <summary>
        /// Only line comments starting with // are cut off here, while the SCL that TIA Portal
        /// reads also allows block comments in (* *), so in this stub such a comment stays part of
        /// the line it is on.
        /// </summary>
        private static string StripComment(string line)
        {
            var index = line.IndexOf("//", StringComparison.Ordinal);
            return index >= 0 ? line.Substring(0, index) : line;
        }

        private static string FirstWord(string line)
        {
            return line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        }

        /// <summary>The ST source text of a unit, in the shape the project's STFileParser reads.</summary>
        internal static string WriteSource(Sw1Unit unit, bool withCode)
        {
            var text = new StringBuilder();
            var keyword = KeywordOf(unit.Kind);
            var header = $"{keyword} \"{unit.Name}\"";
            if (unit.Kind == "FC")
            {
                var ret = unit.Sections.FirstOrDefault(s => s.Name == "Return")?.Members.FirstOrDefault();
                header += " : " + (ret?.Datatype ?? "Void");
            }
            text.Append(header).Append('\n');
            if (!unit.IsType)
            {
                text.Append("{ S7_Optimized_Access := '").Append(unit.MemoryLayout == "Standard" ? "FALSE" : "TRUE").Append("' }\n");
            }
            text.Append("VERSION : ").Append(unit.Version).Append('\n');
            if (unit.IsDataBlock)
            {
                text.Append("NON_RETAIN\n");
            }
            if (unit.Kind == "InstanceDB")
            {
                text.Append('"').Append(unit.InstanceOfName).Append("\"\n");
            }
            else if (unit.IsType)
            {
                text.Append("   STRUCT\n");
                foreach (var section in unit.Sections)
                {
                    WriteMembers(text, section.Members, "      ");
                }
                text.Append("   END_STRUCT;\n");
            }
            else
            {
                foreach (var section in unit.Sections.Where(s => s.Name != "Return"))
                {
                    text.Append("   ").Append(VarKeyword(section.Name, unit)).Append(" \n");
                    WriteMembers(text, section.Members, "      ");
                    text.Append("   END_VAR\n");
                }
            }
            text.Append('\n');
            if (!unit.IsType)
            {
                text.Append("BEGIN\n");
                if (withCode && !string.IsNullOrEmpty(unit.Code))
                {
                    text.Append(unit.Code).Append('\n');
                }
            }
            text.Append("END_").Append(keyword).Append("\n\n");
            return text.ToString();
        }

        private static void WriteMembers(StringBuilder text, IEnumerable<Sw1Member> members, string indent)
        {
            foreach (var member in members)
            {
                var name = Regex.IsMatch(member.Name, "^[A-Za-z_][A-Za-z0-9_]*$") ? member.Name : "\"" + member.Name + "\"";
                if (member.Datatype == "Struct")
                {
                    text.Append(indent).Append(name).Append(" : Struct\n");
                    WriteMembers(text, member.Members, indent + "   ");
                    text.Append(indent).Append("END_STRUCT;\n");
                    continue;
                }
                text.Append(indent).Append(name).Append(" : ").Append(member.Datatype);
                if (!string.IsNullOrEmpty(member.StartValue))
                {
                    text.Append(" := ").Append(member.StartValue);
                }
                text.Append(";\n");
            }
        }

        private static string KeywordOf(string kind)
        {
            switch (kind)
            {
                case "OB":
                    return "ORGANIZATION_BLOCK";
                case "FB":
                    return "FUNCTION_BLOCK";
                case "FC":
                    return "FUNCTION";
                case "PlcStruct":
                    return "TYPE";
                default:
                    return "DATA_BLOCK";
            }
        }

        private static string VarKeyword(string section, Sw1Unit unit)
        {
            switch (section)
            {
                case "Input":
                    return "VAR_INPUT";
                case "Output":
                    return "VAR_OUTPUT";
                case "InOut":
                    return "VAR_IN_OUT";
                case "Temp":
                    return "VAR_TEMP";
                case "Constant":
                    return "VAR CONSTANT";
                default:
                    return "VAR";
            }
        }

        // ---------------------------------------------------------------- SimaticML

        internal static XElement SectionsToXml(IEnumerable<Sw1Section> sections)
        {
            XNamespace ns = InterfaceNamespace;
            return new XElement(ns + "Sections",
                sections.Select(section => new XElement(ns + "Section", new XAttribute("Name", section.Name),
                    section.Members.Select(member => MemberToXml(ns, member)))));
        }

        private static XElement MemberToXml(XNamespace ns, Sw1Member member)
        {
            var element = new XElement(ns + "Member", new XAttribute("Name", member.Name), new XAttribute("Datatype", member.Datatype ?? ""));
            if (!string.IsNullOrEmpty(member.StartValue))
            {
                element.Add(new XElement(ns + "StartValue", member.StartValue));
            }
            element.Add(member.Members.Select(m => MemberToXml(ns, m)));
            return element;
        }

        internal static List<Sw1Section> SectionsFromXml(XElement sections)
        {
            var result = new List<Sw1Section>();
            if (sections == null)
            {
                return result;
            }
            foreach (var sectionElement in sections.Elements().Where(e => e.Name.LocalName == "Section"))
            {
                var section = new Sw1Section { Name = (string)sectionElement.Attribute("Name") ?? "None" };
                section.Members.AddRange(MembersFromXml(sectionElement));
                result.Add(section);
            }
            return result;
        }

        private static IEnumerable<Sw1Member> MembersFromXml(XElement parent)
        {
            foreach (var element in parent.Elements().Where(e => e.Name.LocalName == "Member"))
            {
                var member = new Sw1Member
                {
                    Name = (string)element.Attribute("Name"),
                    Datatype = (string)element.Attribute("Datatype"),
                    StartValue = element.Elements().FirstOrDefault(e => e.Name.LocalName == "StartValue")?.Value
                };
                member.Members.AddRange(MembersFromXml(element));
                yield return member;
            }
        }

        /// <summary>A SimaticML document of the unit, in the shape the project's SimaticMLFileParser reads.</summary>
        internal static XDocument WriteXml(Sw1Unit unit, ExportOptions options, bool isKnowHowProtected, bool isConsistent)
        {
            var attributes = new XElement("AttributeList");
            if (!string.IsNullOrEmpty(unit.InstanceOfName))
            {
                attributes.Add(new XElement("InstanceOfName", unit.InstanceOfName));
            }
            attributes.Add(new XElement("Interface", SectionsToXml(unit.Sections)));
            if ((options & ExportOptions.WithReadOnly) != 0)
            {
                attributes.Add(new XElement("IsConsistent", isConsistent ? "true" : "false"));
                attributes.Add(new XElement("IsKnowHowProtected", isKnowHowProtected ? "true" : "false"));
            }
            if (!unit.IsType)
            {
                attributes.Add(new XElement("MemoryLayout", unit.MemoryLayout));
            }
            attributes.Add(new XElement("Name", unit.Name));
            if (!unit.IsType)
            {
                attributes.Add(new XElement("Number", unit.Number.ToString(CultureInfo.InvariantCulture)));
                attributes.Add(new XElement("ProgrammingLanguage", LanguageText(unit.Language)));
            }
            if ((options & ExportOptions.WithDefaults) != 0)
            {
                attributes.Add(new XElement("HeaderVersion", unit.Version));
            }
            var element = new XElement((unit.IsType ? "SW.Types." : "SW.Blocks.") + unit.Kind, new XAttribute("ID", "0"), attributes);
            if (!isKnowHowProtected)
            {
                var objectList = new XElement("ObjectList");
                var id = 1;
                if (!string.IsNullOrEmpty(unit.Code))
                {
                    var awl = unit.Language == ProgrammingLanguage.AWL;
                    XNamespace ns = awl ? StatementListNamespace : StructuredTextNamespace;
                    objectList.Add(new XElement("SW.Blocks.CompileUnit", new XAttribute("ID", (id++).ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("CompositionName", "CompileUnits"),
                        new XElement("AttributeList",
                            new XElement("NetworkSource", new XElement(ns + (awl ? "StatementList" : "StructuredText"), unit.Code)),
                            new XElement("ProgrammingLanguage", LanguageText(unit.Language)))));
                }
                if (!string.IsNullOrEmpty(unit.Networks))
                {
                    foreach (var compileUnit in XElement.Parse(unit.Networks).Elements())
                    {
                        compileUnit.SetAttributeValue("ID", (id++).ToString(CultureInfo.InvariantCulture));
                        objectList.Add(compileUnit);
                    }
                }
                if (objectList.HasElements)
                {
                    element.Add(objectList);
                }
            }
            // The Engineering version is fixed at V21 in this stub, while TIA Portal writes the
            // version of the Portal that runs the export.
            return new XDocument(new XElement("Document", new XElement("Engineering", new XAttribute("version", "V21")), element));
        }

        /// <summary>Reads the first block or type of a SimaticML document; null when it holds none.</summary>
        internal static Sw1Unit ReadXml(XDocument document)
        {
            var element = document.Descendants().FirstOrDefault(e =>
                (e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal) && e.Name.LocalName != "SW.Blocks.CompileUnit")
                || e.Name.LocalName == "SW.Types.PlcStruct");
            if (element == null)
            {
                return null;
            }
            var unit = new Sw1Unit { Kind = element.Name.LocalName.Substring(element.Name.LocalName.LastIndexOf('.') + 1) };
            var attributes = element.Element("AttributeList") ?? new XElement("AttributeList");
            unit.Name = (string)attributes.Element("Name");
            int.TryParse((string)attributes.Element("Number"), NumberStyles.Integer, CultureInfo.InvariantCulture, out unit.Number);
            unit.Language = unit.IsDataBlock ? ProgrammingLanguage.DB : ParseLanguage((string)attributes.Element("ProgrammingLanguage"));
            unit.InstanceOfName = (string)attributes.Element("InstanceOfName");
            unit.MemoryLayout = (string)attributes.Element("MemoryLayout") ?? unit.MemoryLayout;
            unit.Version = (string)attributes.Element("HeaderVersion") ?? unit.Version;
            unit.Sections.AddRange(SectionsFromXml(attributes.Element("Interface")?.Elements().FirstOrDefault()));
            var code = new List<string>();
            var networks = new XElement("ObjectList");
            foreach (var compileUnit in element.Element("ObjectList")?.Elements("SW.Blocks.CompileUnit") ?? Enumerable.Empty<XElement>())
            {
                var source = compileUnit.Element("AttributeList")?.Element("NetworkSource")?.Elements().FirstOrDefault();
                if (source != null && (source.Name.LocalName == "StructuredText" || source.Name.LocalName == "StatementList") && !source.HasElements)
                {
                    code.Add(source.Value);
                }
                else
                {
                    networks.Add(new XElement(compileUnit));
                }
            }
            unit.Code = string.Join("\n", code);
            unit.Networks = networks.HasElements ? networks.ToString(SaveOptions.DisableFormatting) : "";
            if (string.IsNullOrEmpty(unit.Name))
            {
                throw new EngineeringException("The file names no block or type (AttributeList/Name is missing).");
            }
            return unit;
        }

        internal static string LanguageText(ProgrammingLanguage language)
        {
            return language == ProgrammingLanguage.AWL ? "STL" : language.ToString();
        }

        internal static ProgrammingLanguage ParseLanguage(string text)
        {
            if (string.Equals(text, "STL", StringComparison.OrdinalIgnoreCase))
            {
                return ProgrammingLanguage.AWL;
            }
            return Enum.TryParse(text, true, out ProgrammingLanguage language) ? language : ProgrammingLanguage.LAD;
        }

        // ---------------------------------------------------------------- objects <-> units

        internal static Sw1Unit ToUnit(PlcBlock block)
        {
            var unit = new Sw1Unit
            {
                Kind = block.GetType().Name,
                Name = block.Name,
                Number = block.Get<int>("Number"),
                Language = block.ProgrammingLanguage,
                InstanceOfName = block.Get<string>("InstanceOfName"),
                MemoryLayout = block.Get("MemoryLayout", "Optimized"),
                Version = block.Get("HeaderVersion", "0.1"),
                Code = block.Get("Code", ""),
                Networks = block.Get("Networks", "")
            };
            unit.Sections.AddRange(ReadSections(block));
            return unit;
        }

        internal static Sw1Unit ToUnit(PlcType type)
        {
            var unit = new Sw1Unit { Kind = "PlcStruct", Name = type.Name, Version = type.Get("HeaderVersion", "0.1") };
            unit.Sections.AddRange(ReadSections(type));
            return unit;
        }

        internal static List<Sw1Section> ReadSections(EngineeringObject item)
        {
            var text = item.Get<string>("Interface");
            return string.IsNullOrEmpty(text) ? new List<Sw1Section>() : SectionsFromXml(XElement.Parse(text));
        }

        /// <summary>Writes the unit's content into the object's attributes.</summary>
        internal static void Fill(EngineeringObject item, Sw1Unit unit)
        {
            item.Attributes["Name"] = unit.Name;
            item.Attributes["Interface"] = SectionsToXml(unit.Sections).ToString(SaveOptions.DisableFormatting);
            item.Attributes["HeaderVersion"] = unit.Version;
            item.Attributes["IsKnowHowProtected"] = false;
            if (unit.IsType)
            {
                return;
            }
            item.Attributes["Number"] = unit.Number;
            item.Attributes["ProgrammingLanguage"] = unit.Language;
            item.Attributes["MemoryLayout"] = unit.MemoryLayout;
            item.Attributes["Code"] = unit.Code ?? "";
            item.Attributes["Networks"] = unit.Networks ?? "";
            if (!string.IsNullOrEmpty(unit.InstanceOfName))
            {
                item.Attributes["InstanceOfName"] = unit.InstanceOfName;
            }
        }

        /// <summary>A new block object of the unit's kind (not yet placed).</summary>
        internal static PlcBlock NewBlock(Sw1Unit unit)
        {
            PlcBlock block;
            switch (unit.Kind)
            {
                case "OB":
                    block = new OB();
                    break;
                case "FB":
                    block = new FB();
                    break;
                case "FC":
                    block = new FC();
                    break;
                case "InstanceDB":
                    block = new InstanceDB();
                    break;
                case "ArrayDB":
                    block = new ArrayDB();
                    break;
                case "GlobalDB":
                    block = new GlobalDB();
                    break;
                default:
                    throw new EngineeringException($"'{unit.Name}' is a {unit.Kind}, not a block.");
            }
            Fill(block, unit);
            return block;
        }

        internal static PlcType NewType(Sw1Unit unit)
        {
            if (!unit.IsType)
            {
                throw new EngineeringException($"'{unit.Name}' is a {unit.Kind}, not a PLC data type.");
            }
            var type = new PlcType();
            Fill(type, unit);
            return type;
        }

        /// <summary>The PLC software (or the topmost owner) that holds the object: the scope of names.</summary>
        internal static EngineeringObject Scope(EngineeringObject item)
        {
            var software = item.Ancestor<PlcSoftware>();
            if (software != null)
            {
                return software;
            }
            var top = item;
            while (top.Parent is EngineeringObject parent)
            {
                top = parent;
            }
            return top;
        }

        /// <summary>
        /// Places a block or type in the composition; one of the same kind and name in the scope is replaced only
        /// when allowed. A block gets a number that is free in its family.
        /// </summary>
        internal static T Place<T>(Composition<T> target, T item, bool replace) where T : EngineeringObject
        {
            var existing = Scope(target.Owner).Descendants().OfType<T>().FirstOrDefault(other => other.NameValue == item.NameValue);
            if (existing != null && !replace)
            {
                throw new EngineeringException($"A {(item is PlcType ? "PLC data type" : "block")} with the name '{item.NameValue}' already exists.");
            }
            if (existing != null && !target.Contains(existing))
            {
                existing.RemoveFromParent();
            }
            if (item is PlcBlock block)
            {
                block.Attributes["Number"] = FreeNumber(target.Owner, block, existing as PlcBlock);
            }
            return target.Add(item);
        }

        /// <summary>Places the copy made from a master copy or a library type version; no copy of the kind is refused with the message.</summary>
        internal static T PlaceCopy<T>(Composition<T> target, EngineeringObject copy, string message) where T : EngineeringObject
        {
            if (!(copy is T item))
            {
                throw new EngineeringException(message);
            }
            return Place(target, item, false);
        }

        /// <summary>
        /// For an import into the owner's scope: refuses the block or type when a name it refers to (other than its
        /// own) names no object of the scope, unless IgnoreMissingReferencedObjects is set or there is no owner.
        /// </summary>
        internal static void CheckReferences(EngineeringObject owner, EngineeringObject item, SWImportOptions options)
        {
            if ((options & SWImportOptions.IgnoreMissingReferencedObjects) != 0 || owner == null)
            {
                return;
            }
            var names = new HashSet<string>(Scope(owner).Descendants().Where(IsReferenceable).Select(o => o.NameValue));
            var missing = References(item).Select(r => r.Name).Where(n => n != item.NameValue && !names.Contains(n)).Distinct().ToList();
            if (missing.Count > 0)
            {
                throw new EngineeringException((item is PlcType ? $"PLC data type '{item.NameValue}': referenced types" : $"Block '{item.NameValue}': referenced objects")
                    + $" are missing: {string.Join(", ", missing)}.");
            }
        }

        private static int FreeNumber(EngineeringObject owner, PlcBlock block, PlcBlock replaced)
        {
            var family = block is DataBlock ? "DB" : block.GetType().Name;
            var used = new HashSet<int>(Scope(owner).Descendants().OfType<PlcBlock>()
                .Where(b => b != replaced && b != block && (b is DataBlock ? "DB" : b.GetType().Name) == family)
                .Select(b => b.Number));
            var number = block.Number;
            if (number > 0 && !used.Contains(number))
            {
                return number;
            }
            number = 1;
            while (used.Contains(number))
            {
                number++;
            }
            return number;
        }

        /// <summary>The services of a block or type: those of every PLC object, and the info of a library type instance.</summary>
        internal static object CreateService(EngineeringObject item, Type serviceType)
        {
            if (serviceType == typeof(LibraryTypeInstanceInfo))
            {
                return item.Attributes.ContainsKey(LibraryTypeVersion.InstanceAttribute) ? new LibraryTypeInstanceInfo(item) : null;
            }
            return Sw2Objects.CreateService(item, serviceType, true);
        }

        /// <summary>The owner's group property (BlockGroup, TypeGroup...) of the nearest owner that has one.</summary>
        internal static T OwnerGroup<T>(EngineeringObject item, string propertyName) where T : class
        {
            for (IEngineeringObject current = item; current != null; current = current.Parent)
            {
                var property = current.GetType().GetProperty(propertyName);
                if (property != null && typeof(T).IsAssignableFrom(property.PropertyType))
                {
                    return property.GetValue(current) as T;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- documents (.s7dcl/.s7res)

        internal static void WriteDocuments(Sw1Unit unit, DirectoryInfo directory, string name, bool withCode)
        {
            directory.Create();
            var declaration = Path.Combine(directory.FullName, name + ".s7dcl");
            var resources = Path.Combine(directory.FullName, name + ".s7res");
            if (File.Exists(declaration) || File.Exists(resources))
            {
                throw new EngineeringException($"The document '{name}' already exists in '{directory.FullName}'.");
            }
            File.WriteAllText(declaration, WriteSource(unit, withCode));
            var resource = new XElement("Resources",
                new XElement("Name", unit.Name),
                new XElement("Number", unit.Number.ToString(CultureInfo.InvariantCulture)),
                new XElement("ProgrammingLanguage", LanguageText(unit.Language)));
            if (withCode && !string.IsNullOrEmpty(unit.Networks))
            {
                resource.Add(XElement.Parse(unit.Networks));
            }
            new XDocument(resource).Save(resources);
        }

        internal static List<Sw1Unit> ReadDocuments(DirectoryInfo directory, string name)
        {
            var declaration = Path.Combine(directory.FullName, name + ".s7dcl");
            if (!File.Exists(declaration))
            {
                throw new EngineeringException($"The document '{declaration}' does not exist.");
            }
            var units = ParseSource(File.ReadAllText(declaration), ".s7dcl");
            var resources = Path.Combine(directory.FullName, name + ".s7res");
            if (File.Exists(resources) && units.Count > 0)
            {
                var resource = XDocument.Load(resources).Root;
                var unit = units[0];
                int.TryParse((string)resource?.Element("Number"), NumberStyles.Integer, CultureInfo.InvariantCulture, out unit.Number);
                var language = (string)resource?.Element("ProgrammingLanguage");
                if (!unit.IsDataBlock && !unit.IsType && language != null)
                {
                    unit.Language = ParseLanguage(language);
                }
                var networks = resource?.Element("ObjectList");
                unit.Networks = networks != null ? networks.ToString(SaveOptions.DisableFormatting) : "";
            }
            return units;
        }

        // ---------------------------------------------------------------- references

        private static readonly string[] ReferenceableTypes = { "PlcTag", "PlcUserConstant", "PlcSystemConstant", "TechnologicalInstanceDB" };

        /// <summary>Objects that other objects can refer to by name: blocks, types, tags, constants, technology objects.</summary>
        internal static bool IsReferenceable(EngineeringObject item)
        {
            return item is PlcBlock || item is PlcType || ReferenceableTypes.Contains(item.GetType().Name);
        }

        /// <summary>The global names the object refers to: instance-of, quoted member types, quoted names in code, calls and global accesses in networks.</summary>
        internal static List<Sw1Reference> References(EngineeringObject item)
        {
            var references = new List<Sw1Reference>();
            if (item is PlcBlock || item is PlcType)
            {
                var instanceOf = item.Get<string>("InstanceOfName");
                if (!string.IsNullOrEmpty(instanceOf))
                {
                    references.Add(new Sw1Reference { Name = instanceOf, Access = "Instance", Location = "Header" });
                }
                foreach (var section in ReadSections(item))
                {
                    AddMemberReferences(references, section.Members, section.Name);
                }
                var code = item.Get("Code", "").Replace("\r\n", "\n").Split('\n');
                for (var line = 0; line < code.Length; line++)
                {
                    foreach (Match match in QuotedName.Matches(StripComment(code[line])))
                    {
                        references.Add(new Sw1Reference { Name = match.Groups[1].Value, Access = "Use", Location = "Code line " + (line + 1) });
                    }
                }
                var networks = item.Get("Networks", "");
                if (!string.IsNullOrEmpty(networks))
                {
                    var network = 0;
                    foreach (var compileUnit in XElement.Parse(networks).Elements())
                    {
                        network++;
                        foreach (var callInfo in compileUnit.Descendants().Where(e => e.Name.LocalName == "CallInfo"))
                        {
                            references.Add(new Sw1Reference { Name = (string)callInfo.Attribute("Name"), Access = "Call", Location = "Network " + network });
                        }
                        foreach (var access in compileUnit.Descendants().Where(e => e.Name.LocalName == "Access" && (string)e.Attribute("Scope") == "GlobalVariable"))
                        {
                            var component = access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Component");
                            references.Add(new Sw1Reference { Name = (string)component?.Attribute("Name"), Access = "Access", Location = "Network " + network });
                        }
                    }
                }
            }
            else
            {
                foreach (var attribute in item.Attributes.Where(a => a.Key != "Name" && a.Value is string))
                {
                    if (attribute.Key.IndexOf("Type", StringComparison.OrdinalIgnoreCase) >= 0 || attribute.Key == "InstanceOfName")
                    {
                        var value = ((string)attribute.Value).Trim();
                        var match = QuotedName.Match(value);
                        var name = match.Success ? match.Groups[1].Value : value;
                        if (name.Length > 0)
                        {
                            references.Add(new Sw1Reference { Name = name, Access = "Type", Location = attribute.Key });
                        }
                    }
                }
            }
            references.RemoveAll(r => string.IsNullOrEmpty(r.Name));
            return references;
        }

        private static void AddMemberReferences(List<Sw1Reference> references, IEnumerable<Sw1Member> members, string location)
        {
            foreach (var member in members)
            {
                var match = QuotedName.Match(member.Datatype ?? "");
                if (match.Success)
                {
                    references.Add(new Sw1Reference { Name = match.Groups[1].Value, Access = "Type", Location = location + "." + member.Name });
                }
                AddMemberReferences(references, member.Members, location + "." + member.Name);
            }
        }

        /// <summary>Every quoted or instance-of name of a block or type names an object of its scope.</summary>
        internal static bool IsConsistent(EngineeringObject item)
        {
            var names = new HashSet<string>(Scope(item).Descendants().Where(IsReferenceable).Select(o => o.NameValue));
            return References(item).All(r => names.Contains(r.Name));
        }
    }
}
