using System;
using System.Security.Cryptography;
using System.Text;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// Encrypts the proxy password kept in the configuration file with the machine's data
    /// protection key, as Base64 text; an empty value stays empty.
    /// </summary>
    public static class PasswordConverter
    {
        public static string EncryptPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string DecryptPassword(string encryptedPassword)
        {
            if (string.IsNullOrEmpty(encryptedPassword))
            {
                return string.Empty;
            }
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedPassword), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
