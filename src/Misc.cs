using System;
using System.Runtime.InteropServices;

namespace AppGenerateCSR
{
    class Misc
    {
        // Returns the plain text of a SecureString; the unmanaged copy is zeroed and freed.
        public string convertToUNSecureString(System.Security.SecureString secureString)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
