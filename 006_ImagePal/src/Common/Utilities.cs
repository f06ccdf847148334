/*
 * Helpers for the update-list and image views: merging duplicate update records, flattening lists
 * and arrays into display strings, turning large XML text into a readable stream, building OS
 * names and free file names, checking a file's signing certificate, and broadcasting progress
 * messages. The methods share no mutable state and can be called in any order. The only coupling
 * between them is the size constant: it sets both the point where ToStreamReader switches to a
 * temp file and the chunk length that WriteStringBuilderByChunks uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using ImageInfo;
using HPIAResources;

namespace ImagePal.Common
{
    public static class Utilities
    {
        /// <summary>
        /// Replacement descriptions that CreateOSFriendlyName uses for specific OS ids.
        /// </summary>
        private const String EmbeddedWin7Name = "Microsoft Windows 7 Embedded";
        private const String EmbeddedWin81Name = "Microsoft Windows 8.1 Embedded";
        /// <summary>
        /// 8,388,608 characters: below this length text stays in memory, and it is also the chunk
        /// length when writing to disk.
        /// </summary>
        private const int MAX_STRING_BUILDER_SIZE = 8388608;
        private const int FileBufferSize = 4089;

        /// <summary>
        /// Keeps one entry per group that ExtendedUpdateInfoComparer treats as equal, keeping the
        /// first in list order. Each kept entry then gets the OS list and products gathered from
        /// every entry with the same Id.
        /// </summary>
        public static List<ExtendedUpdateInfo> DedupExtendedUpdateInfoList(List<ExtendedUpdateInfo> updateInfoList)
        {
            var extendedUpdateInfoComparer = new ExtendedUpdateInfoComparer();
            var osInfoComparer             = new OSInfoComparer();
            var currentCultureComparer     = StringComparer.CurrentCulture;

            var finalUpdateList = new List<ExtendedUpdateInfo>(updateInfoList.Distinct(extendedUpdateInfoComparer));

            foreach (var item in finalUpdateList)
            {
                AddOsAndPlatformFromDupsToDedupedItem(updateInfoList, osInfoComparer, currentCultureComparer, item);
            }
            return finalUpdateList;
        }

        /// <summary>
        /// Merges into the first entry whose Id matches case-insensitively, changing that entry's
        /// own lists in place. Example: entries with Ids "x" and "X" and OS lists {A} and {B} leave
        /// the first with {A, B}. The query is run again on each Count and ElementAt call.
        /// </summary>
        private static void AddOsAndPlatformFromDupsToDedupedItem(List<ExtendedUpdateInfo> updateInfoList,
            OSInfoComparer osComparer, StringComparer currCmp, ExtendedUpdateInfo item)
        {
            var dupItems = updateInfoList.Where(i => i.Id.ToLower() == item.Id.ToLower());

            for (var i = 1; i < dupItems.Count(); i++)
            {
                foreach (var osInfo in dupItems.ElementAt(i).SupportedOSList)
                {
                    if (!dupItems.ElementAt(0).SupportedOSList.Contains(osInfo, osComparer))
                    {
                        dupItems.ElementAt(0).SupportedOSList.Add(osInfo);
                    }
                }

                foreach (var product in dupItems.ElementAt(i).SupportedProducts)
                {
                    if (!dupItems.ElementAt(0).SupportedProducts.Contains(product, currCmp))
                    {
                        dupItems.ElementAt(0).SupportedProducts.Add(product);
                    }
                }

                foreach (var systemId in dupItems.ElementAt(i).SupportedSystemIds)
                {
                    if (!dupItems.ElementAt(0).SupportedSystemIds.Contains(systemId, currCmp))
                    {
                        dupItems.ElementAt(0).SupportedSystemIds.Add(systemId);
                    }
                }
            }

            // Only the OS and product lists are copied to the kept item.
            item.SupportedOSList     = dupItems.ElementAt(0).SupportedOSList;
            item.SupportedProducts   = dupItems.ElementAt(0).SupportedProducts;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Commas in each element become semicolons. A
        /// single element is returned as is, without quotes or trimming.
        /// </summary>
        public static string StringListToString(List<string> list, bool CSVFormat = false)
        {
            var strBuilder = new StringBuilder();
            var str = string.Empty;
            char[] trimChars = { ';', ' ', '\n' };
            if (list != null && list.Count > 0)
            {
                if (list.Count == 1)
                {
                    strBuilder.AppendFormat("{0}", list.ElementAt(0).Replace(',', ';'));
                    str = strBuilder.ToString();
                }
                else
                {
                    // Several elements are joined with "\n". With CSVFormat the result is wrapped
                    // in quotes so a CSV cell can hold the line breaks. Example: ["a,b", "c "]
                    // gives "a;b\nc" inside quotes, because trailing ';', ' ' and '\n' are trimmed
                    // before the closing quote is added.
                    var quote = CSVFormat ? "\"" : string.Empty;
                    strBuilder.Append(quote);
                    for (var i = 0; i < list.Count - 1; i++)
                    {
                        strBuilder.AppendFormat("{0}\n", list.ElementAt(i).Replace(',', ';'));
                    }
                    strBuilder.AppendFormat("{0}", list.ElementAt(list.Count - 1).Replace(',', ';'));
                    str = strBuilder.ToString();
                    str = str.TrimEnd(trimChars);
                    str += quote;
                }
            }
            return str;
        }

        /// <summary>
        /// Divides by 1,048,576 and formats to one decimal in the current culture. Example:
        /// 1,572,864 gives "1.5 MB" under en-US.
        /// </summary>
        public static string IntBytesToMBString(int value)
        {
            var cultInfo = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            var mbValue = value/1048576.0;
            return string.Format(cultInfo, "{0:N1} MB", mbValue);
        }
        /// <summary>
        /// Removes invalid XML characters, then encodes as UTF-16 so the reader's encoding matches
        /// the bytes.
        /// </summary>
        private static StreamReader ToMemoryStreamReader(StringBuilder sb)
        {
            if (sb == null)
                return null;
            var sanitizedString = XmlHelper.RemoveInvalidChars(sb.ToString());
            return new StreamReader(new MemoryStream(Encoding.Unicode.GetBytes(sanitizedString)), Encoding.Unicode);
        }

        /// <summary>
        /// Short text is read from memory. Text at or over the threshold is cleaned and written to
        /// a temp file opened with DeleteOnClose. Disposing the returned reader closes the stream
        /// and so deletes the file.
        /// </summary>
        public static StreamReader ToStreamReader(ref StringBuilder refStringBuilder)
        {
            if (refStringBuilder == null)
                return null;

            if (refStringBuilder.Length < MAX_STRING_BUILDER_SIZE)
            {
                return ToMemoryStreamReader(refStringBuilder);
            }

            refStringBuilder = XmlHelper.RemoveInvalidChars(refStringBuilder);

            var fs = new FileStream(Path.GetTempFileName(), FileMode.OpenOrCreate, System.Security.AccessControl.FileSystemRights.Modify, FileShare.ReadWrite, FileBufferSize, FileOptions.DeleteOnClose);

            WriteStringBuilderByChunks(refStringBuilder, fs);
            // Rewind after writing so the reader starts at the first byte.
            fs.Seek(0, SeekOrigin.Begin);

            // Clearing the caller's reference lets the large builder be reclaimed before the file
            // is read.
            refStringBuilder = null;
            GC.Collect();

            return new StreamReader(fs, Encoding.Unicode);
        }

        /// <summary>
        /// Copies in fixed-size pieces so no more than one chunk's string and bytes are held at
        /// once. Example: 20,000,000 characters give 2 full chunks and a remainder of 3,222,784.
        /// </summary>
        private static void WriteStringBuilderByChunks(StringBuilder stringBuilder, FileStream fileStream)
        {
            //we write our own copy method instead of using CopyTo as CopyTo buffers about 25MB and raises memory issues
            int sbLen = stringBuilder.Length;
            int chunks = sbLen / MAX_STRING_BUILDER_SIZE;
            int remainder = sbLen % MAX_STRING_BUILDER_SIZE;
            int cntr = 0;

            string tempStr;
            for (; cntr < chunks; cntr++)
            {
                tempStr = stringBuilder.ToString(cntr*MAX_STRING_BUILDER_SIZE, MAX_STRING_BUILDER_SIZE);
                // UTF-16 with no byte-order mark, matching the Encoding.Unicode reader in
                // ToStreamReader.
                var byteArray = Encoding.Unicode.GetBytes(tempStr);
                fileStream.Write(byteArray, 0, byteArray.Length);
            }
            if (remainder > 0)
            {
                tempStr = stringBuilder.ToString(cntr * MAX_STRING_BUILDER_SIZE, remainder);
                var byteArray = Encoding.Unicode.GetBytes(tempStr);
                fileStream.Write(byteArray, 0, byteArray.Length);
            }
        }


        /// <summary>
        /// Shows the column editor modally with the main window as owner, so the call blocks until
        /// the dialog closes. The cast throws if the main window is not a MainWindow.
        /// </summary>
        public static void ExecuteOnSelectColumnHeadersCommand()
        {
            EditColumnDlg dlg = EditColumnDlg.GetInstance();
            dlg.Owner = ((MainWindow)Application.Current.MainWindow);
            dlg.ShowDialog();
        }

        /// <summary>
        /// A null array gives an empty string. Otherwise each display name is followed by the
        /// literal "/n;".
        /// </summary>
        public static string DependencyArrayToString(IComponentDependency[] dependencies)
        {
            var depString = string.Empty;
            if (dependencies == null)
                return depString;

            foreach (var dep in dependencies)
            {
                depString += string.Format("{0}/n;", dep.DisplayName);
            }
            return depString;
        }

        /// <summary>
        /// Same layout as DependencyArrayToString, using each document's full title.
        /// </summary>
        public static string AdvisoriesArrayToString(CDSPlusDoc[] docs)
        {
            var docString = string.Empty;
            if (docs == null)
                return docString;

            foreach (var doc in docs)
            {
                docString += string.Format("{0}/n;", doc.FullTitle);
            }
            return docString;
        }

        /// <summary>
        /// For the matched ids the given description is replaced by an embedded-edition name. The
        /// long format adds the release ID only when one is supplied; otherwise the short format
        /// uses only the description and architecture.
        /// </summary>
        public static string CreateOSFriendlyName(string releaseID, string description, string architecture, string id)
        {
            if (id == "4126" ||
                id == "4127")
            {

                description = EmbeddedWin7Name;
            }
            else if (id == "4170")
            {
                description = EmbeddedWin81Name;
            }

            if (!string.IsNullOrEmpty(releaseID))
                return string.Format(HPIAResources.Strings.OS_FRIENDLY_NAME_LONG_FMT, description, releaseID, architecture);

            return string.Format(HPIAResources.Strings.OS_FRIENDLY_NAME_SHORT_FMT, description, architecture);
        }

        /// <summary>
        /// Leading dots are trimmed from the extension so ".csv" and "csv" behave alike. The suffix
        /// grows until no file with that name exists in path. Example: if report.csv and
        /// report(1).csv exist, the result is "report(2)". The extension is dropped from the
        /// returned name.
        /// </summary>
        public static string GetNumberedFileName(string path, string name, string extension)
        {
            var extensionTrimChar = new char[] { '.' };
            var trimmedExtension = string.IsNullOrEmpty(extension) ? string.Empty : extension.TrimStart(extensionTrimChar);
            var preExtensionFileName = string.Format("{0}.{1}", name, trimmedExtension);
            var fileSuffix = 0;
            while (File.Exists(Path.Combine(path, preExtensionFileName)))
            {
                fileSuffix++;
                preExtensionFileName = string.Format("{0}({1}).{2}", name, fileSuffix, trimmedExtension);
            }
            return Path.GetFileNameWithoutExtension(preExtensionFileName);
        }

        static string[] IMAGEPAL_REFERENCE_PUBLISHERS = { "HP Inc.", "Velvito-Packard Company", "Microsoft Corporation", "DigiCert Inc" };

        /// <summary>
        /// Returns true only if three checks pass. The certificate's subject must name one of the
        /// listed publishers as its O= field. WinTrust.Verify must accept the file. The chain must
        /// build with online revocation checks and with expired certificates ignored.
        /// </summary>
        public static bool IsSignedAssemblyCheck(String filename)
        {
            var isValid = false;
            var isImagePalCert = false;

            try
            {
                var cert = new X509Certificate2(filename);

                foreach (var IMAGEPAL_REFERENCE_PUBLISHER in IMAGEPAL_REFERENCE_PUBLISHERS)
                {
                    // The trailing comma is part of the match, so a publisher name that only
                    // begins with a listed name does not match.
                    if (cert.Subject.Contains("O=" + IMAGEPAL_REFERENCE_PUBLISHER + ","))
                    {
                        isImagePalCert = true;
                        break;
                    }
                }

                // The signature must also verify over the file's contents, not only its certificate.
                if (isImagePalCert && Softpaq.WinTrust.Verify(filename))
                {
                    var chain = new X509Chain();

                    chain.ChainPolicy.RevocationMode      = X509RevocationMode.Online;
                    chain.ChainPolicy.VerificationFlags   = X509VerificationFlags.IgnoreNotTimeValid;

                    isValid = chain.Build(cert);
                    if (!isValid)
                    {
                        var chainStatus = chain.ChainStatus;
                        if (chainStatus != null)
                        {
                            // A chain that failed only because revocation could not be checked
                            // online is still accepted, as long as any status reports
                            // OfflineRevocation.
                            foreach (var errorStatus in chainStatus)
                            {
                                if (errorStatus.Status == X509ChainStatusFlags.OfflineRevocation)
                                {
                                    isValid = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    isValid = false;
                }
            }
            catch (System.Security.Cryptography.CryptographicException ce)
            {
                Console.WriteLine("File {0}", filename);
                Console.WriteLine("Error {0} : {1}", ce.GetType(), ce.Message);
                Console.WriteLine("Couldn't parse the certificate. Be sure it is a X.509 certificate");

                isValid = false;
            }
            catch (Exception e)
            {
                Console.WriteLine("File {0}", filename);
                Console.WriteLine("Error {0} : {1}", e.GetType(), e.Message);

                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Sends the message through the MVVM Light default messenger to every recipient registered
        /// for NoninteractiveProgressMessage. Handlers run during this call.
        /// </summary>
        public static void SendNoninteractiveProgressMessage(string message, double step = 0, string title = null)
        {
            var npm = new NoninteractiveProgressMessage(message, step, title);
            Messenger.Default.Send(npm);
        }
    }

    /// <summary>
    /// Message payload with a single sender property and no behaviour of its own.
    /// </summary>
    public  class ViewModelInitCompleteMessage
    {
        public object sender { get; set; }
    }
}
