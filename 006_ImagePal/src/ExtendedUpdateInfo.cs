/*
 * Wraps an update entry read from an XmlNode and adds UI state (selection, download),
 * supported-platform lists and related dependency, advisory and recommendation data. Every setter
 * for the state and related-data properties raises PropertyChanged so bound views refresh. Derived
 * read-only properties format the supported OS list and a tooltip, and parse Size and Id into
 * integers, falling back to null or 0 when parsing fails.
 */
using HPIAResources;
using ImageInfo;
using static ImageInfo.Solution;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;

namespace ImagePal
{
    public class ExtendedUpdateInfo : UpdateInfo, INotifyPropertyChanged
    {
        private bool isSelected;
        private bool isDownloaded;
        private IComponentDependency[] dependencies = null;
        private CDSPlusDoc[] advisories = null;
        private Recommendation[] supersedes = null;
        private List<Recommendation> recommendationList = null;

        /// <summary>
        /// Declared with new, so it hides any inherited member of the same name; only subscribers
        /// that reach the event through this type receive the notifications raised below.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        public ExtendedUpdateInfo(XmlNode item) : base(item) { }

        public List<String> SupportedProducts { get; set; }
        public List<OSInfo> SupportedOSList { get; set; }
        /// <summary>
        /// Returns an empty string when the list is null, the bare name for a single OS, and
        /// otherwise all names in quotes separated by newlines, for example "A\nB" wrapped in
        /// quotes for two entries; an empty list yields just two quote marks.
        /// </summary>
        public String SupportedOSString
        {
            get
            {
                var result = String.Empty;
                if (SupportedOSList != null)
                {
                    if (SupportedOSList.Count == 1)
                    {
                        return SupportedOSList.First().Name;
                    }
                    var arrayBegin = "\"";
                    var arrayEnd = "\"";
                    var arraySeparator = ";";
                    var lineSeparator = $"{arraySeparator} ";
                    // Holds ';', the space at the end of "; ", and '\n', which are the characters
                    // stripped from the end of the joined names.
                    var splitOn = new char[] { arraySeparator.ToCharArray().First(), lineSeparator.ToCharArray().Last(), "\n".ToCharArray().First() };
                    result = $"{string.Format($"{arrayBegin}")}";
                    foreach (var item in SupportedOSList)
                    {
                        result += string.Format("{0}\n", item.Name);
                    }
                    // Removes the trailing newline left by the loop, along with any trailing
                    // semicolons or spaces, before the closing quote is appended.
                    result = result.TrimEnd(splitOn);
                    result += $"{string.Format($"{arrayEnd}")}";
                }
                return result;
            }
        }

        public bool IsDriver { get; set; }

        /// <summary>
        /// Null when Size is empty or not a valid int, so callers can tell a missing size apart
        /// from zero.
        /// </summary>
        public int? SizeAsInt
        {
            get
            {
                int? size = null;
                int intSize = 0;
                if (!string.IsNullOrEmpty(Size) && int.TryParse(Size, out intSize))
                {
                    size = intSize;
                }

                return size;
            }
        }
        /// <summary>
        /// Starts from Name and adds a version line and a release-date line, each formatted from
        /// resource strings and added only when that value is non-empty.
        /// </summary>
        public String SolutionTooltip
        {
            get
            {
                var result = Name;
                if (!string.IsNullOrEmpty(Version))
                {
                    result += $"\n{String.Format(Strings.VERSION_FMT, Version)}";
                }
                if (!string.IsNullOrEmpty(DateReleased))
                {
                    result += $"\n{String.Format(Strings.RELEASED_DATE_FMT, DateReleased)}";
                }

                return result;
            }
        }
        public List<string> SupportedSystemIds { get; set; }
        public bool IsLatest { get; set; }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                // Raises the event on every assignment, even when the value is unchanged.
                isSelected = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsSelected)));
            }
        }

        public bool IsDownloaded
        {
            get { return isDownloaded; }
            set
            {
                isDownloaded = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsDownloaded)));
            }
        }

        public List<Recommendation> RecommendationList
        {
            get
            {
                // Created on first read so callers never get null from the getter; the getter
                // itself raises no change event.
                if (recommendationList == null)
                {
                    recommendationList = new List<Recommendation>();
                }
                return recommendationList;
            }
            set
            {
                recommendationList = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.RecommendationList)));
            }
        }

        public IComponentDependency[] Dependencies
        {
            get { return dependencies; }
            set
            {
                dependencies = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Dependencies)));
            }
        }

        public CDSPlusDoc[] Advisories
        {
            get { return advisories; }
            set
            {
                advisories = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Advisories)));
            }
        }

        public Recommendation[] SupersedesRecommendationList
        {
            get { return supersedes; }
            set
            {
                supersedes = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.SupersedesRecommendationList)));
            }
        }

        /// <summary>
        /// Returns 0 for an empty Id, an Id that becomes empty after trimming, or one that does not
        /// parse.
        /// </summary>
        public int IdAsInt
        {
            get
            {
                if (string.IsNullOrEmpty(this.Id))
                {
                    return 0;
                }

                // Lower-cases the Id, then strips spaces and the letters s and p from both ends,
                // so "SP12345" becomes "12345" and parses to 12345.
                var trimmedId = this.Id.ToLower().Trim(new char[] { ' ', 's', 'p' });
                var id = 0;
                if (trimmedId.Length < 1 || !int.TryParse(trimmedId, out id))
                {
                    return 0;
                }

                return id;
            }
        }
    }
}
