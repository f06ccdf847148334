/*
 * Builds a driver pack from extracted softpaq folders in three stages: it moves the folders into
 * the output path, runs the DriverPackBuilder form's analyze and build steps there, and then moves
 * the folders back. MoveSoftpaqFolders performs both moves. On the way in it renames each folder's
 * inner subfolder from "bin" to "src", and on the way out it renames it back. It uses
 * TryDirectoryMove for short retries and WaitForExistence to poll until the result appears. Unless
 * a full driver pack is requested, the builder's generated manifest, schema, log and contents
 * files are deleted afterwards. The other public helpers retry a file move or a recursive
 * directory delete a fixed number of times.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ImageInfo
{
    public class DPBJob
    {
        public const string WIN7_32 = "w732";
        public const string WIN7_64 = "w764";
        public const string WIN7EMBEDDED_32 = "posready732";
        public const string WIN7EMBEDDED_64 = "posready764";
        public const string WIN8_32 = "w832";
        public const string WIN8_64 = "w864";
        public const string WIN81_32 = "w8132";
        public const string WIN81_64 = "w8164";
        public const string WIN81INDUSTRY_32 = "we8.1i32";
        public const string WIN81INDUSTRY_64 = "we8.1i64";
        public const string WIN10_32 = "wt32";
        public const string WIN10_64 = "wt64";
        public const string WIN10_32_1507 = "wt32_1507";
        public const string WIN10_64_1507 = "wt64_1507";
        public const string WIN10_32_1511 = "wt32_1511";
        public const string WIN10_64_1511 = "wt64_1511";
        public const string WIN10_32_1607 = "wt32_1607";
        public const string WIN10_64_1607 = "wt64_1607";
        public const string WIN10_32_1703 = "wt32_1703";
        public const string WIN10_64_1703 = "wt64_1703";
        public const string WIN10_32_1709 = "wt32_1709";
        public const string WIN10_64_1709 = "wt64_1709";
        public const string WIN10_32_1803 = "wt32_1803";
        public const string WIN10_64_1803 = "wt64_1803";
        public const string WIN10_32_1809 = "wt32_1809";
        public const string WIN10_64_1809 = "wt64_1809";
        public const string WIN10_32_1903 = "wt32_1903";
        public const string WIN10_64_1903 = "wt64_1903";
        public const string WIN10_32_1909 = "wt32_1909";
        public const string WIN10_64_1909 = "wt64_1909";
        public const string WIN10_32_2004 = "wt32_2004";
        public const string WIN10_64_2004 = "wt64_2004";
        public const string WIN10IOT_32 = "wtiot32";
        public const string WIN10IOT_64 = "wtiot64";
        public const string WIN10IOT_64_1507 = "wtiot64_1507";
        public const string WIN10IOT_64_1607 = "wtiot64_1607";
        public const string WIN10IOT_64_1809 = "wtiot64_1809";

        /// <summary>
        /// Name the inner subfolder carries while it is staged in the output path for the builder;
        /// in the extraction path the same subfolder is named "bin".
        /// </summary>
        private const string EXPECTED_EXTRACTED_SUBFOLDER = "src";
        /// <summary>
        /// One first attempt plus five retries, so each retry helper tries six times, sleeping 10
        /// ms between attempts.
        /// </summary>
        private const int MAX_RETRIES = 5;

        /// <summary>
        /// These files are deleted from outputPath\productName\osBitness after a build when
        /// isCreateDriverPack is false.
        /// </summary>
        private static readonly string[] DPB_GENERATED_FILES = new[]
        {
            "Driver_Pack_Contents.csv",
            "DriverPackBuilder.log",
            "HPDriverPackManifest.xml",
            "HPDriverPackManifest.xsd"
        };

        /// <summary>
        /// Returns false when staging fails or the builder throws, and true otherwise. Folders are
        /// moved back to the extraction path after both a successful and a failed build, and the
        /// result of that move back is not checked.
        /// </summary>
        public static bool BuildDriverPack(string extractedSoftpaqsPath, string[] spFolderNames, string outputPath, string osBitness, string productName, bool isCreateDriverPack = false)
        {
            if (!MoveSoftpaqFolders(extractedSoftpaqsPath, spFolderNames, outputPath, "bin", EXPECTED_EXTRACTED_SUBFOLDER))
            {
                Logger.Default.Error("Unable to Build Driver Pack, directories could not be moved to correct location.");
                return false;
            }

            // Try to delete the old product dir, but continue if we fail.
            try
            {
                // Clearing the previous output for this product keeps files from an earlier build
                // out of the new one; a failure here is logged and the build goes on.
                var oldProductPath = Path.Combine(outputPath, productName);
                if (Directory.Exists(oldProductPath))
                {
                    Directory.Delete(oldProductPath, true);
                }
            }
            catch (Exception exception)
            {
                Logger.Default.Error("Unable to delete old driver pack directory.  Will still continue...");
                Logger.Default.HandledException(exception);
            }

            // Call DPB Build function
            try
            {
                using (var driverPackBuilder = new DriverPackBuilder.FormMain())
                {
                    // The four calls must run in this order on one builder instance, which the
                    // using block disposes; any exception from them lands in the catch below.
                    driverPackBuilder.PerformAnalyze(outputPath, "", osBitness, productName, outputPath);
                    driverPackBuilder.SetProductName(new System.Collections.Generic.List<string>() { productName }); // This sets the folder name
                    driverPackBuilder.SetOSName(new System.Collections.Generic.List<string>() { osBitness }); // This sets the OS Bitness
                    driverPackBuilder.BuildDriverPack();
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error("Unable to Build Driver Pack");
                Logger.Default.HandledException(e);
                // Moves the staged folders back, renaming "src" to "bin", before reporting
                // failure.
                MoveSoftpaqFolders(outputPath, spFolderNames, extractedSoftpaqsPath, EXPECTED_EXTRACTED_SUBFOLDER, "bin");
                return false;
            }

            MoveSoftpaqFolders(outputPath, spFolderNames, extractedSoftpaqsPath, EXPECTED_EXTRACTED_SUBFOLDER, "bin");
            if (!isCreateDriverPack)
            {
                DeleteDPBGeneratedFiles(Path.Combine(outputPath, productName, osBitness));
            }

            return true;
        }

        /// <summary>
        /// Moves each named folder from startPath to finishPath, then renames its oldExtractDir
        /// subfolder to newExtractDir. For example, with old "bin" and new "src", start\X\bin ends
        /// as finish\X\src. A folder missing at startPath, or lacking oldExtractDir, is skipped. An
        /// existing destination is deleted first, since Directory.Move fails if the target exists.
        /// The first move that throws, or that does not appear within the polling window, returns
        /// false; folders moved before it stay moved.
        /// </summary>
        private static bool MoveSoftpaqFolders(string startPath, string[] spFolderNames, string finishPath, string oldExtractDir, string newExtractDir)
        {
            foreach (var spFolderName in spFolderNames)
            {
                try
                {
                    var fromPath = Path.Combine(startPath, spFolderName);
                    var toPath = Path.Combine(finishPath, spFolderName);

                    if (!Directory.Exists(fromPath) || !Directory.Exists(Path.Combine(fromPath, oldExtractDir)))
                    {
                        continue;
                    }

                    if (Directory.Exists(toPath))
                    {
                        Directory.Delete(toPath, true);
                    }
                    TryDirectoryMove(fromPath, toPath);
                    if (!WaitForExistence(toPath, true))
                    {
                        Logger.Default.Error("Directory could not be moved.");
                        return false;
                    }

                    TryDirectoryMove(Path.Combine(toPath, oldExtractDir), Path.Combine(toPath, newExtractDir));
                    if (!WaitForExistence(Path.Combine(toPath, newExtractDir), true))
                    {
                        Logger.Default.Error("Directory could not be moved.");
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Default.HandledException(exception);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each file gets up to about three seconds to appear before it is deleted, so an absent
        /// file costs that wait and is then skipped. Any exception ends the loop and is only
        /// logged, leaving later files in place.
        /// </summary>
        private static void DeleteDPBGeneratedFiles(string generatedFilesPath)
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();
                foreach (var file in DPB_GENERATED_FILES)
                {
                    var filePath = Path.Combine(generatedFilesPath, file);
                    if (WaitForExistence(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Default.HandledException(exception);
            }
        }

        /// <summary>
        ///     Waits for a specified file or folder to exist on disk
        /// </summary>
        /// <param name="path">Path to wait for</param>
        /// <param name="isDir">Is the path a directory?</param>
        /// <returns>True if the file/folder exists on disk</returns>
        private static bool WaitForExistence(string path, bool isDir = false)
        {
            var sw = new Stopwatch();
            sw.Start();

            while (sw.Elapsed.TotalSeconds < 3)
            {
                if ((isDir && Directory.Exists(path)) || (!isDir && File.Exists(path)))
                {
                    sw.Stop();
                    return true;
                }

                Thread.Sleep(300);
            }

            sw.Stop();
            return false;
        }

        /// <summary>
        /// After the sixth failed attempt the exception is rethrown unchanged, so unlike the other
        /// helpers this one reports failure by exception, not by return value.
        /// </summary>
        private static void TryDirectoryMove(string sourceDirName, string destDirName)
        {
            int retries = MAX_RETRIES;

            while (true)
            {
                try
                {
                    Directory.Move(sourceDirName, destDirName);
                    break;
                }
                catch (Exception)
                {
                    if (retries == 0)
                    {
                        throw;
                    }
                    else
                    {
                        retries--;
                        Thread.Sleep(10);
                    }
                }
            }
        }

        /// <summary>
        /// Same six-attempt loop, but a final failure returns false and the exception is dropped.
        /// </summary>
        public static bool TryFileMove(string sourceFileName, string destFileName)
        {
            int retries = MAX_RETRIES;

            while (true)
            {
                try
                {
                    File.Move(sourceFileName, destFileName);
                    break;
                }
                catch (Exception)
                {
                    if (retries == 0)
                    {
                        return false;
                    }
                    else
                    {
                        retries--;
                        Thread.Sleep(10);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A missing directory counts as already deleted. Each retry restarts the recursive delete,
        /// which then only meets whatever earlier attempts left behind.
        /// </summary>
        public static bool TryDeleteDirectory(string sourceDirName)
        {
            int retries = MAX_RETRIES;

            if (!Directory.Exists(sourceDirName))
            {
                return true;
            }

            while (true)
            {
                try
                {
                    RecursiveDeleteDirectory(sourceDirName);
                    break;
                }
                catch (Exception)
                {
                    if (retries == 0)
                    {
                        return false;
                    }
                    else
                    {
                        retries--;
                        Thread.Sleep(10);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes files first, then subdirectories depth-first, then the emptied folder itself,
        /// since Directory.Delete without the recursive flag fails on a non-empty folder. Null,
        /// empty or missing paths return at once.
        /// </summary>
        private static void RecursiveDeleteDirectory(string dirName)
        {
            if (string.IsNullOrEmpty(dirName) || !Directory.Exists(dirName))
            {
                return;
            }

            // recursion
            foreach (var file in Directory.GetFiles(dirName))
            {
                File.Delete(file);
            }
            foreach (var dir in Directory.GetDirectories(dirName))
            {
                RecursiveDeleteDirectory(dir);
            }
            Directory.Delete(dirName);
        }
    }
}
