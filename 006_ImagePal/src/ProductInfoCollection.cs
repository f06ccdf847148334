/*
 * An observable list of ProductInfo items holding a product selection, which can be saved to and
 * loaded from an XML file or an application settings value. The three-argument constructor
 * attaches the product and OS toggle commands to each item it is given. The load paths set
 * ParentProduct on each OSInfo so that it points to the product that holds it. Items are matched
 * either by equality or by product ID together with name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Command;
using ImageInfo;

namespace ImagePal
{
    public class ProductInfoCollection : ObservableCollection<ProductInfo>
    {
        private RelayCommand<ProductInfo> onProductInfoSelectedCommand;
        private RelayCommand<OSInfo> onOSInfoSelectedCommand;

        public ProductInfoCollection()
        {

        }

        public ProductInfoCollection(RelayCommand<ProductInfo> command)
        {
            onProductInfoSelectedCommand = command;
        }

        public ProductInfoCollection(IEnumerable<ProductInfo> list, RelayCommand<ProductInfo> productInfoCommand, RelayCommand<OSInfo> osInfoCommand) : base(list)
        {
            this.onProductInfoSelectedCommand = productInfoCommand;
            this.onOSInfoSelectedCommand = osInfoCommand;

            // Only items passed here get the commands; items added later by Add or
            // DeserializeItems are not given them.
            foreach(var p in list)
            {
                p.OnToggleSelectedCommand = this.onProductInfoSelectedCommand;

                foreach(var os in p.OSList)
                {
                    os.OnToggleSelectedCommand = this.onOSInfoSelectedCommand;
                }
            }
        }

        /// <summary>
        /// Contains is tried first. If it fails, an item here with the same ProductID and Name is
        /// cleared instead, so a copy from another collection still affects its match here. With no
        /// match, nothing happens.
        /// </summary>
        public void ClearSelectionFlags(ProductInfo p)
        {
            if (this.Contains(p))
            {
                p.ClearSelectionFlags();
            }
            else
            {
                ProductInfo foundProductInfo;
                if (FindItemWithProductIdAndName(p.ProductID, p.Name, out foundProductInfo))
                {
                    if (foundProductInfo != null)
                    {
                        foundProductInfo.ClearSelectionFlags();
                    }
                }
            }
        }

        /// <summary>
        /// Only file serialization takes this lock; no other member uses it.
        /// </summary>
        private readonly object updateLock = new object(); 

        public void SerializeItems(string filepath)
        {
            lock (updateLock)
            {
                try
                {
                    // A bare name such as "items.xml" has no directory part, so it is written into
                    // the current directory.
                    var filenameOnly = Path.GetFileName(filepath);
                    var dir = Path.GetDirectoryName(filepath);
                    if (string.IsNullOrEmpty(dir))
                    {
                        dir = Directory.GetCurrentDirectory();
                    }
                    var fpath = Path.Combine(dir, filenameOnly);

                    // If the directory does not exist, nothing is written and no error is logged.
                    if (System.IO.Directory.Exists(dir))
                    {
                        // Create an XmlSerializer for type ProductInfoCollection.
                        var ser = new XmlSerializer(typeof(ProductInfoCollection));

                        // XmlWriter.Create replaces any existing file at this path.
                        using (XmlWriter writer = XmlWriter.Create(fpath))
                        {
                            ser.Serialize(writer, this);
                            writer.Flush();
                            writer.Close();
                        }
                    }
                }
                catch(Exception e)
                {
                    // Failures are logged and swallowed, so callers cannot tell whether the file
                    // was written.
                    Logger.Default.WriteLine(string.Format("Error while serializing ProductInfoCollection to {0} : {1}", filepath, e.Message));
                }
            }
        }

        public void SerializeItems()
        {
            // The collection itself, not a copy, is stored in the setting before the save is
            // attempted.
            Properties.Settings.Default.MyProductsList = this;
            try
            {
                CfgSettings.Default.Save();
            }
            catch(Exception e)
            {
                Logger.Default.WriteLine("Exception Serializing ProductInfoCollection {0}",e.Message);
            }
        }

        public void DeserializeItems(ProductInfoCollection src = null, bool clone=false)
        {
            // Existing items are always removed first. If neither src nor the setting yields a
            // collection, the list stays empty.
            this.Clear();

            if(src == null)
            {
                src = Properties.Settings.Default.MyProductsList;
            }

            if (src != null)
            {
                foreach (ProductInfo p in src)
                {
                    if (clone)
                    {
                        // A clone leaves the source items untouched; the branch below shares the
                        // same objects with src and rewrites their OS back-links.
                        this.Add(p.Clone());
                    }
                    else
                    {
                        foreach (OSInfo os in p.OSList)
                        {
                            os.ParentProduct = p;
                        }

                        this.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other overload, this appends to the current items without clearing them. A
        /// missing file changes nothing.
        /// </summary>
        public void DeserializeItems(string filepath)
        {
            try
            {
                if (File.Exists(filepath))
                {
                    string xml = File.ReadAllText(filepath);

                    XmlSerializer ser = new XmlSerializer(typeof(ProductInfoCollection));

                    using (var reader = new StringReader(xml))
                    {
                        // The whole file is deserialized before anything is added, so a parse
                        // failure adds no items.
                        var coll = (ProductInfoCollection)ser.Deserialize(reader);
                        if(coll != null)
                        {
                            foreach(ProductInfo p in coll)
                            {
                                foreach(OSInfo os in p.OSList)
                                {
                                    os.ParentProduct = p;
                                }
                                this.Add(p);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Default.WriteLine("ProductInfoCollection.DeserializeItems Exception {0}", e.Message);
            }
        }

        public void InitializeWithDummyValues()
        {
        }

        /// <summary>
        /// A linear scan that returns the first item whose ProductID and Name both match by
        /// ordinal, case-sensitive comparison. It returns false with a null item when there is no
        /// match.
        /// </summary>
        public bool FindItemWithProductIdAndName(string productId, string name, out ProductInfo foundItem)
        {
            bool retVal = false;
            foundItem = null;
            foreach (ProductInfo p in this)
            {
                if (p.ProductID == productId && p.Name == name)
                {
                    foundItem = p;
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }
    }
}
