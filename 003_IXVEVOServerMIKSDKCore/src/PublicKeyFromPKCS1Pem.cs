/*
 * Extracts a 256-byte RSA modulus from a PEM block between the RSA PUBLIC KEY markers by
 * base64-decoding it and copying decoded bytes 9 through 264 as a fixed slice, without parsing the
 * structure.
 */
using System;

using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    class PublicKeyFromPKCS1Pem: IRsaKey
    {
        public static readonly string keyHeader = "-----BEGIN RSA PUBLIC KEY-----";
        public static readonly string keyFooter = "-----END RSA PUBLIC KEY-----";

        private string content;

        public PublicKeyFromPKCS1Pem(string content)
        {
            this.content = content;
        }

        public byte[] modulus()
        {
            // Because the buffer is preallocated, missing markers or a failed decode or copy give
            // the caller 256 zero bytes, not null.
            byte[] result = new byte[256];

            int headerIndex = content.IndexOf(keyHeader);
            int footerIndex = content.IndexOf(keyFooter);

            try
            {
                if (headerIndex != -1 && footerIndex != -1 && headerIndex < footerIndex)
                {
                    string content64 = content.Substring(headerIndex + keyHeader.Length, footerIndex - headerIndex - keyHeader.Length).Trim();

                    // This needs at least 265 decoded bytes; a shorter key makes BlockCopy throw,
                    // which is logged.
                    Buffer.BlockCopy(Convert.FromBase64String(content64), 9, result, 0, result.Length);
                }
            }
            catch (Exception ex)
            {
                LogService.GetInstance().Error(ex.Message);
            }

            return result;
        }
    }
}
