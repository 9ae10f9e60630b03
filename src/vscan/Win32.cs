/*
 * Declares P/Invoke signatures for two kernel32 functions, GetModuleHandle and GetProcAddress,
 * which together look up a loaded module's handle and then an exported function's address by name.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace VirtualSoftwareScan
{
    // Following class isn't used
    internal static class Win32
    {
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    }
}
