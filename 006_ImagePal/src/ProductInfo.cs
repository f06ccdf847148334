using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Command;
using ImageInfo;

namespace ImagePal
{
    /// <summary>
    /// A product of the supported platform list or of My Products: its system ids and the OSes it
    /// supports, with the check states the product lists show. Kept in the settings as XML.
    /// </summary>
    public class ProductInfo : INotifyPropertyChanged
    {
        private bool? _isSelected = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string ProductID { get; set; }
        public string SystemFamily { get; set; }
        public bool DPBCompliant { get; set; }
        public List<string> SystemIdList { get; set; } = new List<string>();
        public List<OSInfo> OSList { get; set; } = new List<OSInfo>();

        /// <summary>
        /// Checked, unchecked, or partly checked (null). Checking or unchecking also checks or
        /// unchecks every OS of the product; the partly checked state leaves them.
        /// </summary>
        public bool? IsSelected
        {
            get { return _isSelected; }
            set
            {
                SetIsSelectedWithoutToggle(value);
                if (value.HasValue)
                {
                    OSList.ForEach(os => os.IsSelected = value.Value);
                }
            }
        }

        /// <summary>The OSes that are checked.</summary>
        [XmlIgnore]
        public List<OSInfo> SelectedOSList => OSList.Where(os => os.IsSelected).ToList();

        /// <summary>
        /// The OS filter of the product list: true for an OS that it shows, false for one it hides,
        /// null when no filter applies.
        /// </summary>
        [XmlIgnore]
        public Func<OSInfo, bool?> FilterFunc { get; set; }

        /// <summary>
        /// The check state of the OSes the filter shows: true when all are checked, false when
        /// none is, null otherwise.
        /// </summary>
        [XmlIgnore]
        public bool? FlattenedIsSelected
        {
            get
            {
                var shown = OSList.Where(os => FilterFunc == null || FilterFunc(os) != false).ToList();
                int selected = shown.Count(os => os.IsSelected);
                return selected == 0 ? false : selected == shown.Count ? (bool?)true : null;
            }
        }

        [XmlIgnore]
        public RelayCommand<ProductInfo> OnToggleSelectedCommand { get; set; }

        /// <summary>Sets the product's own check state, leaving its OSes as they are.</summary>
        public void SetIsSelectedWithoutToggle(bool? value)
        {
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }

        /// <summary>Unchecks the product and all its OSes.</summary>
        public void ClearSelectionFlags()
        {
            IsSelected = false;
        }

        /// <summary>Removes the OS from the product when it is checked; an unchecked OS stays.</summary>
        public void RemoveOS(OSInfo os)
        {
            if (os != null && os.IsSelected)
            {
                OSList.Remove(os);
            }
        }

        /// <summary>A copy with copies of the OSes, which belong to the copy.</summary>
        public ProductInfo Clone()
        {
            var clone = (ProductInfo)MemberwiseClone();
            clone.PropertyChanged = null;
            clone.SystemIdList = new List<string>(SystemIdList);
            clone.OSList = OSList.Select(os => os.Clone(clone)).ToList();
            return clone;
        }
    }

    /// <summary>
    /// An OS that a product supports, as the supported platform list names it.
    /// </summary>
    public class OSInfo : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public OSInfo()
        {
        }

        /// <summary>
        /// OSFriendlyName is the name shown, OSVersion the release (for example 22H2), Version the
        /// OS version (10.0), OS the OS description.
        /// </summary>
        public OSInfo(string OSFriendlyName, string OSVersion, string SupportedOSID, string Version, string Architecture, string OS, ref ProductInfo ParentProduct)
        {
            Name = OSFriendlyName;
            ReleaseID = OSVersion;
            this.SupportedOSID = SupportedOSID;
            this.OSVersion = Version;
            OSArchitecture = Architecture;
            OSDescription = OS;
            OSBranch = OSWindows.BranchFromDescription(OS);
            this.ParentProduct = ParentProduct;
        }

        public string Name { get; set; }
        public string SupportedOSID { get; set; }
        public string OSVersion { get; set; }
        public string OSArchitecture { get; set; }
        public string OSDescription { get; set; }
        public string OSBranch { get; set; }
        public string ReleaseID { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        [XmlIgnore]
        public ProductInfo ParentProduct { get; set; }

        [XmlIgnore]
        public RelayCommand<OSInfo> OnToggleSelectedCommand { get; set; }

        internal OSInfo Clone(ProductInfo parent)
        {
            var clone = (OSInfo)MemberwiseClone();
            clone.PropertyChanged = null;
            clone.ParentProduct = parent;
            return clone;
        }
    }
}
