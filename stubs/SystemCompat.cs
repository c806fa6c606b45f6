// net48 stand-in for .NET 8 base-library members that net48 and Polyfill lack: Environment.TickCount64,
// double.IsFinite, MathF, nint.Zero and IntPtr/int comparisons, Path.IsPathFullyQualified, X86Base.
using System.Diagnostics;

namespace System
{
    internal static class SystemCompat
    {
        extension(Environment)
        {
            // Milliseconds of the monotonic clock, which counts from system start as GetTickCount64 does.
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Path)
        {
            // The running system's rule: rooted at "/" on Unix; a drive root ("C:\") or a UNC or device
            // path ("\\server", "\\?\") on Windows.
            public static bool IsPathFullyQualified(string path)
            {
                if (path is null) throw new ArgumentNullException(nameof(path));
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                static bool Separator(char c) => c is '\\' or '/';
                return path.Length >= 2 && Separator(path[0])
                    ? Separator(path[1]) || path[1] == '?'
                    : path.Length >= 3 && path[1] == ':' && Separator(path[2]) && (path[0] | 0x20) is >= 'a' and <= 'z';
            }
        }

        extension(IntPtr)
        {
            public static bool operator ==(IntPtr left, int right) => left == new IntPtr(right);
            public static bool operator !=(IntPtr left, int right) => left != new IntPtr(right);
        }
    }

    // A separate class: nint and IntPtr are one type in metadata.
    internal static class NativeIntCompat
    {
        extension(nint)
        {
            public static nint Zero => 0;
        }
    }

    internal static class MathF
    {
        public const float PI = 3.14159265f;
        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Cos(float x) => (float)Math.Cos(x);
    }
}

namespace System.Runtime.Intrinsics.X86
{
    // net48 has no hardware intrinsics, so X86Base is unsupported here, as .NET 8 reports it where the
    // instruction set is unavailable.
    internal abstract class X86Base
    {
        public static bool IsSupported => false;
        public static (int Eax, int Ebx, int Ecx, int Edx) CpuId(int functionId, int subFunctionId) =>
            throw new PlatformNotSupportedException();
    }
}
