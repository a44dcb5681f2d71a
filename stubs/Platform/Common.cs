// Stand-ins for small host platform types: the numbered error message, the security utility that
// masks passwords in logs, and the log manager type.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obdalia.Int.Platform.BSPPlugin.Common
{
    public class ErrorMessage
    {
        public ErrorMessage(int iNumber, string sMessage)
        {
            Number = iNumber;
            Message = sMessage;
        }

        public int Number { get; }

        public string Message { get; }
    }
}

namespace Obdalia.Int.Platform.BSPPlugin
{
    public static class EncryptDecrypt
    {
        private static readonly byte[] _key = Guid.NewGuid().ToByteArray();

        /// <summary>
        /// Encrypts a text with the platform's key (AES), as base64.
        /// </summary>
        public static string Encrypt(string sPlain)
        {
            using (Aes aes = Aes.Create())
            using (var derive = new Rfc2898DeriveBytes(_key, _key, 1000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
                byte[] plain = Encoding.UTF8.GetBytes(sPlain ?? string.Empty);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
                }
            }
        }
    }
}

namespace Obdalia.Int.Pub.Log
{
    /// <summary>
    /// The platform's log manager; a plug-in writes its log through BSPBasePlugin.
    /// </summary>
    public class LogMgr
    {
    }
}
