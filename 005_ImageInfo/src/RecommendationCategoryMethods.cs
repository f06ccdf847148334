/*
 * Converts between RecommendationCategory values and their localized display strings, and maps CVA
 * category text to a category. RecommendationCategoryList builds its display list and its reverse
 * lookup from ToLocalizedString, so both follow whatever text that method returns for each value.
 * RecommendationCategoryMethods also compares strings against a category's display text and holds
 * the ordered key table used to match CVA categories by name or prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml.Serialization;

namespace ImageInfo
{
    public static class RecommendationCategoryList
    {
        /// <summary>
        /// Cache filled by the first ToArray call and never rebuilt.
        /// </summary>
        private static List<string> Categories;

        /// <summary>
        /// The list is built once on first call and cached; each call returns a fresh array copy.
        /// None and Total are left out. Strings are resolved at the first call, so a later UI culture change
        /// is not reflected.
        /// </summary>
        public static string[] ToArray()
        {
            if (Categories == null)
            {
                var categories = Enum.GetValues(typeof(RecommendationCategory)).Cast<RecommendationCategory>();
                Categories = new List<string>();
                foreach (var cat in categories)
                {
                    if (cat == RecommendationCategory.None || cat == RecommendationCategory.Total) continue;
                    Categories.Add(cat.ToLocalizedString());
                }
            }
            return Categories.ToArray();
        }

        /// <summary>
        /// Scans values in declaration order, skipping None, and returns the first whose display
        /// text equals the input exactly; no match gives None. Values with no display text, Total
        /// among them, return an empty string, so an empty input maps to the first such value
        /// instead of None.
        /// </summary>
        public static RecommendationCategory ToEnum(string localizedString)
        {
            foreach (RecommendationCategory cat in Enum.GetValues(typeof(RecommendationCategory)))
            {
                if (cat == RecommendationCategory.None) continue;
                if (cat.ToLocalizedString() == localizedString)
                {
                    return cat;
                }
            }
            return RecommendationCategory.None;
        }
    }

    public static class RecommendationCategoryMethods
    {
        /// <summary>
        /// Looked up in this order, and the first match wins; several keys share one category. Keys
        /// hold no spaces because spaces in the input are removed before comparing.
        /// </summary>
        private readonly static CVACategoryMap[] CvaCategoryMapList = new[]
        {
            new CVACategoryMap("Driver", RecommendationCategory.Drivers),
            new CVACategoryMap("WorkstationISVCertifiedDrivers", RecommendationCategory.Drivers),
            new CVACategoryMap("Software", RecommendationCategory.Software),
            new CVACategoryMap("Diagnostic", RecommendationCategory.Software),
            new CVACategoryMap("Manageability-Tools", RecommendationCategory.Software),
            new CVACategoryMap("OperatingSystem-EnhancementsAndQfes", RecommendationCategory.Software),
            new CVACategoryMap("OSEnhancement", RecommendationCategory.Software),
            new CVACategoryMap("Utility", RecommendationCategory.Software),
            new CVACategoryMap("Firmware", RecommendationCategory.Firmware),
            new CVACategoryMap("ROMPAQ", RecommendationCategory.Firmware),
            new CVACategoryMap("BIOS", RecommendationCategory.BIOS),
            new CVACategoryMap("Manageability-DriverPack", RecommendationCategory.DriverPack),
            new CVACategoryMap("Dock", RecommendationCategory.Accessories),
        };

        /// <summary>
        /// None, Total and any other value without a case give an empty string. The TPM label is a
        /// fixed literal, not a resource string.
        /// </summary>
        public static string ToLocalizedString(this RecommendationCategory cat)
        {
            switch (cat)
            {
                case RecommendationCategory.WinPEDriverPack: return HPIAResources.Strings.WINPE_DRIVER_PACK;
                case RecommendationCategory.BIOSPassword: return HPIAResources.Strings.BIOS_PASSWORD;
                case RecommendationCategory.TPMPrep: return HPIAResources.Strings.STEP_TITLE_PREPARE_TPM;
                case RecommendationCategory.BIOS: return HPIAResources.Strings.BIOS;
                case RecommendationCategory.BIOSSettings: return HPIAResources.Strings.TAB_BIOS_SETTINGS;
                case RecommendationCategory.TPM: return "TPM";
                case RecommendationCategory.DriverPack: return HPIAResources.Strings.DRIVER_PACK;
                case RecommendationCategory.Drivers: return HPIAResources.Strings.DRIVERS;
                case RecommendationCategory.DPBDrivers: return HPIAResources.Strings.CATEGORY_DPBDRIVERS;
                case RecommendationCategory.NonDPBDrivers: return HPIAResources.Strings.CATEGORY_NONDPBDRIVERS;
                case RecommendationCategory.QFEs: return HPIAResources.Strings.QFES;
                case RecommendationCategory.Software: return HPIAResources.Strings.SOFTWARE;
                case RecommendationCategory.Firmware: return HPIAResources.Strings.FIRMWARE;
                case RecommendationCategory.Accessories: return HPIAResources.Strings.ACCESSORIES;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Uses a plain == comparison, so the match is ordinal and case-sensitive.
        /// </summary>
        public static bool IsEqualTo(this string localizedString, RecommendationCategory cat)
        {
            return localizedString == cat.ToLocalizedString();
        }

        /// <summary>
        /// Returns false when no categories are passed.
        /// </summary>
        public static bool IsAny(this string localizedString, params RecommendationCategory[] cats)
        {
            foreach (var cat in cats)
            {
                if (localizedString == cat.ToLocalizedString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// After spaces are removed, a key matches when it equals the text ignoring case, or when
        /// the text starts with the key plus a hyphen. For example, "Manageability - Tools" becomes
        /// "Manageability-Tools" and matches that key directly, while "Driver-Audio" matches
        /// "Driver" by prefix. No match gives the enum's zero value, and a null input throws from
        /// Replace.
        /// </summary>
        public static RecommendationCategory CvaCategoryToRecommendationCategory(this string cvaCategory)
        {
            cvaCategory = cvaCategory.Replace(" ", string.Empty);

            return CvaCategoryMapList.Where(cvaCatMap => string.Compare(cvaCategory, cvaCatMap.CVACategory, StringComparison.CurrentCultureIgnoreCase) == 0 || cvaCategory.IndexOf(cvaCatMap.CVACategory + "-", 0, StringComparison.CurrentCultureIgnoreCase) == 0)
                                           .Select(cvaCatMap => cvaCatMap.RecommendationCategory).FirstOrDefault();
        }

        // Structure to assist with parsing CVA categories
        private struct CVACategoryMap
        {
            public readonly string CVACategory;
            public readonly RecommendationCategory RecommendationCategory;

            public CVACategoryMap(string cvaCat, RecommendationCategory recCat)
            {
                CVACategory = cvaCat;
                RecommendationCategory = recCat;
            }
        }
    }
}
