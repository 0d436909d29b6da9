using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace weldaVo.Work.Tools
{
    /// <summary>
    /// The signature handler class.
    /// </summary>
    public static class SignatureHandler
    {
        /// <summary>
        /// The method to invoke signature verifier.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns>
        /// True if it's signed by weldaVo, otherwise return false.
        /// </returns>
        public static bool InvokeVerifier(string args)
        {
            bool isValid = false;

            try
            {
                // Start with UAC as always
                IWorkProcessStartInfo startInfo = WorkProcessStartInfo.CreateInstance();
                // Shell execute is what lets the verifier start with elevation; the arguments go
                // in as a single string.
                startInfo.UseShellExecute = true;
                startInfo.FileName = Path.Combine(WEnvironment.GetFolderPath(WEnvironment.SpecialFolder.UpdaterBits), "weldaVoUpdaterVerify.exe");
                startInfo.Arguments = args;

                IWorkProcess verifier = WorkProcess.StartWithStartInfo(startInfo);

                // The wait is at most 60000 ms; a verifier not started or still running counts as
                // invalid, and ExitCode is read only after a completed wait.
                isValid = true == verifier?.WaitForExit(1000 * 60 * 1) && verifier.ExitCode == 0;
            }
            catch (Exception exception)
            {
                Log.PublishException(ExceptionType.Errors, exception, string.Empty);
            }

            Log.Debug($"verify result: {isValid}");

            return isValid;
        }

        /// <summary>
        /// Determines if the specified file is digitally signed.
        /// </summary>
        /// <param name="localFile">The local file.</param>
        /// <returns>
        /// True if it's signed by weldaVo, otherwise return false.
        /// </returns>
        public static bool IsFileDigitallySigned(string localFile)
        {
            if (string.IsNullOrEmpty(localFile))
            {
                throw new ArgumentNullException(nameof(localFile));
            }

            if (!WorkFile.Exists(localFile))
            {
                throw new ArgumentException("file does not exist", nameof(localFile));
            }

            Log.Debug($"check digital signature of {localFile}");

            bool isValid = false;

            try
            {
                // An unsigned file throws here, which the catch turns into false.
                X509Certificate publisher = X509Certificate.CreateFromSignedFile(localFile);

                X509Certificate2 publisher2 = new X509Certificate2(publisher);

                // Revocation is checked online for every certificate in the chain, with each
                // retrieval limited to one minute.
                X509Chain chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationFlag = X509RevocationFlag.EntireChain,
                        RevocationMode = X509RevocationMode.Online,
                        // twitch, as it can hang on Win2k for a long time before it times out
                        UrlRetrievalTimeout = new TimeSpan(0, 1, 0),
                        VerificationFlags = X509VerificationFlags.NoFlag
                    }
                };

                // Only a chain that builds is inspected further. The subject must contain the CN
                // part and, somewhere after it, the O part; the pattern is not anchored.
                if (chain.Build(publisher2))
                {
                    Log.Debug($"Publisher: {publisher2.SubjectName.Name}");
                    Log.Debug($"Valid From: {publisher2.GetEffectiveDateString()}");
                    Log.Debug($"Valid To: {publisher2.GetExpirationDateString()}");
                    Log.Debug($"Issued By: {publisher2.Issuer}");

                    // The chain names the signer; WinVerifyTrust tells that the file's contents
                    // are still those that were signed.
                    isValid = IsSignatureIntact(localFile) && Regex.IsMatch(publisher2.SubjectName.Name, @"(CN=weldaVo LLC).*(O=weldaVo LLC)");
                }
            }
            catch (Exception exception)
            {
                Log.PublishException(ExceptionType.Errors, exception, string.Empty);
            }

            Log.Debug($"verify result: {isValid}");

            return isValid;
        }

        /// <summary>
        /// Verifies the file's Authenticode signature against the file's contents; revocation is
        /// left to the chain above.
        /// </summary>
        private static bool IsSignatureIntact(string localFile)
        {
            // cbStruct must hold each structure's marshaled size, as WinVerifyTrust requires.
            var fileInfo = new NativeMethods.WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(NativeMethods.WinTrustFileInfo)), pcwszFilePath = localFile };
            var trustData = new NativeMethods.WinTrustData
            {
                cbStruct = Marshal.SizeOf(typeof(NativeMethods.WinTrustData)),
                dwUIChoice = 2,     // WTD_UI_NONE
                dwUnionChoice = 1,  // WTD_CHOICE_FILE
                pFile = Marshal.AllocHGlobal(fileInfo.cbStruct)
            };

            // The file info lives in an unmanaged block owned by this method and freed in finally.
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(fileInfo, trustData.pFile, false);
                // Only a return of 0 counts as intact; every other result gives false.
                return NativeMethods.WinVerifyTrust(IntPtr.Zero, NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2, ref trustData) == 0;
            }
            finally
            {
                // DestroyStructure releases the marshaled path string before the block itself is
                // freed.
                Marshal.DestroyStructure(trustData.pFile, typeof(NativeMethods.WinTrustFileInfo));
                Marshal.FreeHGlobal(trustData.pFile);
            }
        }

        /// <summary>
        /// Gets the checksum of the specified file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The checksum.</returns>
        public static string GetChecksum(string filePath)
        {
            // Any failure, such as an unreadable file, returns an empty string.
            string checksum = string.Empty;

            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    StringBuilder stringBuilder = new StringBuilder();

                    // The whole file is read into memory; the 16-byte MD5 hash becomes 32
                    // uppercase hex characters.
                    foreach (byte @byte in md5.ComputeHash(WorkFile.ReadAllBytes(filePath)))
                    {
                        stringBuilder.Append(@byte.ToString("X2"));
                    }

                    checksum = stringBuilder.ToString();
                }
            }
            catch (Exception exception)
            {
                Log.PublishException(ExceptionType.Errors, exception, string.Empty);
            }

            Log.Debug($"checksum: {checksum}, file: {filePath}");

            return checksum;
        }
    }
}
