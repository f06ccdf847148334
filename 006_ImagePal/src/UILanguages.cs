/*
 * Maps between localized language menu captions, culture names and numeric language ids by
 * searching a static table in order. ToCulture turns a chosen caption into a culture name and
 * falls back to the first table entry. IsCurrentLanguage checks whether a caption belongs to a
 * given culture. GetCurrentLangId looks up the current thread's culture and returns 0 when it has
 * no exact entry.
 */
using System;
using System.Windows.Media.TextFormatting;

namespace ImagePal
{
    class UILanguages
    {
        /// <summary>
        /// One table row: the caption shown in the menu, the culture name that is compared without
        /// regard to case, and the id returned by GetCurrentLangId.
        /// </summary>
        private struct LangInfo
        {
            public string MenuText { get; set; }
            public string CultureName { get; set; }
            public int LangId { get; set; }
        }
        /// <summary>
        /// Captions are compared with ==, which is ordinal and case-sensitive, and the first match
        /// wins. A caption not in the table, including null, gets the culture of entry 0, which is
        /// "en".
        /// </summary>
        internal static string ToCulture(string menuText)
        {
            LangInfo[] langs = Languages;

            int lastLang = langs.Length - 1;
            for (int i = 0; i <= lastLang; i++)
            {
                if (langs[i].MenuText == menuText)
                {
                    return langs[i].CultureName;
                }
            }

            // return the first (default) language
            return langs[0].CultureName;
        }

        /// <summary>
        /// Matches an exact culture ignoring case, or that culture followed by a hyphen. So "de-AT"
        /// matches "de", while "pt-PT" does not match "pt-BR". A null cultureName throws once a
        /// caption matches.
        /// </summary>
        internal static bool IsCurrentLanguage(string menuText, string cultureName)
        {
            bool retVal = false;
            LangInfo[] langs = Languages;

            int lastLang = langs.Length - 1;
            for (int i = 0; i <= lastLang; i++)
            {
                if (menuText == langs[i].MenuText)
                {
                    // assumed language on the w10 OS is the one that begins with the culture name
                    if (0 == string.Compare(cultureName, langs[i].CultureName, true) ||
                        cultureName.StartsWith(langs[i].CultureName + "-", StringComparison.OrdinalIgnoreCase))
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// There is no hyphen-prefix rule here, so "en-US" finds no entry and returns 0, not
        /// English's id.
        /// </summary>
        internal static int GetCurrentLangId()
        {
            int retVal = 0;
            LangInfo[] langs = Languages;

            int lastLang = langs.Length - 1;
            for (int i = 0; i <= lastLang; i++)
            {
                if (0 == string.Compare(langs[i].CultureName, System.Threading.Thread.CurrentThread.CurrentCulture.Name, true))
                {
                    retVal = langs[i].LangId;
                    break;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Order matters: entry 0 is the fallback for ToCulture.
        /// </summary>
        private static LangInfo[] Languages = new LangInfo[] {
            // Language Menu text, CultureName, LangID
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_ENGLISH_MENU, CultureName ="en", LangId =0x0c09},
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_GERMAN_MENU   , CultureName = "de", LangId = 0x0c07 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_SPANISH_MENU   , CultureName = "es", LangId = 0x2c0a } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_FRENCH_MENU   , CultureName = "fr", LangId = 0x040c } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_ITALIAN_MENU   , CultureName = "it", LangId = 0x0410 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_JAPANESE_MENU   , CultureName = "ja", LangId = 0x0411 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_KOREAN_MENU   , CultureName = "ko", LangId = 0x0412 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_PORTUGUESE_BRAZIL_MENU   , CultureName = "pt-BR", LangId = 0x0416 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_RUSSIAN_MENU   , CultureName = "ru", LangId = 0x0419 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_CHINESE_SIMPLIFIED_MENU   , CultureName = "zh-HANS", LangId = 0x0004 } ,
            new LangInfo { MenuText = HPIAResources.Strings.LANGUAGE_CHINESE_TRADITIONAL_MENU   , CultureName = "zh-HANT", LangId = 0x0404 } ,
        };
    }
}
