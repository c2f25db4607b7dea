// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds languages (project/library language settings) and multilingual texts.
using System.Globalization;
using System.Text;

namespace Siemens.Engineering
{
    /// <summary>A language; its culture name is its Name.</summary>
    public class Language : EngineeringObject
    {
        internal Language()
        {
        }

        public CultureInfo Culture => CultureInfo.GetCultureInfo(NameValue);
    }

    public class LanguageComposition : Composition<Language>
    {
        internal LanguageComposition()
        {
        }

        public Language Find(CultureInfo culture)
        {
            return culture == null ? null : Find(culture.Name);
        }
    }

    public class LanguageAssociation : Composition<Language>
    {
        internal LanguageAssociation()
        {
        }

        public Language Find(CultureInfo culture)
        {
            return culture == null ? null : Find(culture.Name);
        }
    }

    /// <summary>
    /// The languages of a project (or library): the project languages en-US, de-DE, fr-FR and zh-CN, of
    /// which en-US and de-DE are active; en-US is the reference and the editing language.
    /// </summary>
    public class LanguageSettings : EngineeringObject
    {
        internal LanguageSettings()
        {
            foreach (var culture in new[] { "en-US", "de-DE", "fr-FR", "zh-CN" })
            {
                Languages.CreateItem<Language>(culture);
            }
            foreach (var culture in new[] { "en-US", "de-DE" })
            {
                ActiveLanguages.CreateItem<Language>(culture);
            }
            Attributes["ReferenceLanguage"] = "en-US";
            Attributes["EditingLanguage"] = "en-US";
        }

        public LanguageComposition Languages => Composition<LanguageComposition>("Languages");

        public LanguageAssociation ActiveLanguages => Composition<LanguageAssociation>("ActiveLanguages");

        public Language ReferenceLanguage => Languages.Find(Get<string>("ReferenceLanguage"));

        public Language EditingLanguage => Languages.Find(Get<string>("EditingLanguage"));
    }

    /// <summary>A text in several languages: one item per culture.</summary>
    public class MultilingualText : EngineeringObject
    {
        internal MultilingualText()
        {
        }

        public MultilingualTextItemComposition Items => Composition<MultilingualTextItemComposition>("Items");

        internal string TextOf(CultureInfo culture)
        {
            return Items.Find(culture.Name)?.Text ?? string.Empty;
        }

        internal void SetText(CultureInfo culture, string text)
        {
            var item = Items.Find(culture.Name) ?? Items.CreateItem<MultilingualTextItem>(culture.Name);
            item.Set("Text", text);
        }

        /// <summary>The text of the culture as one cell of a tab-separated text file: backslash, tab and line breaks escaped.</summary>
        internal string CellOf(CultureInfo culture)
        {
            return TextOf(culture).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>Sets the text of the culture from a cell written by CellOf.</summary>
        internal void SetFromCell(CultureInfo culture, string cell)
        {
            var text = new StringBuilder();
            for (var i = 0; i < cell.Length; i++)
            {
                if (cell[i] == '\\' && i + 1 < cell.Length)
                {
                    i++;
                    text.Append(cell[i] == 't' ? '\t' : cell[i] == 'r' ? '\r' : cell[i] == 'n' ? '\n' : cell[i]);
                }
                else
                {
                    text.Append(cell[i]);
                }
            }
            SetText(culture, text.ToString());
        }
    }

    /// <summary>The text of one language; its Name is the culture name.</summary>
    public class MultilingualTextItem : EngineeringObject
    {
        internal MultilingualTextItem()
        {
            Attributes["Text"] = string.Empty;
        }

        public Language Language => new Language { NameValue = NameValue, Parent = this };

        public string Text => Get<string>("Text");
    }

    public class MultilingualTextItemComposition : Composition<MultilingualTextItem>
    {
        internal MultilingualTextItemComposition()
        {
        }
    }
}
