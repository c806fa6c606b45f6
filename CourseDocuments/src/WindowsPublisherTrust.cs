/*
 * Checks a file's Authenticode signature through WinVerifyTrust. When a thumbprint is given, it
 * also requires the file's signer certificate to match that thumbprint. Any exception or nonzero
 * result yields false, and the unmanaged buffers are freed in every case.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CourseDocuments;

internal static class WindowsPublisherTrust
{
    public static bool Valid(string file, string? thumbprint = null)
    {
        var path = Marshal.StringToCoTaskMemUni(file);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        // The Size fields carry the marshaled struct sizes that the native API expects.
        var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), UI = 2, Choice = 1, File = fileInfo, State = 1, Flags = 0x1010 };
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = path }, fileInfo, false);
            if (WinVerifyTrust(IntPtr.Zero - 1, ref action, ref data) != 0) return false;
            if (thumbprint is null) return true;
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            // The comparison ignores case, so uppercase and lowercase hex thumbprints both match.
            return certificate.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
        finally
        {
            // A second call with State 2 closes the verification state kept since the first call,
            // and it runs even when verification failed.
            data.State = 2;
            WinVerifyTrust(IntPtr.Zero - 1, ref action, ref data);
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeCoTaskMem(path);
        }
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint Size;
        public IntPtr Path;
        public IntPtr Handle;
        public IntPtr Subject;
    }
    private struct TrustData
    {
        public uint Size;
        public IntPtr Policy;
        public IntPtr Sip;
        public uint UI;
        public uint Revocation;
        public uint Choice;
        public IntPtr File;
        public uint State;
        public IntPtr StateData;
        public IntPtr Url;
        public uint Flags;
        public uint Context;
        public IntPtr Signature;
    }
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, ref TrustData data);
}
