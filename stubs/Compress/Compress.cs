// Stand-in for the maker's compression library (IXVEVO.Library.Compress), which can't be had.
// Pack makes zip archives with the framework's System.IO.Compression and ISO images with
// DiscUtils.Iso9660; cab and wim archives it can't make, and says so with NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using DiscUtils.Iso9660;

namespace IXVEVO.Library
{
    /// <summary>
    /// The archive kinds the callers ask for. The library's versions spelled them differently, so
    /// each spelling the callers use names the same kind.
    /// </summary>
    public enum CompressFormat
    {
        zip,
        cab,
        iso,
        wim,
        Zip = zip,
        Cab = cab,
        Iso = iso,
        Wim = wim
    }

    public delegate void CompressProgressCallback(int currentbytes, int totalbytes, string message);

    public delegate void CompressFinishedCallback(string message);

    public class Compress
    {
        public event CompressProgressCallback progressCallback;

        public event CompressFinishedCallback finishedCallback;

        /// <summary>
        /// Packs the files of sourceFolder (with its subfolders when recurse is set) into archive,
        /// a path that, when relative, is taken inside sourceFolder. The archive itself is never
        /// packed. Reports each file through progressCallback, then the archive's full path through
        /// finishedCallback. Zip entries are packed at the framework's Optimal level, which
        /// stands for Normal, the one level callers ask for. Throws NotSupportedException for cab and wim.
        /// </summary>
        public void Pack(CompressFormat format, string sourceFolder, string archive, bool recurse, Microsoft.Deployment.Compression.CompressionLevel level)
        {
            if (format == CompressFormat.cab || format == CompressFormat.wim)
            {
                throw new NotSupportedException(string.Format("Can't make a {0} archive: this stand-in of the compression library makes zip and iso only.", format));
            }

            string root = Path.GetFullPath(sourceFolder);
            string archivePath = Path.GetFullPath(Path.Combine(root, archive));
            List<string> files = Directory.GetFiles(root, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => !string.Equals(Path.GetFullPath(f), archivePath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            long total = files.Sum(f => new FileInfo(f).Length);
            long done = 0;

            using (FileStream output = File.Create(archivePath))
            {
                ZipArchive zip = format == CompressFormat.zip ? new ZipArchive(output, ZipArchiveMode.Create) : null;
                CDBuilder iso = zip == null ? new CDBuilder { UseJoliet = true, VolumeIdentifier = VolumeName(archivePath) } : null;
                foreach (string file in files)
                {
                    string name = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (zip != null)
                    {
                        zip.CreateEntryFromFile(file, name.Replace('\\', '/'), System.IO.Compression.CompressionLevel.Optimal);
                    }
                    else
                    {
                        iso.AddFile(name.Replace('/', '\\'), file);
                    }

                    done += new FileInfo(file).Length;
                    progressCallback?.Invoke((int)Math.Min(done, int.MaxValue), (int)Math.Min(total, int.MaxValue), file);
                }

                if (zip != null)
                {
                    zip.Dispose();
                }
                else
                {
                    iso.Build(output);
                }
            }

            finishedCallback?.Invoke(archivePath);
        }

        /// <summary>
        /// An ISO volume name allows only A-Z, 0-9 and '_', at most 32 of them: the archive's name,
        /// for example "dp.iso" gives "DP".
        /// </summary>
        private static string VolumeName(string archivePath)
        {
            string name = Regex.Replace(Path.GetFileNameWithoutExtension(archivePath).ToUpperInvariant(), "[^A-Z0-9_]", "_");
            return name.Length > 32 ? name.Substring(0, 32) : name;
        }
    }
}
