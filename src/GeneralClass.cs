/*
 * Supplies the global state and helpers the mail library relies on: a shared system definition
 * holding the mail account, the executable folder, password decryption, a network check, and an
 * error message table plus a tab-separated log file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

// The shared library of the ERP's programs, with the members that SendEmail.cs calls.
namespace GeneralClass
{
    public class SystemDef
    {
        public string MailID = "";
        public string MailPWD = "";
        /// <summary>
        /// Tests store it as the host, an optional :port, then Ê and True or False.
        /// </summary>
        public string MailServer = "";
    }

    public static class SystemClass
    {
        public static class General
        {
            /// <summary>
            /// Trailing slashes are trimmed, and callers join it with Path.Combine, so the log
            /// lands in the program's own folder.
            /// </summary>
            public static string gblstrExecutableDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            public static SystemDef objSystemDef = new SystemDef();
            static readonly byte[] bytKey = Convert.FromBase64String("pZn+RAvXsLB9iN3LRPn4JuSB3QSATKXI0wlMra0Vn3A=");

            // strText: Base64 of the 16-byte IV followed by the AES-CBC ciphertext.
            public static string Decrypt(string strText)
            {
                // Input shorter than 16 bytes makes Array.Copy throw; a wrong key or corrupt data
                // makes TransformFinalBlock throw CryptographicException, since Aes.Create
                // defaults to CBC with PKCS7 padding.
                byte[] bytData = Convert.FromBase64String(strText);
                byte[] bytIV = new byte[16];
                Array.Copy(bytData, bytIV, 16);
                using (Aes objAes = Aes.Create())
                using (ICryptoTransform objDecryptor = objAes.CreateDecryptor(bytKey, bytIV))
                {
                    return Encoding.UTF8.GetString(objDecryptor.TransformFinalBlock(bytData, 16, bytData.Length - 16));
                }
            }

            public static bool CheckInternetConnection()
            {
                // True when some non-loopback interface is up; no remote host is contacted.
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        public static class GlobalError
        {
            static readonly Dictionary<string, string> dicMessages = new Dictionary<string, string>
            {
                { "MailServDtlNt", "Valid Mail Server Details Not Found : Please Provide In Options" }
            };

            public static string GetMessage(string strKey)
            {
                // An unknown key throws KeyNotFoundException.
                return dicMessages[strKey];
            }

            // bShowMsg is for the host program's UI; this library only logs.
            public static void ErrorHandling(int intErrNo, Exception ex, bool bShowMsg, string strMessage, string strSource)
            {
                File.AppendAllText(Path.Combine(General.gblstrExecutableDir, "ErrorLog.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + intErrNo + "\t" + strSource + "\t" + strMessage + "\t"
                    + (ex == null ? "" : ex.ToString().Replace(Environment.NewLine, " | ")) + Environment.NewLine);
            }
        }
    }
}
