// Stand-in for the separate driver-pack builder tool (its main form, FormMain), which DPBJob runs
// in process and which can't be had. It shows no window. PerformAnalyze finds the drivers (the
// outermost folders holding an .inf file) under the "src" subfolder of each softpaq folder;
// BuildDriverPack copies them to <output>/<product>/<OS>/<softpaq>/... and writes there the
// contents CSV, the manifest with its schema, and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace DriverPackBuilder
{
    public class FormMain : IDisposable
    {
        private const string SOURCE_SUBFOLDER = "src";
        private const string CONTENTS_FILE = "Driver_Pack_Contents.csv";
        private const string LOG_FILE = "DriverPackBuilder.log";
        private const string MANIFEST_FILE = "HPDriverPackManifest.xml";
        private const string SCHEMA_FILE = "HPDriverPackManifest.xsd";

        private readonly List<Driver> drivers = new List<Driver>();
        private readonly List<string> log = new List<string>();
        private string outputPath;
        private List<string> productNames = new List<string>();
        private List<string> osNames = new List<string>();

        private class Driver
        {
            public string Softpaq;
            public string Folder;
            public string PackFolder;
        }

        /// <summary>
        /// Finds the drivers in every softpaq folder of sourcePath (those matching softpaqFilter,
        /// all when it is empty) that has a "src" subfolder, and sets the product and OS the pack
        /// is built for and the folder it is built in.
        /// </summary>
        public void PerformAnalyze(string sourcePath, string softpaqFilter, string osName, string productName, string outputPath)
        {
            drivers.Clear();
            this.outputPath = outputPath;
            productNames = new List<string> { productName };
            osNames = new List<string> { osName };

            foreach (string softpaqFolder in Directory.GetDirectories(sourcePath, string.IsNullOrEmpty(softpaqFilter) ? "*" : softpaqFilter))
            {
                string src = Path.Combine(softpaqFolder, SOURCE_SUBFOLDER);
                if (!Directory.Exists(src))
                {
                    continue;
                }

                string softpaq = Path.GetFileName(softpaqFolder);
                foreach (string folder in DriverFolders(src))
                {
                    string packFolder = Path.Combine(softpaq, folder.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    drivers.Add(new Driver { Softpaq = softpaq, Folder = folder, PackFolder = packFolder });
                    Log("Analyzed {0}: driver folder {1}", softpaq, folder);
                }
            }
        }

        public void SetProductName(List<string> productNames)
        {
            this.productNames = productNames;
        }

        public void SetOSName(List<string> osNames)
        {
            this.osNames = osNames;
        }

        /// <summary>
        /// Builds one pack folder per product and OS from the analysed drivers. Throws when
        /// PerformAnalyze found no driver.
        /// </summary>
        public void BuildDriverPack()
        {
            if (drivers.Count == 0)
            {
                throw new InvalidOperationException("No driver to pack: no folder holding an .inf file was found under the softpaqs' src folders.");
            }

            foreach (string product in productNames)
            {
                foreach (string os in osNames)
                {
                    BuildDriverPack(Path.Combine(outputPath, product, os), product, os);
                }
            }
        }

        private void BuildDriverPack(string packPath, string product, string os)
        {
            Directory.CreateDirectory(packPath);
            var manifest = new XElement("DriverPack", new XAttribute("Product", product), new XAttribute("OS", os));
            var csv = new List<string> { "Softpaq,INF,Class,Provider,DriverVer" };

            foreach (Driver driver in drivers)
            {
                string target = Path.Combine(packPath, driver.PackFolder);
                CopyFolder(driver.Folder, target);
                Log("Copied {0} to {1}", driver.Folder, target);

                foreach (string inf in Directory.GetFiles(target, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)))
                {
                    Dictionary<string, string> version = ReadVersionSection(inf);
                    string infPath = inf.Substring(packPath.Length + 1);
                    string[] values = { driver.Softpaq, infPath, Value(version, "Class"), Value(version, "Provider"), Value(version, "DriverVer") };
                    manifest.Add(new XElement("Driver",
                        new XAttribute("Softpaq", values[0]), new XAttribute("Inf", values[1]), new XAttribute("Class", values[2]),
                        new XAttribute("Provider", values[3]), new XAttribute("DriverVer", values[4])));
                    csv.Add(string.Join(",", values.Select(CsvField)));
                }
            }

            string manifestPath = Path.Combine(packPath, MANIFEST_FILE);
            manifest.Save(manifestPath);
            using (XmlReader reader = XmlReader.Create(manifestPath))
            using (var writer = new StreamWriter(Path.Combine(packPath, SCHEMA_FILE)))
            {
                foreach (XmlSchema schema in new XmlSchemaInference().InferSchema(reader).Schemas())
                {
                    schema.Write(writer);
                }
            }

            File.WriteAllLines(Path.Combine(packPath, CONTENTS_FILE), csv);
            Log("Built driver pack {0} for {1} {2}: {3} driver folders", packPath, product, os, drivers.Count);
            File.WriteAllLines(Path.Combine(packPath, LOG_FILE), log);
        }

        /// <summary>
        /// The outermost folders holding an .inf file; a driver's subfolders go with it.
        /// </summary>
        private static IEnumerable<string> DriverFolders(string folder)
        {
            if (Directory.GetFiles(folder).Any(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)))
            {
                return new[] { folder };
            }

            return Directory.GetDirectories(folder).SelectMany(DriverFolders);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }

            foreach (string folder in Directory.GetDirectories(from))
            {
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// The keys of the INF file's [Version] section, values unquoted and without comments.
        /// </summary>
        private static Dictionary<string, string> ReadVersionSection(string infPath)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool inVersion = false;
            foreach (string rawLine in File.ReadAllLines(infPath))
            {
                string line = rawLine.Split(';')[0].Trim();
                if (line.StartsWith("["))
                {
                    inVersion = line.Equals("[Version]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inVersion && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Trim('"');
                }
            }

            return values;
        }

        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static string CsvField(string value)
        {
            return value.IndexOfAny(new[] { ',', '"' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private void Log(string format, params object[] args)
        {
            log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + string.Format(format, args));
        }

        public void Dispose()
        {
            drivers.Clear();
            log.Clear();
        }
    }
}
