/*
 * Lists the host and device controllers returned by FwUpdaterCore.Controllers, printing the first
 * host controller's version and each device's model name, version and model ID. It exits with 0
 * when a host controller is found, and with 1 when none is found or any query throws.
 */
using System;

namespace ThunderboltFirmware
{
    class Program
    {
        /// <summary>
        /// The numeric values are the process exit codes returned by Main.
        /// </summary>
        private enum ReturnCode : int
        {
            NoError = 0,
            NotSupported = 1
        }

        static int Main(string[] args)
        {
            char _CTRL_Z = '\x1A';
            ReturnCode result = ReturnCode.NoError;
            // Only the first argument is checked, and the match ignores case.
            bool hpiaFormat = (args.Length > 0 && string.Compare(args[0], "/HPIA", true) == 0);
      
            try
            {
                var hcs = FwUpdaterCore.Controllers.GetHostControllers();
                if (hcs != null && hcs.Count > 0)
                {
                    // Only the first host controller is reported, even when several are returned.
                    Console.WriteLine("Host Controller: " + hcs[0].Version);
                    var devices = FwUpdaterCore.Controllers.GetDeviceControllers();
                    if (devices != null)
                    {
                        foreach (var device in devices)
                        {
                            Console.WriteLine(string.Format("Device Controller: {0} | {1} | {2}", device.ModelName, device.Version, device.ModelID));
                        }
                    }
                    else
                    {
                        // The exit code stays NoError here, because a host controller was found.
                        Console.WriteLine("No device controllers found!");
                    }
                }
                else
                {
                    Console.WriteLine("Not supported!");
                    result = ReturnCode.NotSupported;
                }
            }
            catch
            {
                // Any exception from either query gives the same output and exit code as finding
                // no host controller.
                Console.WriteLine("Not supported!");
                result = ReturnCode.NotSupported;
            }
          
            if (hpiaFormat)
            {
                // The Ctrl-Z character is written last, after either outcome, so in /HPIA mode it
                // always ends the output.
                Console.Write(_CTRL_Z); 
            }
                  
            return (int)result;
        }
    }
}
