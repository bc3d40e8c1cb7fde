/*
 * Declares the Win32 entry points and struct layouts the setup calls for the OS version, the
 * native processor architecture and WOW64, window handles and messages, crash minidumps and ANSI
 * registry reads. It also holds one helper with its own body, customize_title, which turns on a
 * dialog frame for a WPF window. The structs use sequential layout, so fields map in declared
 * order onto the native memory. The extern methods pass results straight back as native return
 * codes or BOOLs, and callers must check those results themselves.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace fenrivo
{
    static class winapi
    {
        /// <summary>
        /// With CharSet.Unicode, CSDVersion marshals as a fixed 128-character wide buffer.
        /// RtlGetVersion reads OSVersionInfoSize, so callers set it to Marshal.SizeOf of this
        /// struct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public int OSVersionInfoSize;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            public ushort ServicePackMajor;
            public ushort ServicePackMinor;
            public ushort SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>
        /// Compared against ProductType to tell server editions from workstation editions.
        /// </summary>
        public const byte VER_NT_SERVER = 3;

        /// <summary>
        /// Returns an NTSTATUS, which is zero on success, and reports the real OS version whatever
        /// the process's compatibility manifest says.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            /// <summary>
            /// The pointer-sized fields use IntPtr and UIntPtr, so the layout matches in both
            /// 32-bit and 64-bit processes.
            /// </summary>
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        /// <summary>
        /// These are the values found in SYSTEM_INFO.wProcessorArchitecture.
        /// </summary>
        public const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        public const ushort PROCESSOR_ARCHITECTURE_ARM = 5;
        public const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        public const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        public const ushort PROCESSOR_ARCHITECTURE_ARM64 = 12;

        /// <summary>
        /// Unlike GetSystemInfo, this reports the machine's own architecture even when called from
        /// a 32-bit process under WOW64.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// SetLastError lets a caller read Marshal.GetLastWin32Error when this returns false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        public static extern bool UpdateWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter,
            string lpszClass, string lpszWindow);

        /// <summary>
        /// Writes a dump of hProcess into the open file hFile. DumpType is a set of flags, and the
        /// three trailing pointers may be zero.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true)]
        public static extern bool MiniDumpWriteDump(IntPtr hProcess, int ProcessId, IntPtr hFile,
            int DumpType, IntPtr ExceptionParam, IntPtr UserStreamParam, IntPtr CallbackParam);

        /// <summary>
        /// RegistryHive values equal the predefined HKEY handle values, so a hive passes directly
        /// as hKey. VBByRefStr sends the subkey as an ANSI in/out buffer. A key opened successfully
        /// into phkResult must be released with RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, EntryPoint = "RegOpenKeyExA")]
        public static extern int RegOpenKeyEx(RegistryHive hKey,
            [MarshalAs(UnmanagedType.VBByRefStr)] ref string subKey, int options, int sam,
            out UIntPtr phkResult);

        /// <summary>
        /// lpcbData holds the buffer size in bytes on input and the size of the data on output.
        /// When the buffer is too small, the call returns ERROR_MORE_DATA instead of filling
        /// lpData.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi)]
        public static extern int RegQueryValueExA(UIntPtr hKey, string lpValueName, int lpReserved,
            ref uint lpType, StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(UIntPtr hKey);

        const int GWL_EXSTYLE = -20;
        const int WS_EX_DLGMODALFRAME = 0x0001;
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
            SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int new_long);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwnd_insert_after, int x, int y,
            int width, int height, uint flags);

        // a dialog frame has no icon on its title bar
        public static void customize_title(Window wnd)
        {
            // The handle is zero until the window's native source exists, so call this from
            // SourceInitialized or later.
            IntPtr hwnd = new WindowInteropHelper(wnd).Handle;
            // ORing the flag in keeps every extended style bit the window already has.
            SetWindowLong(hwnd, GWL_EXSTYLE,
                GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_DLGMODALFRAME);
            // An extended style change only shows after SWP_FRAMECHANGED. The other flags keep the
            // window's position, size and z-order, which is why the zeros passed here are ignored.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }
    }
}
