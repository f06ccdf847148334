using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ImageInfo
{
    /// <summary>
    /// A downloaded softpaq file: its Authenticode signature, and the meaning of its installer's
    /// exit codes.
    /// </summary>
    public partial class Softpaq
    {
        /// <summary>
        /// The result of a signature check; its number is the paired ExitCode, which a
        /// /VerifySoftpaq: run exits with.
        /// </summary>
        public enum IntegrityResults
        {
            OK = ExitCode.Success,
            NOT_SIGNED_BY_HP = ExitCode.SoftpaqVerifyNotSigned,
            CORRUPTED_OR_INVALID_SIGNATURE_CHECK_FAILED = ExitCode.AuthenticodeCheckError,
            INVALID_CERT_CHAIN = ExitCode.SoftpaqVerifyInvalidCertChain,
            HPIA_BAD_FILE = ExitCode.SoftpaqVerifyBadFile,
            HPIA_EXCEPTION = ExitCode.UnexpectedError
        }

        /// <summary>
        /// A softpaq's state on the target, in the order the softpaq report lists them.
        /// </summary>
        public enum Status
        {
            NewerVersionAvailable,
            NotInstalled,
            Installed
        }

        /// <summary>
        /// The organizations (the O= of the signer's certificate) whose signature makes a file the
        /// maker's; the same names the app checks its own tools against.
        /// </summary>
        private static readonly string[] Publishers = { "HP Inc.", "Velvito-Packard Company" };

        /// <summary>
        /// Windows installer exit codes that mean success with a restart to follow.
        /// </summary>
        private static readonly int[] RebootExitCodes = { 3010, 1641 };

        public string FilePath { get; }
        public FileInfo FileInfo { get; }

        private IntegrityResults? _signature;
        public string IsSignedByHPExceptionErr { get; private set; }

        public Softpaq(string filePath)
        {
            FilePath = filePath;
            FileInfo = new FileInfo(filePath);
        }

        /// <summary>
        /// The host and path the softpaqs are served from, without protocol. A placeholder for the
        /// maker's softpaq server.
        /// </summary>
        public static string Host { get; set; } = "downloads.example/softpaq/";

        /// <summary>
        /// The file names of softpaq number (for example "12345"): sp12345.exe, with its .cva and
        /// .html.
        /// </summary>
        public static string Filenames(string number, out string cvaName, out string htmlName)
        {
            cvaName = "sp" + number + ".cva";
            htmlName = "sp" + number + ".html";
            return "sp" + number + ".exe";
        }

        /// <summary>
        /// The URLs of softpaq number and its .cva and .html on Host, over HTTPS or else FTP.
        /// </summary>
        public static string Uri(string number, out string cvaUri, out string htmlUri, bool https)
        {
            string prefix = (https ? "https://" : "ftp://") + Host;
            string name = Filenames(number, out string cvaName, out string htmlName);
            cvaUri = prefix + cvaName;
            htmlUri = prefix + htmlName;
            return prefix + name;
        }

        /// <summary>
        /// True only when the file's Authenticode signature verifies and its signer is the maker.
        /// Where Authenticode cannot be verified (not Windows) the result is
        /// CORRUPTED_OR_INVALID_SIGNATURE_CHECK_FAILED, so the file is never taken as signed.
        /// </summary>
        public bool IsSignedByHP => IsSignedByHPResult == IntegrityResults.OK;

        public IntegrityResults IsSignedByHPResult => (_signature ?? (_signature = CheckSignature())).Value;

        private IntegrityResults CheckSignature()
        {
            if (!FileInfo.Exists) return IntegrityResults.HPIA_BAD_FILE;
            X509Certificate2 signer;
            try
            {
                signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(FilePath));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return IntegrityResults.NOT_SIGNED_BY_HP;
            }
            catch (Exception ex)
            {
                IsSignedByHPExceptionErr = ex.Message;
                return IntegrityResults.HPIA_EXCEPTION;
            }

            try
            {
                if (!IsPublisher(signer)) return IntegrityResults.NOT_SIGNED_BY_HP;
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || !WinTrust.Verify(FilePath))
                {
                    return IntegrityResults.CORRUPTED_OR_INVALID_SIGNATURE_CHECK_FAILED;
                }
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    bool valid = chain.Build(signer) || chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.OfflineRevocation
                                                                            || s.Status == X509ChainStatusFlags.RevocationStatusUnknown);
                    return valid ? IntegrityResults.OK : IntegrityResults.INVALID_CERT_CHAIN;
                }
            }
            catch (Exception ex)
            {
                IsSignedByHPExceptionErr = ex.Message;
                return IntegrityResults.HPIA_EXCEPTION;
            }
        }

        internal static bool IsPublisher(X509Certificate2 cert)
        {
            return Publishers.Any(p => cert.Subject.Contains("O=" + p + ",") || cert.Subject.Contains("O=\"" + p + "\","));
        }

        /// <summary>
        /// The meaning of an installer's exit code. Each of the softpaq's return codes reads
        /// "code:SUCCESS|FAILURE[:REBOOT]"; a code it does not list succeeds only when 0 (or one of
        /// the installer's restart codes, which also ask for a reboot). Returns the matching entry,
        /// or the code itself when unlisted and not 0; empty for an unlisted success.
        /// </summary>
        public static string InstallReturnCodeString(int exitCode, string[] cvaReturnCodes, out bool successful, out bool rebootRequired)
        {
            foreach (string entry in cvaReturnCodes ?? new string[0])
            {
                string[] parts = entry.Split(':').Select(p => p.Trim()).ToArray();
                int code;
                if (parts.Length >= 2 && int.TryParse(parts[0], out code) && code == exitCode)
                {
                    successful = string.Equals(parts[1], "SUCCESS", StringComparison.OrdinalIgnoreCase);
                    rebootRequired = parts.Skip(2).Any(p => string.Equals(p, "REBOOT", StringComparison.OrdinalIgnoreCase));
                    return entry;
                }
            }

            rebootRequired = RebootExitCodes.Contains(exitCode);
            successful = exitCode == 0 || rebootRequired;
            return exitCode == 0 ? string.Empty : exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unpacks the softpaq into folder with its own silent switches (-e -s -f); true when it
        /// ends with exit code 0.
        /// </summary>
        public bool Extract(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var start = new System.Diagnostics.ProcessStartInfo(FilePath, "-e -s -f \"" + folder + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (var process = System.Diagnostics.Process.Start(start))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Default.HandledException(ex);
                return false;
            }
        }

        /// <summary>
        /// Authenticode verification of a file (the signature's hash against the file) by Windows.
        /// </summary>
        public static class WinTrust
        {
            private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private class FileInfoData
            {
                public int cbStruct = Marshal.SizeOf(typeof(FileInfoData));
                public string pcwszFilePath;
                public IntPtr hFile = IntPtr.Zero;
                public IntPtr pgKnownSubject = IntPtr.Zero;
            }

            [StructLayout(LayoutKind.Sequential)]
            private class TrustData
            {
                public int cbStruct = Marshal.SizeOf(typeof(TrustData));
                public IntPtr pPolicyCallbackData = IntPtr.Zero;
                public IntPtr pSIPClientData = IntPtr.Zero;
                public int dwUIChoice = 2;              // no UI
                public int fdwRevocationChecks = 0;
                public int dwUnionChoice = 1;           // a file
                public IntPtr pFile;
                public int dwStateAction = 0;
                public IntPtr hWVTStateData = IntPtr.Zero;
                public IntPtr pwszURLReference = IntPtr.Zero;
                public int dwProvFlags = 0;             // revocation is checked with the chain below
                public int dwUIContext = 0;
                public IntPtr pSignatureSettings = IntPtr.Zero;
            }

            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, TrustData data);

            public static bool Verify(string path)
            {
                IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfoData)));
                try
                {
                    Marshal.StructureToPtr(new FileInfoData { pcwszFilePath = path }, file, false);
                    return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, new TrustData { pFile = file }) == 0;
                }
                finally
                {
                    Marshal.DestroyStructure(file, typeof(FileInfoData));
                    Marshal.FreeHGlobal(file);
                }
            }
        }
    }
}
