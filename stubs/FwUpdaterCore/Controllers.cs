// Stand-in for FwUpdaterCore, the Thunderbolt driver's controller library (a device, which
// can't be had here). It reads the controllers from the text file named by the environment
// variable FWUPDATERCORE_CONTROLLERS, one a line: "host;<version>" or
// "device;<model name>;<version>;<model id>".
using System;
using System.Collections.Generic;
using System.IO;

namespace FwUpdaterCore
{
    public class Controller
    {
        public string Version { get; set; }
        public string ModelName { get; set; }
        public string ModelID { get; set; }
    }

    public static class Controllers
    {
        public const string ListVariable = "FWUPDATERCORE_CONTROLLERS";

        public static List<Controller> GetHostControllers()
        {
            return Read("host");
        }

        // Null where the list holds no device controller.
        public static List<Controller> GetDeviceControllers()
        {
            var devices = Read("device");
            return devices.Count > 0 ? devices : null;
        }

        private static List<Controller> Read(string kind)
        {
            var result = new List<Controller>();
            string path = Environment.GetEnvironmentVariable(ListVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return result;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                    continue;
                string[] parts = line.Split(';');
                if (parts[0] == "host" && parts.Length == 2)
                {
                    if (kind == "host")
                        result.Add(new Controller { Version = parts[1] });
                }
                else if (parts[0] == "device" && parts.Length == 4)
                {
                    if (kind == "device")
                        result.Add(new Controller { ModelName = parts[1], Version = parts[2], ModelID = parts[3] });
                }
                else
                {
                    throw new InvalidDataException("Unreadable controller line: " + line);
                }
            }
            return result;
        }
    }
}
