using log4net;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Trunking_Recorder
{
    /// <summary>
    /// Keeps the passwords of the settings file encrypted with Windows DPAPI for the current user,
    /// stored as Base64 text. Only that user on that machine can read them back.
    /// </summary>
    public static class SecureIt
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // An empty password is stored as "", the same as a password never set.
        public static string EncryptString(SecureString value)
        {
            if (value.Length == 0)
            {
                return "";
            }

            // The characters are copied as UTF-16 bytes straight from unmanaged memory, so the
            // password never becomes a managed string.
            byte[] data = new byte[value.Length * 2];
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                Marshal.Copy(ptr, data, 0, data.Length);
                return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                Array.Clear(data, 0, data.Length);
            }
        }

        // "" or text that cannot be decrypted (another user or machine) gives an empty password.
        // The result is read-only, as SqlCredential requires.
        public static SecureString DecryptString(string stored)
        {
            SecureString result = new SecureString();
            if (!string.IsNullOrEmpty(stored))
            {
                try
                {
                    byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                    for (int i = 0; i + 1 < data.Length; i += 2)
                    {
                        result.AppendChar((char)(data[i] | (data[i + 1] << 8)));
                    }
                    Array.Clear(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    log.DebugFormat("Unable to decrypt a stored password, it is treated as empty. Error: {0}", ex.Message);
                    result.Clear();
                }
            }
            result.MakeReadOnly();
            return result;
        }
    }
}
