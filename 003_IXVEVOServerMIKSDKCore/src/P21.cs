/*
 * Turns fixed-layout P21 command structures into packet bytes and manages the site's P21 material.
 * That material is kept as properties of the site control file, reached through the MIKSCCM given
 * to P21Utils. The counter is read and then stored incremented, so each UpdateP21CommandCounter
 * call yields the next value. Signing and modulus export both load their certificate through
 * RetrieveP21Certificate, which decodes the base64 property and reports INVALID_CERTIFICATE when
 * it is missing or empty. Only the types marked sequential with Pack = 1 have a layout
 * StructureToByteArray can use; 20h and 21h do not.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.Server.MIK.Logger;

namespace IXVEVO.Server.MIK.SDKCore
{
    public static class P21Data
    {
        // Site control file properties holding the P21 certificates (base64 PKCS#12 with the
        // private key) and the command counter.
        public const string sP21CertificateKEKey = "P21KECertificate";
        public const string sP21CertificateSKKey = "P21SKCertificate";
        public const string sP21CommandCounterKey = "P21CommandCounter";

        /// <summary>The packet bytes of a command structure, in its declared field order.</summary>
        public static byte[] StructureToByteArray(object structure)
        {
            // SizeOf counts the marshalled layout: ByValArray fields are inlined and Pack = 1 adds
            // no padding, so CommandType12h gives 4 + 256 = 260 bytes, 23h gives 5, 24h gives 12
            // and 26h gives 8.
            int size = Marshal.SizeOf(structure);
            byte[] bytes = new byte[size];
            // StructureToPtr can only write to unmanaged memory, so the bytes go through a native
            // buffer, which the finally block frees even when marshalling throws.
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // false: the buffer was just allocated, so it holds no earlier structure whose
                // contents would need freeing first.
                Marshal.StructureToPtr(structure, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return bytes;
        }
    }

    /// <summary>P21 provisioning data: command counter and signing sign-key modulus.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandType12h
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] p21Counter;
        /// <summary>
        /// 256 bytes is the modulus length of a 2048-bit RSA key, which is what GetPublicKeyModulus
        /// yields for such a certificate.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] p21SignPublicKeyModulus;
    }

    /// <summary>Recovery agent (environment) location; written field by field.</summary>
    public struct CommandType20h
    {
        /// <summary>
        /// No array sizes are declared here, so each array's length comes from the data put in it,
        /// and the fixed layout used by the other commands does not apply.
        /// </summary>
        public byte[] osRecoveryCounter;
        public byte[] version;
        public byte[] modulusPublicKey;
        public byte userNameSize;
        public byte[] username;
        public byte passwordSize;
        public byte[] password;
        public byte[] customRecoveryEnvironmentLocation;
    }

    /// <summary>OS recovery image location; written field by field.</summary>
    public struct CommandType21h
    {
        public byte[] osRecoveryCounter;
        public byte[] version;
        public byte[] modulusPublicKey;
        public byte userNameSize;
        public byte[] username;
        public byte passwordSize;
        public byte[] password;
        public byte[] customRecoveryLocation;
    }

    /// <summary>Provision type (deprovision, remove schedule).</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandType23h
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] osRecoveryCounter;
        public byte provisionType;
    }

    /// <summary>Platform recovery configuration flags.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandType24h
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] osRecoveryCounter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] biosConfigurationFlags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] reConfigurationFlags;
    }

    /// <summary>Platform recovery schedule.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandType26h
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] osRecoveryCounter;
        public byte dayOfTheWeek;
        public byte hour;
        public byte minute;
        public byte windowsSize;
    }

    /// <summary>
    /// The site's P21 material: the certificates and the command counter kept in the site control
    /// file, and signing with a certificate's private key.
    /// </summary>
    public class P21Utils
    {
        private static readonly ILogger log = LogService.GetInstance();
        /// <summary>
        /// Every counter and certificate read or write goes through this connection; P21Utils holds
        /// no other state.
        /// </summary>
        private readonly MIKSCCM m_MIKSCCM;

        public P21Utils(MIKSCCM mikSCCM)
        {
            m_MIKSCCM = mikSCCM;
        }

        /// <summary>The last counter value used; "0" before the first command.</summary>
        public MIKResult RetrieveP21CommandCounter(out string counterValue)
        {
            // The retrieve result is not checked: an absent property, or a read that leaves the
            // value empty, makes the counter read as "0".
            string value = "";
            m_MIKSCCM.RetrievePropertyInSiteControlFile(P21Data.sP21CommandCounterKey, ref value);
            counterValue = value == "" ? "0" : value;
            return MIKResult.SUCCESS;
        }

        /// <summary>Advances the stored counter and gives the new value, one per command.</summary>
        public MIKResult UpdateP21CommandCounter(out string counterValue)
        {
            string current;
            RetrieveP21CommandCounter(out current);
            // For example, a stored "41" gives "42", and a site with no counter goes from "0" to
            // "1". A stored value that is not a number makes UInt32.Parse throw.
            counterValue = (UInt32.Parse(current) + 1).ToString();
            // counterValue is set before the store, so the caller receives the new value even when
            // this returns a failure; check the result before using it.
            return m_MIKSCCM.StorePropertyInSiteControlFile(P21Data.sP21CommandCounterKey, counterValue);
        }

        public MIKResult RetrieveP21Certificate(string certificateKey, out byte[] certificate)
        {
            certificate = null;
            string value = "";
            // A failed read and an empty property give the same result code, so the caller cannot
            // tell them apart.
            if (m_MIKSCCM.RetrievePropertyInSiteControlFile(certificateKey, ref value) != MIKResult.SUCCESS || value == "")
            {
                log.Error(String.Format("The certificate \"{0}\" is not stored on the site", certificateKey));
                return MIKResult.INVALID_CERTIFICATE;
            }
            // Malformed base64 makes FromBase64String throw FormatException, which is not caught
            // here.
            certificate = Convert.FromBase64String(value);
            return MIKResult.SUCCESS;
        }

        /// <summary>SHA-256 PKCS#1 signature with the certificate's private key.</summary>
        public MIKResult SignP21Data(string certificateKey, byte[] data, out byte[] signature)
        {
            signature = null;
            byte[] certificateBytes;
            if (RetrieveP21Certificate(certificateKey, out certificateBytes) != MIKResult.SUCCESS)
            {
                // A missing certificate throws here instead of returning the code, unlike in
                // GetPublicKeyModulus.
                throw new MIKCertificateFetchException();
            }
            // The PKCS#12 is opened with no password. GetRSAPrivateKey gives null when the
            // certificate carries no RSA private key, and the next check turns that into
            // INVALID_CERTIFICATE.
            using (X509Certificate2 certificate = new X509Certificate2(certificateBytes, (string)null, X509KeyStorageFlags.Exportable))
            using (RSA key = certificate.GetRSAPrivateKey())
            {
                if (key == null)
                {
                    log.Error(String.Format("The certificate \"{0}\" has no RSA private key", certificateKey));
                    return MIKResult.INVALID_CERTIFICATE;
                }
                // The signature is as long as the key's modulus, which is 256 bytes for a 2048-bit
                // key.
                signature = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            return MIKResult.SUCCESS;
        }

        public MIKResult GetPublicKeyModulus(string certificateKey, out byte[] modulus)
        {
            modulus = null;
            byte[] certificateBytes;
            MIKResult result = RetrieveP21Certificate(certificateKey, out certificateBytes);
            if (result != MIKResult.SUCCESS)
            {
                return result;
            }
            using (X509Certificate2 certificate = new X509Certificate2(certificateBytes))
            using (RSA key = certificate.GetRSAPublicKey())
            {
                if (key == null)
                {
                    return MIKResult.INVALID_CERTIFICATE;
                }
                // false exports only the public parameters; Modulus holds the big-endian bytes of
                // n.
                modulus = key.ExportParameters(false).Modulus;
            }
            return MIKResult.SUCCESS;
        }
    }
}
