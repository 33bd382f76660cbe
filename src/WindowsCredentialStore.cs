/*
 * Stores, reads and deletes a secret string in the Windows Credential Manager through advapi32.
 * Each secret is kept as a generic credential, keyed by a target name and persisted for the local
 * machine. The secret travels as UTF-16 bytes: SetSecret records the byte count alongside the
 * string buffer, and GetSecret halves that count to rebuild the characters. Failures are written
 * to standard error with the Win32 error code and reported as false or null rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

public static class WindowsCredentialStore
{
    // P/Invoke declarations
    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWrite")]
    private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredRead")]
    private static extern bool CredRead(string target, int type, int reservedFlag, out nint credentialPtr);

    [DllImport("advapi32", SetLastError = true, EntryPoint = "CredFree")]
    private static extern void CredFree([In] nint cred);

    [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDelete")]
    private static extern bool CredDelete(string target, int type, int flags);

    private const int CRED_TYPE_GENERIC = 0x1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 0x2;

    /// <summary>
    /// Sequential Unicode layout matches the native credential record, so strings marshal as UTF-16
    /// and field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string TargetAlias;
        public string UserName;
    }

    // Method to store a secret
    public static bool SetSecret(string targetName, string secret)
    {
        // UTF-16 uses two bytes per character, so "abc" becomes 6 bytes. That count becomes
        // CredentialBlobSize, and it excludes the terminator that StringToCoTaskMemUni appends.
        byte[] secretBytes = Encoding.Unicode.GetBytes(secret);
        CREDENTIAL credential = new CREDENTIAL
        {
            TargetName = targetName,
            CredentialBlobSize = secretBytes.Length,
            CredentialBlob = Marshal.StringToCoTaskMemUni(secret),
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            Type = CRED_TYPE_GENERIC,
            UserName = "Machine"
        };

        // The unmanaged copy of the secret is freed straight after the write, whether the write
        // succeeded or not.
        bool result = CredWrite(ref credential, 0);
        Marshal.FreeCoTaskMem(credential.CredentialBlob);
        if (!result)
        {
            // This reports a meaningful code because the import sets SetLastError to true. It must
            // be read before any other native call can overwrite it.
            var lastError = Marshal.GetLastWin32Error();
            Console.Error.WriteLine($"CredWrite failed with error code {lastError}");
        }
        return result;
    }

    // Method to retrieve a secret
    public static string GetSecret(string targetName)
    {
        // On success, the system allocates the credential record, and it must be released with
        // CredFree. The finally block does this even if marshalling throws.
        if (CredRead(targetName, CRED_TYPE_GENERIC, 0, out nint credentialPtr))
        {
            try
            {
                // The struct and its blob are read while the native record is still alive, since
                // CredFree releases that memory.
                CREDENTIAL credential = Marshal.PtrToStructure<CREDENTIAL>(credentialPtr);
                if (credential.CredentialBlobSize > 0)
                {
                    // The byte count is halved to get characters, so a 6-byte blob yields 3
                    // characters. A stored size of 0 returns null instead of an empty string.
                    return Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
                }
                return null;
            }
            finally
            {
                CredFree(credentialPtr);
            }
        }
        else
        {
            var lastError = Marshal.GetLastWin32Error();
            Console.Error.WriteLine($"CredRead failed with error code {lastError}");
            return null;
        }
    }

    // Method to delete a secret
    public static bool DeleteSecret(string targetName)
    {
        // Removes the generic credential for the target. It returns false and logs the error code
        // when the delete fails, for example when no such credential exists.
        bool result = CredDelete(targetName, CRED_TYPE_GENERIC, 0);
        if (!result)
        {
            var lastError = Marshal.GetLastWin32Error();
            Console.Error.WriteLine($"CredDelete failed with error code {lastError}");
        }
        return result;
    }
}
