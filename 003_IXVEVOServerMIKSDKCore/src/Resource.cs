using System.Reflection;
using System.Linq;
using System.Resources;
using System.IO;

namespace IXVEVO.Server.MIK.SDKCore
{
    public class Resource
    {
        /* 
        * Pass the name of the resource including namespaces; 
        * For example: "MyAssembly.MyNamespace.MyResource.txt"
        */
        public static string GetEmbeddedResourceStreamData(string resourceName)
        {
            string fileContent = null;
            /*
             * Note: This function is expected to be called from within the context of this assembly only; otherwise
             * the resource is not found
             */
            using (Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName))
            {
                // A missing resource gives null rather than an exception. Every generator method
                // checks for it.
                if (stream == null)
                {
                    return null;
                }
                // StreamReader assumes UTF-8 unless the template carries a byte-order mark.
                using (StreamReader reader = new StreamReader(stream))
                {
                    fileContent = reader.ReadToEnd();
                    reader.Close();
                }
            }
            return fileContent;
        }

        public static string[] GetEmbeddedResourceNames()
        {
            // Lists the calling assembly's resources, the same set GetEmbeddedResourceStreamData
            // can find for that caller.
            return Assembly.GetCallingAssembly().GetManifestResourceNames();
        }
    }
}
