/*
 * Picks an IRsaKey reader for a key or certificate file by its extension and, for .pem files, by
 * which marker line the text contains; the returned object's modulus() does the actual parsing.
 * Null is returned when the file cannot be read, when the extension is not handled, or when a .pem
 * file has none of the three markers.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// RsaKey is the helper class used to convert rsa key and cert to .net rsakey then serialize to modulus with .net
    /// </summary>
    public class RsaKeyHelper
    {
        public static IRsaKey keyFactory(string filePath)
        {
            IRsaKey rsaCert = null;
            byte[] rsaFileBytes = null;

            string ext = null;

            try
            {
                rsaFileBytes = File.ReadAllBytes(filePath);
                // Lower-casing lets names such as .PEM or .Cer match the cases below.
                ext = Path.GetExtension(filePath).ToLower();
            }
            catch (Exception ex)
            {
                // After a read failure ext stays null, which falls to default, so the method
                // returns null rather than throwing.
                LogService.GetInstance().Error(ex.Message);
            }

            switch (ext)
            {
                case ".pem":
                    // The markers are tested in this order, and the first match decides the
                    // reader.
                    string rsaFileText = Encoding.ASCII.GetString(rsaFileBytes);
                    if (rsaFileText.Contains(PublicKeyFromPKCS1Pem.keyHeader))
                    { 
                        rsaCert = new PublicKeyFromPKCS1Pem(rsaFileText);
                    }
                    else if (rsaFileText.Contains(PublicKeyFromX509Pem.keyHeader))
                    {
                        rsaCert = new PublicKeyFromX509Pem(rsaFileText);
                    }
                    else if (rsaFileText.Contains(PublicKeyFromCertPem.certHeader))
                    {
                        rsaCert = new PublicKeyFromCertPem(rsaFileText);
                    }
                    break;

                case ".crt":
                case ".cer":
                case ".pfx":
                    // Binary certificate formats get the raw file bytes rather than text.
                    rsaCert = new PublicKeyFromCertBin(rsaFileBytes);
                    break;

                default:
                    break;
            }

            return rsaCert;
        }

    }
}
