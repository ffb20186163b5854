using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Renrebex.Deployment
{
    /// <summary>
    /// Finds the process that started a process, through ntdll (Windows only).
    /// </summary>
    public static class ParentProcessUtils
    {
        /// <summary>
        /// Sequential layout with pointer-sized fields, and Marshal.SizeOf supplies its size, so
        /// the same struct serves 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        public static Process GetParentProcess()
        {
            return GetParentProcess(Process.GetCurrentProcess().Handle);
        }

        /// <summary>
        /// Null when the parent has already exited.
        /// </summary>
        public static Process GetParentProcess(IntPtr handle)
        {
            var info = new ProcessBasicInformation();
            int returnLength;
            int status = NtQueryInformationProcess(handle, 0, ref info, Marshal.SizeOf(info), out returnLength);
            // Any nonzero status is treated as failure and thrown, since info is then not filled
            // in.
            if (status != 0)
            {
                throw new InvalidOperationException(string.Format("NtQueryInformationProcess failed with status {0}.", status));
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // mapped to null.
                return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
