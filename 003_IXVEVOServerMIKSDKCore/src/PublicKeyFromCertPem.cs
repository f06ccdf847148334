/*
 * Pulls the RSA modulus out of a PEM certificate. The text between the certificate markers is
 * base64-decoded and loaded as an X509Certificate2, and its public key is exported through
 * RSACryptoServiceProvider to RSAParameters. The result is null when the markers are absent or out
 * of order, when the key is not an RSACryptoServiceProvider, or when loading throws, in which case
 * the exception message is logged.
 */
using System;
using System.Linq;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    class PublicKeyFromCertPem: IRsaKey
    {
        public static readonly string certHeader = "-----BEGIN CERTIFICATE-----";
        public static readonly string certFooter = "-----END CERTIFICATE-----";

        string content;

        public PublicKeyFromCertPem(string content)
        {
            this.content = content;
        }

        public byte[] modulus()
        {
            byte[] result = null;

            int certHeaderIndex = content.IndexOf(certHeader);
            int certFooterIndex = content.IndexOf(certFooter);

            // Only the first header and the first footer are located, so a file holding several
            // certificates yields the modulus of the first one.
            if (certHeaderIndex != -1 && certFooterIndex != -1 && certHeaderIndex < certFooterIndex)
            {
                // extract Base-64 from cert.pem
                string content64 = content.Substring(certHeaderIndex + certHeader.Length, certFooterIndex - certHeaderIndex - certHeader.Length).Trim();

                // convert base64 back to binary content
                byte[] content64Bytes = Convert.FromBase64String(content64 );

                // The base64 decode happens before this try, so malformed base64 throws a
                // FormatException to the caller instead of giving null.
                try
                {
                    // create cert from cert content
                    X509Certificate2 cert = new X509Certificate2(content64Bytes);

                    byte[] pubKey = cert.GetPublicKey();

                    // create a dotnet RSA key from c# Cert PublickKeyRsa
                    RSACryptoServiceProvider rsa = cert.PublicKey.Key as RSACryptoServiceProvider;

                    // The as-cast gives null for any other key type, which falls through to a null
                    // result; ExportParameters(false) asks for the public values only.
                    if (rsa!= null)
                    {
                        // export c# RSA key to staundard .net RSAPaameters
                        RSAParameters dotNetParam = rsa.ExportParameters(false);

                        // extract modulus
                        return dotNetParam.Modulus;
                    }
                }
                catch (Exception ex)
                {
                    LogService.GetInstance().Error(ex.Message);
                }
            }
            return result;
        }
    }
}
