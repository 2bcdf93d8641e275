/*
 * Detects the runtime platform, telling Mono on Linux or macOS apart from Windows and checking
 * Windows for the embedded suite flag through GetVersionEx. It also offers small helpers for
 * serial port names, a fixed list of baud rates, UTC-to-local conversion, filename validation and
 * choosing a free file name in a directory.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Mirotix.Platform
{
    public class SystemUtilities
    {
        public enum Platform : byte
        {
            WindowsXP,
            WindowsXPEmbedded,
            Linux,
            OSX,
            Android
        }

        /// <summary>
        /// Laid out to match the Win32 extended version structure that GetVersionEx fills; field
        /// order and the 128-character inline string must stay as they are for the marshalled
        /// fields to line up.
        /// </summary>
        private struct OSVERSIONINFO
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Matches any of backslash, slash, colon, asterisk, question mark, double quote,
        /// less-than, greater-than or pipe.
        /// </summary>
        private static Regex InvalidFilenameChars = new Regex("[\\\\/:*?\"<>|]");

        private static int VER_SUITE_BACKOFFICE = 4;
        private static int VER_SUITE_BLADE = 1024;
        private static int VER_SUITE_COMPUTE_SERVER = 16384;
        private static int VER_SUITE_DATACENTER = 128;
        private static int VER_SUITE_ENTERPRISE = 2;
        private static int VER_SUITE_EMBEDDEDNT = 64;
        private static int VER_SUITE_PERSONAL = 512;
        private static int VER_SUITE_SINGLEUSERTS = 256;
        private static int VER_SUITE_SMALLBUSINESS = 1;
        private static int VER_SUITE_SMALLBUSINESS_RESTRICTED = 32;
        private static int VER_SUITE_STORAGE_SERVER = 8192;
        private static int VER_SUITE_TERMINAL = 16;
        private static int VER_SUITE_WH_SERVER = 32768;
        private static int VER_NT_DOMAIN_CONTROLLER = 2;
        private static int VER_NT_SERVER = 3;
        private static int VER_NT_WORKSTATION = 1;

        [DllImport("kernel32.Dll")]
        private static extern short GetVersionEx(ref OSVERSIONINFO o);

        /// <summary>
        /// Mono is checked first so the kernel32 import is called only when not running on Mono;
        /// the size field tells GetVersionEx which structure it was given, and the embedded flag is
        /// read from wSuiteMask.
        /// </summary>
        public static bool IsXPEmbedded()
        {
            if (IsMono())
                return false;

            var os = new OSVERSIONINFO
            {
                dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO))
            };
            GetVersionEx(ref os);
            return (os.wSuiteMask & VER_SUITE_EMBEDDEDNT) != 0;
        }

        /// <summary>
        /// A Mono run whose PlatformID is neither 4 nor 6 also counts, since GetPlatform falls back
        /// to WindowsXP for it.
        /// </summary>
        public static bool IsWindows()
        {
            var platform = GetPlatform();
            return platform == Platform.WindowsXP || platform == Platform.WindowsXPEmbedded;
        }

        /// <summary>
        /// Returns the platform for the current assembly being run
        /// </summary>
        public static Platform GetPlatform()
        {
            if (IsMono())
            {
                // The value is compared as an integer; any value other than the two labels leaves
                // the switch and falls through to WindowsXP.
                switch ((int)Environment.OSVersion.Platform)
                {
                    case 4: // MONO Unix PlatformID value
                        return Platform.Linux;
                    case 6: // MONO MacOSX PlatformID value
                        return Platform.OSX;
                }
            }
            else if (IsXPEmbedded())
                return Platform.WindowsXPEmbedded;

            return Platform.WindowsXP;
        }

        /// <summary>
        /// Returns true if the current assembly is running on the Mono runtime
        /// </summary>
        public static bool IsMono()
        {
            // The test is whether the Mono.Runtime type can be found; the result is not cached.
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// Returns a list of available com port names
        /// </summary>
        public static string[] GetSerialPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public static string[] GetSerialBaudRates()
        {
            return new[] { "9600", "38400", "57600", "115200" };
        }

        /// <summary>
        /// Only UTC input is accepted; Local and Unspecified kinds throw InvalidTimeZoneException
        /// rather than being converted.
        /// </summary>
        public static DateTime GetLocalTime(DateTime now)
        {
            if (now.Kind != DateTimeKind.Utc)
                throw new InvalidTimeZoneException();

            return now.ToLocalTime();
        }

        public static bool IsValidFilename(string filename)
        {
            return !string.IsNullOrWhiteSpace(filename) && !InvalidFilenameChars.IsMatch(filename);
        }

        /// <summary>
        /// Returns a name, not a full path: if 'report.txt' exists in directory it tries
        /// 'report(2).txt', 'report(3).txt' and so on, returning the first that does not exist.
        /// Numbering starts at 2 so the existing file counts as the first.
        /// </summary>
        public static string GetNewFileName(string directory, string fileName)
        {
            if (!File.Exists(Path.Combine(directory, fileName)))
                return fileName;

            var noext = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            for (var i = 2; i <= int.MaxValue; ++i)
            {
                var next = string.Format("{0}({1}){2}", noext, i, ext);
                if (!File.Exists(Path.Combine(directory, next)))
                    return next;
            }

            throw new FormatException($"Cannot find a unique file name for '{fileName}' in '{directory}'. All {int.MaxValue-2} alternative names have been taken.");
        }
    }
}
