using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    /// <summary>
    /// Extracts the modulus from a binary (DER or PKCS#12 without password) certificate; returns
    /// null when the bytes are no certificate or its key is not RSA.
    /// </summary>
    class PublicKeyFromCertBin : IRsaKey
    {
        private byte[] content;

        public PublicKeyFromCertBin(byte[] content)
        {
            this.content = content;
        }

        public byte[] modulus()
        {
            try
            {
                using (X509Certificate2 cert = new X509Certificate2(content))
                using (RSA rsa = cert.GetRSAPublicKey())
                {
                    return rsa == null ? null : rsa.ExportParameters(false).Modulus;
                }
            }
            catch (Exception ex)
            {
                LogService.GetInstance().Error(ex.Message);
                return null;
            }
        }
    }
}
