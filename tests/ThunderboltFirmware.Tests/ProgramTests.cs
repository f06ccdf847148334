/*
 * Runs the ThunderboltFirmware program's non-public static Main by reflection and checks its exit
 * code and console text. It hands Main a controller list through a temp file whose path sits in
 * FWUPDATERCORE_CONTROLLERS. Each line of the list is host;version or device;name;version;id. Run
 * writes the list, sets the variable, swaps Console.Out for a StringWriter and then restores it,
 * while Dispose clears the variable and deletes the file.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ThunderboltFirmware.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string listFile = Path.GetTempFileName();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FWUPDATERCORE_CONTROLLERS", null);
            File.Delete(listFile);
        }

        private int Run(string[] lines, out string output, params string[] args)
        {
            // Null deletes the file, so the variable names a path that doesn't exist: the
            // missing-list case.
            if (lines == null)
                File.Delete(listFile);
            else
                File.WriteAllLines(listFile, lines);
            Environment.SetEnvironmentVariable("FWUPDATERCORE_CONTROLLERS", listFile);
            MethodInfo main =
                Assembly.Load("ThunderboltFirmware").GetType("ThunderboltFirmware.Program")
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var writer = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(writer);
            try
            {
                // The args array is wrapped in an object array so that Invoke passes it as Main's
                // one parameter.
                int code = (int)main.Invoke(null, new object[] { args });
                output = writer.ToString();
                return code;
            }
            finally
            {
                // Restored in finally so that a throwing Main doesn't leave later output going to
                // the writer.
                Console.SetOut(old);
            }
        }

        [Fact]
        public void ListsHostAndDeviceControllers()
        {
            int code = Run(new[] { "host;43.0", "device;Dock G4;21.1;0x1234", "device;Monitor;5.2;0x42" }, out string output);
            Assert.Equal(0, code);
            Assert.Equal("Host Controller: 43.0" + Environment.NewLine +
                "Device Controller: Dock G4 | 21.1 | 0x1234" + Environment.NewLine +
                "Device Controller: Monitor | 5.2 | 0x42" + Environment.NewLine, output);
        }

        [Fact]
        public void HostWithoutDevicesSaysSoAndSucceeds()
        {
            Assert.Equal(0, Run(new[] { "host;43.0" }, out string output));
            Assert.EndsWith("No device controllers found!" + Environment.NewLine, output);
        }

        [Fact]
        public void NoHostOrBadLineIsNotSupported()
        {
            Assert.Equal(1, Run(null, out string missing));
            Assert.Equal("Not supported!" + Environment.NewLine, missing);
            // A device line with only one field gets the same exit code 1 and the same message as
            // a missing list.
            Assert.Equal(1, Run(new[] { "host;43.0", "device;broken" }, out string bad));
            Assert.Equal("Not supported!" + Environment.NewLine, bad);
        }

        [Fact]
        public void HpiaSwitchEndsEveryPathWithCtrlZ()
        {
            Run(new[] { "host;43.0" }, out string ok, "/hpia");
            Assert.EndsWith("found!" + Environment.NewLine + "\x1A", ok);
            // The switch matches in any case, but only as the first argument, as the run with x
            // before it shows.
            Assert.Equal(1, Run(null, out string failed, "/HPIA"));
            Assert.EndsWith("\x1A", failed);
            Run(null, out string notFirst, "x", "/HPIA");
            Assert.DoesNotContain("\x1A", notFirst);
        }
    }
}
