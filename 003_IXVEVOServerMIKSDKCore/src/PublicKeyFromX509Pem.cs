/*
 * Extracts the RSA modulus from a PEM block between the PUBLIC KEY markers. modulus() cuts out and
 * trims the base64 text, and ParsePublicKey decodes it. ParsePublicKey then checks a fixed
 * 294-byte layout against two constant byte prefixes, copies the modulus and exponent out by
 * position, and imports them into an RSACryptoServiceProvider whose exported modulus is returned.
 * Only a key with exactly this layout is accepted; anything else throws inside ParsePublicKey, and
 * modulus() logs it and returns null.
 */
using System;
using System.Linq;

using System.Security.Cryptography;

using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    class PublicKeyFromX509Pem: IRsaKey
    {
        public static readonly string keyHeader = "-----BEGIN PUBLIC KEY-----";
        public static readonly string keyFooter = "-----END PUBLIC KEY-----";

        /// <summary>
        /// These are the expected first 33 bytes of the decoded key, compared byte for byte; the
        /// modulus starts right after them at offset 33.
        /// </summary>
        private static readonly byte[] publicKeyElement1 = new byte[]
        {
            0x30, 0x82, 0x01, 0x22, 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01,
            0x01, 0x05, 0x00, 0x03, 0x82, 0x01, 0x0F, 0x00, 0x30, 0x82, 0x01, 0x0A, 0x02, 0x82, 0x01, 0x01,
            0x00
        };
        /// <summary>
        /// These are the two bytes expected between the modulus and the exponent.
        /// </summary>
        private static readonly byte[] publicKeyElement2 = new byte[] { 0x02, 0x03 };


        private string content;
        public PublicKeyFromX509Pem(string content)
        {
            this.content = content;
        }

        public byte[] modulus()
        {
            byte[] result = null;

            int keyHeaderIndex = content.IndexOf(keyHeader);
            int keyFooterIndex = content.IndexOf(keyFooter);

            // Missing or reversed markers skip parsing, and the method returns null.
            if (keyHeaderIndex != -1 && keyFooterIndex != -1 && keyHeaderIndex < keyFooterIndex)
            {
                string content64 = content.Substring(keyHeaderIndex + keyHeader.Length, keyFooterIndex - keyHeaderIndex - keyHeader.Length).Trim();

                try
                {
                    RSACryptoServiceProvider RSA = ParsePublicKey(content64);

                    if (RSA != null)
                    {
                        RSAParameters dotNetKey = RSA.ExportParameters(false);

                        result = dotNetKey.Modulus;
                    }
                }
                catch (Exception ex)
                {
                    LogService.GetInstance().Error(ex.Message);
                }

            }

                return result;
        }

        private RSACryptoServiceProvider ParsePublicKey(string publicKey)
        {
            byte[] mod = new byte[256];
            byte[] exp = new byte[3];
            var pos = 0;

            byte[] PublicKey = Convert.FromBase64String(publicKey);
            // The total follows from the layout read below: 33 prefix bytes + 256 modulus bytes +
            // 2 separator bytes + 3 exponent bytes = 294, so every BlockCopy stays in bounds.
            if (PublicKey.Length != 294)
            {
                throw new ArgumentException("Public key length is not 294 bytes");
            }

            // Size in bytes
            byte[] elem1 = new byte[publicKeyElement1.Length];
            Buffer.BlockCopy(PublicKey, pos, elem1, 0, elem1.Length);
            pos += elem1.Length;
            if (!publicKeyElement1.SequenceEqual(elem1))
            {
                throw new ArgumentException("Unexpected public key format");
            }

            // Modulus in bytes
            Buffer.BlockCopy(PublicKey, pos, mod, 0, mod.Length);
            // The modulus occupies offsets 33 to 288, so pos becomes 289.
            pos += mod.Length;

            // Size (2 bytes), Should = 0x0203
            byte[] elem2 = new byte[publicKeyElement2.Length];
            // These are offsets 289 and 290; pos then becomes 291, and the exponent's 3 bytes end
            // exactly at 294.
            Buffer.BlockCopy(PublicKey, pos, elem2, 0, publicKeyElement2.Length);
            pos += publicKeyElement2.Length;
            if (!publicKeyElement2.SequenceEqual(elem2))
            {
                throw new ArgumentException("Unexpected public key format.");
            }

            // Exponent (3 bytes) Should = 0x010001
            Buffer.BlockCopy(PublicKey, pos, exp, 0, exp.Length);

            // ImportParameters loads only the modulus and exponent, so the provider holds a
            // public-only key of the 2048-bit size that a 256-byte modulus implies.
            var rsa = new RSACryptoServiceProvider(2048);
            RSAParameters par = new RSAParameters();
            par.Modulus = mod;
            par.Exponent = exp;
            rsa.ImportParameters(par);
            return rsa;
        }
    }
}
