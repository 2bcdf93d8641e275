namespace Microsoft.Shell
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// The Windows API methods that are used in the application.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>
        /// The <see cref="IntPtr"/> that represents a window message being received.
        /// </summary>
        /// <param name="uMsg">The Windows window message.</param>
        /// <param name="wParam">The wParam value of the window message.</param>
        /// <param name="lParam">The lParam value of the window message.</param>
        /// <param name="handled">True if the message was handled.</param>
        /// <returns>The result value based on the specific window message being handled.</returns>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        /// <summary>
        /// The Shell32 CommandLineToArgvW method to turn a command line string into a list of arguments.
        /// </summary>
        /// <param name="cmdLine">The command line used for starting the application.</param>
        /// <param name="numArgs">The count of command line arguments.</param>
        /// <returns>An array of pointers for accessing each argument in the argument list.</returns>
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        /// <summary>
        /// A method to free a block of local memory.
        /// </summary>
        /// <param name="hMem">A handle to the local memory object.</param>
        /// <returns>Null if successful.</returns>
        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// A C# implementation of the CommandLineToArgvW method.
        /// </summary>
        /// <param name="cmdLine">The command line used for starting the application.</param>
        /// <returns>An array of parsed command line arguments.</returns>
        /// <exception cref="Win32Exception">Raised if calling the CommandLineToArgvW method fails.</exception>
        /// <see href="http://msdn.microsoft.com/library/windows/desktop/bb776391.aspx">CommandLineToArgvW</see>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            // Starts as Zero so that the finally block always has a defined handle, even when the
            // native call fails.
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                argv = CommandLineToArgvW(cmdLine, out numArgs);
                // Zero signals failure. Nothing was allocated in that case, so the finally block
                // frees Zero.
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // The returned block begins with numArgs pointers whose size depends on the
                    // process. For example, the third argument (i = 2) is at offset 16 in a 64-bit
                    // process and at offset 8 in a 32-bit one.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    // Each argument is a null-terminated UTF-16 string. It must be copied into a
                    // managed string before the block is freed.
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                // The pointer array and the strings are released through this single handle. It
                // runs after every copy is made, whether the method returns or throws.
                LocalFree(argv);
            }
        }
    }
}
