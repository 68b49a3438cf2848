/*
 * Keeps a single session token in the Windows credential store as a generic credential under one
 * fixed target name, through advapi32 P/Invoke. Write stores the token's UTF-16 bytes, Read turns
 * them back into a string, and Delete removes the entry.
 */
using System.Runtime.InteropServices;

namespace QuareVex.Windows;

public static class CredentialStore
{
    private const string Target = "QuareVex.Windows.Session";
    private const int Generic = 1;
    private const int LocalMachine = 2;

    /// <summary>
    /// Field order and types mirror the native credential structure. The Unicode charset marshals
    /// the string fields as wide-character pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint BlobSize;
        public IntPtr Blob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32")]
    private static extern void CredFree(IntPtr credential);

    public static string? Read()
    {
        // Returns null when no credential exists or the read fails. The system-allocated buffer is
        // released with CredFree in the finally block.
        if (!CredRead(Target, Generic, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return credential.BlobSize == 0
                ? null
                : Marshal.PtrToStringUni(credential.Blob, (int)credential.BlobSize / 2);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public static void Write(string token)
    {
        var blob = Marshal.StringToCoTaskMemUni(token);
        try
        {
            var credential = new Credential
            {
                Type = Generic,
                TargetName = Target,
                Blob = blob,
                BlobSize = (uint)(token.Length * 2),
                Persist = LocalMachine,
                UserName = Environment.UserName
            };
            if (!CredWrite(ref credential, 0))
                throw new InvalidOperationException("Windows не сохранила защищённую сессию");
        }
        finally
        {
            // The unmanaged copy is freed whether or not CredWrite succeeded.
            Marshal.FreeCoTaskMem(blob);
        }
    }

    /// <summary>
    /// The result is ignored, so deleting a credential that does not exist is silent.
    /// </summary>
    public static void Delete() => CredDelete(Target, Generic, 0);
}
